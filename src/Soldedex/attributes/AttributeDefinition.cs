/*
 * Defines typed attribute keys and the registry used to resolve them. An AttributeDefinition<V>
 * pairs an integer key with the value type V and builds MutableAttribute<V> instances for that
 * key. AttributeDefinitions holds the single IAttributeDefinitions registry that the analyzers and
 * MutableAttributes index by key, so Initialize must run before any key lookup.
 * AttributeDefinitionAnalyzer turns a bare integer in JSON back into the registered definition.
 * CoreAttributes declares the built-in definitions as public static fields, and DefinitionsList
 * gathers them by reflection.
 */
using Soldedex.json;
using Soldedex.utils.ids;
using Soldedex.utils.localization;
using products.rewards;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace Soldedex.attributes
{
	#region AttributeDefinition

    /// <summary>
    /// The key is fixed per instance, while the value type and default come from static fields per
    /// closed generic type, so every definition with the same V shares them.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    [Obfuscation(Exclude = false, ApplyToMembers = true, StripAfterObfuscation = true)]
    public sealed class AttributeDefinition<V> : IAttributeDefinition, IEquatable<IAttributeDefinition>
    {
        #region IEquatable

        /// <summary>
        /// Equal only when both the key and the value type match, so an
        /// AttributeDefinition&lt;int?&gt; and an AttributeDefinition&lt;long?&gt; that both use
        /// key 10 compare unequal.
        /// </summary>
        public bool Equals(IAttributeDefinition other)
        {
            return other != null && _Key == other.Key &&
            _ValueType == other.ValueType;
        }

        public override bool Equals(object obj)
        {
            // Reference equality short-circuits; any object that isn't an IAttributeDefinition
            // becomes null through the as cast and compares unequal.
            return this == obj || Equals(obj as IAttributeDefinition);
        }

        public override int GetHashCode()
        {
            // The key alone is the hash, which stays consistent with Equals because equal
            // definitions always share a key.
            return _Key;
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// Static fields exist once per closed generic type, so each V gets its own Type and
        /// default value.
        /// </summary>
        private static readonly Type _ValueType = typeof(V);
        /// <summary>
        /// Null for reference and nullable types, and the zero value for plain value types; the
        /// single-value Factory passes it as the unset original and mod values.
        /// </summary>
        private static readonly V _Default = default(V);

        #endregion

        #region Fields

        private readonly int _Key;

        #endregion

        #region IAttributeDefinition

        public int Key
        {
            get { return _Key; }
        }

        public Type ValueType
        {
            get { return _ValueType; }
        }

        #endregion

        #region Constructors

        public AttributeDefinition(int key)
        {
            _Key = key;
        }

        #endregion

        #region Factories

        /// <summary>
        /// Creates an attribute whose value, original and mod are all default(V); MutableAttributes
        /// uses this path to materialize an attribute that hasn't been set yet.
        /// </summary>
        public MutableAttribute<V> Factory()
        {
            return new MutableAttribute<V>(Key);
        }

        /// <summary>
        /// The MutableAttribute constructor backfills the original from a non-default value, so
        /// Factory(5) on an int? definition yields value 5, original 5 and mod null.
        /// </summary>
        public MutableAttribute<V> Factory(V value)
        {
            return new MutableAttribute<V>(Key, value, _Default, _Default);
        }

        public MutableAttribute<V> Factory(V value, V originalValue, V modValue)
        {
            return new MutableAttribute<V>(Key, value, originalValue, modValue);
        }

        #endregion

        #region Explicit Implementations

        IMutableAttribute IAttributeDefinition.Factory()
        {
            return Factory();
        }

        /// <summary>
        /// The JSON analyzer calls this with boxed values. Each argument must be a V or null: a
        /// mismatched boxed type throws InvalidCastException, and null only unboxes when V is a
        /// reference or nullable type.
        /// </summary>
        IMutableAttribute IAttributeDefinition.Factory(object value, object originalValue, object modValue)
        {
            return Factory((V)value, (V)originalValue, (V)modValue);
        }

        #endregion
    }

    #endregion

    #region AttributeDefinitions

    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    public static class AttributeDefinitions
    {
        /// <summary>
        /// Guards Initialize so that the first registry supplied stays in place for the life of the
        /// process.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// Null until Initialize runs; every lookup by key in the analyzers and MutableAttributes
        /// dereferences it.
        /// </summary>
        public static IAttributeDefinitions Definitions { get; private set; }

        /// <summary>
        /// Later calls are ignored without error, even when they pass a different registry.
        /// </summary>
        public static void Initialize(IAttributeDefinitions definitions)
        {
            if (!initialized)
            {
                Definitions = definitions;

                initialized = true;
            }
        }
    }

    #endregion

    #region Serialization

    [DwdTypeAnalyzer]
    public sealed class AttributeDefinitionAnalyzer : DwdTypeAnalyzer
    {
        public AttributeDefinitionAnalyzer()
            : base(new[] { typeof(IAttributeDefinition) })
        {
        }

        #region Overrides

        /// <summary>
        /// Handles a definition written as a bare primitive: the token is consumed, and its value,
        /// which must be a boxed int, is looked up in the registry. Any other token is left on the
        /// stream, and false is returned.
        /// </summary>
        public override bool Analyze(DwdModelAnalyzer analyzer,
            MorePeekableStream tokens,
            Type targetType, out object result)
        {
            JsonFx.Serialization.Token token = tokens.Peek();

            if (token.TokenType == JsonFx.Model.ModelTokenType.Primitive)
            {
                tokens.Pop();

                result = AttributeDefinitions.Definitions[(int)token.Value];
                return true;
            }

            result = null;
            return false;
        }

        #endregion
    }

    #endregion

    #region CoreAttributes

    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    public static class CoreAttributes
    {
        /// <summary>
        /// Collects every public static field whose type implements IAttributeDefinition and
        /// returns the field values. Reflection gives no guaranteed field order. Any such field
        /// added to this class is picked up without further registration.
        /// </summary>
        public static IAttributeDefinition[] DefinitionsList() =>
            typeof(CoreAttributes)
                .GetFields(BindingFlags.Static | BindingFlags.Public)
                .Where(_ => typeof(IAttributeDefinition).IsAssignableFrom(_.FieldType))
                .Select(_ => _.GetValue(null) as IAttributeDefinition)
                .ToArray();

        /// <summary>
        /// Value-type payloads are declared nullable so that an unset value is null. The tokenizer
        /// skips null-valued attributes, and the MutableAttribute constructor treats null as unset.
        /// </summary>
        public static readonly AttributeDefinition<int?> ClientStorageVersion = new AttributeDefinition<int?>(10497);

        // a common attribute used by many definitions for displaying labels
        public static readonly AttributeDefinition<LocalizableText> Name = new AttributeDefinition<LocalizableText>(10140);

        // Rewards
        public static readonly AttributeDefinition<RewardDefinition[]> Rewards = new AttributeDefinition<RewardDefinition[]>(10630);
		
        public static readonly AttributeDefinition<AbilityID> AbilityIDAttribute = new AttributeDefinition<AbilityID>(989898);
        public static readonly AttributeDefinition<EntityID> EntityIDAttribute = new AttributeDefinition<EntityID>(979797);
        public static readonly AttributeDefinition<ArchetypeID[]> ReferencedArchetypeIDs = new AttributeDefinition<ArchetypeID[]>(10001);
        public static readonly AttributeDefinition<ArchetypeID> ArchID = new AttributeDefinition<ArchetypeID>(10000);

        //Tutorial BSA
        public static readonly AttributeDefinition<EntityID> ForceSelectionStepOne = new AttributeDefinition<EntityID>(100050);
        public static readonly AttributeDefinition<EntityID> ForceSelectionStepTwo = new AttributeDefinition<EntityID>(100051);
        public static readonly AttributeDefinition<EntityID> FilterSelectionStepOne = new AttributeDefinition<EntityID>(100052);
        public static readonly AttributeDefinition<EntityID> FilterSelectionStepTwo = new AttributeDefinition<EntityID>(100053);
        public static readonly AttributeDefinition<int?> ForceIntChoice = new AttributeDefinition<int?>(100054);
        public static readonly AttributeDefinition<int?> FilterIntChoice = new AttributeDefinition<int?>(100055);
        public static readonly AttributeDefinition<bool?> FilterDone = new AttributeDefinition<bool?>(100056);
        public static readonly AttributeDefinition<bool?> ForceDone = new AttributeDefinition<bool?>(100057);
        public static readonly AttributeDefinition<string> TutorialScriptType = new AttributeDefinition<string>(100058);

        //Dialogs
        public static readonly AttributeDefinition<string> DialogType = new AttributeDefinition<string>(100059);
        public static readonly AttributeDefinition<bool?> Blocking = new AttributeDefinition<bool?>(100060);
        public static readonly AttributeDefinition<string> TutorialVisualHighlight = new AttributeDefinition<string>(100061);
        public static readonly AttributeDefinition<int?> TutorialID = new AttributeDefinition<int?>(100062);
        public static readonly AttributeDefinition<List<int>> TutorialEventTriggers = new AttributeDefinition<List<int>>(100063);


        //Products
        public static readonly AttributeDefinition<string> SteamID = new AttributeDefinition<string>(100065);
        public static readonly AttributeDefinition<string> ScreenName = new AttributeDefinition<string>(10360);
        public static readonly AttributeDefinition<string> ScreenNameID = new AttributeDefinition<string>(10361);
        //wares ids for each platform

        public static readonly AttributeDefinition<string> UWPStoreID = new AttributeDefinition<string>(100070);
        public static readonly AttributeDefinition<long?> NintendoItemID = new AttributeDefinition<long?>(100071);
        public static readonly AttributeDefinition<LocalizableText> ProductName = new AttributeDefinition<LocalizableText>(100072);
        public static readonly AttributeDefinition<LocalizableText> ProductDescription = new AttributeDefinition<LocalizableText>(100073);
        public static readonly AttributeDefinition<string> ProductImage = new AttributeDefinition<string>(100074);
        public static readonly AttributeDefinition<List<string>> ProductTags = new AttributeDefinition<List<string>> (100077);
        public static readonly AttributeDefinition<Dictionary<string, int>> ProductPricing = new AttributeDefinition<Dictionary<string, int>>(100075);
        //Mobile Store IDs
        public static readonly AttributeDefinition<int?> SteamItemID = new AttributeDefinition<int?>(100067);
        public static readonly AttributeDefinition<string> IAPOfferID = new AttributeDefinition<string>(100068);
        public static readonly AttributeDefinition<string> IABOfferID = new AttributeDefinition<string>(100069);

        public static readonly AttributeDefinition<ulong?> GOGItemID = new AttributeDefinition<ulong?>(100078);
    }

    #endregion
}
