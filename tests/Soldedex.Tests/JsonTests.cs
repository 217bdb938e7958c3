/*
 * Checks JSON reading and writing of attributes, definitions and rewards. Write walks an object
 * into a token list, tracking references to catch cycles, and formats that list as text. Read
 * tokenizes text and hands the tokens to the analyzer for a requested type. Most tests write a
 * value, read it back and compare.
 */
using products.rewards;
using Soldedex.attributes;
using Soldedex.json;
using Soldedex.json.exceptions;
using Soldedex.json.tokenizers;
using JsonFx.Json;
using JsonFx.Model;
using JsonFx.Serialization;
using JsonFx.Serialization.GraphCycles;
using System;
using System.Collections.Generic;
using Xunit;

namespace Soldedex.Tests
{
    public class JsonTests
    {
        /// <summary>
        /// The cycle detector is what makes a self-containing value throw in the last test.
        /// </summary>
        private static string Write(object value)
        {
            var tokens = new List<Token>();
            new DwdModelWalker().GetTokens(tokens, new ReferenceCycleDetector(), value.GetType(), value);
            return new JsonFormatter().Format(tokens);
        }

        /// <summary>
        /// The analyzer reads from a peekable stream because it inspects tokens before consuming
        /// them; the token overload lets tests supply malformed sequences directly.
        /// </summary>
        private static object Read(IEnumerable<Token> tokens, Type type)
        {
            return new DwdModelAnalyzer().ConsumeValue(new MorePeekableStream(tokens), type, true);
        }

        private static T Read<T>(string json)
        {
            return (T)Read(new JsonTokenizer().GetTokens(json), typeof(T));
        }

        [Fact]
        public void CollectionRoundTripsThroughJsonText()
        {
            var attributes = new MutableAttributes(new IAttribute[]
            {
                CoreAttributes.ScreenName.Factory("x"),
                CoreAttributes.TutorialID.Factory(5),
                CoreAttributes.TutorialEventTriggers.Factory(new List<int> { 1, 2 }),
                CoreAttributes.ProductPricing.Factory(new Dictionary<string, int> { { "usd", 3 } }),
                CoreAttributes.NintendoItemID.Factory(7),
                CoreAttributes.GOGItemID.Factory(ulong.MaxValue),
                CoreAttributes.SteamID.Factory()
            });

            string json = Write(attributes);
            // A single attribute writes its key under "name" and leaves out the null modValue.
            Assert.Equal("{\"name\":10360,\"value\":\"x\",\"originalValue\":\"x\"}", Write(attributes.GetAttribute(CoreAttributes.ScreenName)));
            // SteamID was created with no value, so its key is missing from the written
            // collection.
            Assert.DoesNotContain(CoreAttributes.SteamID.Key.ToString(), json);

            var read = new MutableAttributes(Read<List<IAttribute>>(json));
            Assert.Equal("x", read.GetAttribute(CoreAttributes.ScreenName).Value);
            Assert.Equal(5, read.GetAttribute(CoreAttributes.TutorialID).Value);
            Assert.Equal(new[] { 1, 2 }, read.GetAttribute(CoreAttributes.TutorialEventTriggers).Value);
            Assert.Equal(3, read.GetAttribute(CoreAttributes.ProductPricing).Value["usd"]);
            Assert.Equal(7, read.GetAttribute(CoreAttributes.NintendoItemID).Value);
            // The largest ulong keeps its exact value through text and back.
            Assert.Equal(ulong.MaxValue, read.GetAttribute(CoreAttributes.GOGItemID).Value);
        }

        [Fact]
        public void UnknownKeyReadsAsThePlaceholderAndStrayTokensThrow()
        {
            // The unknown key's nested value and modValue are consumed and dropped, and reading
            // continues with the next entry.
            var read = Read<List<IAttribute>>("[{\"name\":-1,\"value\":{\"a\":{\"b\":[1]}},\"modValue\":2},{\"name\":10360,\"value\":\"y\"}]");

            // An unknown key reads as the shared placeholder for that key.
            Assert.Same(MissingAttributes.GetAttribute(-1), read[0]);
            Assert.Equal("y", read[1].Value);

            var stray = new[] { ModelGrammar.TokenObjectBegin(null), ModelGrammar.TokenPrimitive(1), ModelGrammar.TokenObjectEnd };
            // An object holding a bare primitive where a property name belongs throws.
            Assert.Throws<DwdModelAnalysisException>(() => Read(stray, typeof(IAttribute)));
        }

        [Fact]
        public void DefinitionReadsFromItsKey()
        {
            // A bare integer reads as the registered definition instance for that key.
            Assert.Same(CoreAttributes.ScreenName, Read<IAttributeDefinition>("10360"));
        }

        [Fact]
        public void RewardsRoundTripByTheirTypeHint()
        {
            var reward = new NoReward { RewardType = "gold", RewardAmount = 3, Flavor = "f" };
            string json = Write(CoreAttributes.Rewards.Factory(new RewardDefinition[] { reward }));
            // The reward's type hint is written first, under "name", before its fields.
            Assert.Contains("{\"name\":\"NoReward\",\"rewardType\":\"gold\",\"rewardAmount\":3,\"flavor\":\"f\"}", json);

            var read = (RewardDefinition[])Read<IAttribute>(json).Value;
            Assert.Equal("[RewardDefinition] Type NoReward, RewardType gold, Amount 3, Flavor f", Assert.Single(read).ToString());

            // A reward with no type hint throws, and so does one whose hint names no known reward
            // type.
            Assert.Throws<DwdModelAnalysisException>(() => Read<RewardDefinition>("{\"rewardType\":\"gold\"}"));
            Assert.Throws<DwdModelAnalysisException>(() => Read<RewardDefinition>("{\"name\":\"Other\"}"));
        }

        [Fact]
        public void ValueHoldingItselfThrows()
        {
            var list = new List<object>();
            list.Add(list);

            // The list holds itself, so walking it would never end; the cycle detector throws.
            Assert.Throws<InvalidOperationException>(() => Write(list));
        }
    }
}
