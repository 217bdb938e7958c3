/*
 * Exercises the attribute model that later code builds on: typed definitions made from integer
 * keys, the process-wide registry that maps keys to definitions, single mutable attributes with
 * their read-only views, placeholders for unknown keys, and the MutableAttributes collection. The
 * registry is filled once by the module initializer in Registry.cs, so every test here sees the
 * core definitions. Tests run one at a time because the registry and MissingAttributes are shared
 * by the whole process.
 */
using Attributes;
using Soldedex.attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Soldedex.Tests
{
    public class AttributesTests
    {
        private const int Unknown = -1;

        [Fact]
        public void DefinitionsAreEqualByKeyAndValueTypeAndHashByKey()
        {
            // Definitions compare by key and value type, but the hash uses the key only, so 7
            // hashes the same for int? and string.
            var definition = new AttributeDefinition<int?>(7);

            Assert.True(definition.Equals(new AttributeDefinition<int?>(7)));
            Assert.False(definition.Equals(new AttributeDefinition<string>(7)));
            Assert.False(definition.Equals(new AttributeDefinition<int?>(8)));
            Assert.Equal(definition.GetHashCode(), new AttributeDefinition<string>(7).GetHashCode());
        }

        [Fact]
        public void FactoriesFillTheOriginalAndCastUntypedValues()
        {
            var definition = new AttributeDefinition<int?>(7);

            // Factory puts one value into both Value and OriginalValue and leaves ModValue null.
            MutableAttribute<int?> attribute = definition.Factory(5);
            Assert.Equal((5, 5, (int?)null), (attribute.Value, attribute.OriginalValue, attribute.ModValue));

            IAttributeDefinition untyped = definition;
            Assert.Equal(3, untyped.Factory(3, null, null).Value);
            // The untyped factory casts its object argument, so a string given to an int?
            // definition throws rather than converting.
            Assert.Throws<InvalidCastException>(() => untyped.Factory("3", null, null));
        }

        [Fact]
        public void RegistryFindsEveryCoreDefinitionAndKeepsItsFirstSet()
        {
            IAttributeDefinition[] definitions = CoreAttributes.DefinitionsList();

            // The core list holds 35 distinct keys, and each definition resolves to the very
            // instance the registry returned.
            Assert.Equal(35, definitions.Select(_ => _.Key).Distinct().Count());
            Assert.All(definitions, _ => Assert.Same(_, AttributeDefinitions.Definitions[_.Key]));
            // A key the registry lacks gives null rather than throwing.
            Assert.Null(AttributeDefinitions.Definitions[Unknown]);

            // A second Initialize with an empty list is ignored: the registry keeps its first set,
            // so ScreenName still resolves.
            AttributeDefinitions.Initialize(new AttributeDefinitionRegistry(new IAttributeDefinition[0]));
            Assert.NotNull(AttributeDefinitions.Definitions[CoreAttributes.ScreenName.Key]);
        }

        [Fact]
        public void MutableAttributeBackFillsAndCountsChanges()
        {
            // The arguments run (name, value, original, mod); a null value is back-filled from the
            // original, and a null original from the value.
            Assert.Equal(5, new MutableAttribute<int?>(1, null, 5).Value);
            Assert.Equal(5, new MutableAttribute<int?>(1, 5).OriginalValue);

            var attribute = new MutableAttribute<int?>(1);
            Assert.Equal(string.Empty, attribute.ValueAsString);
            attribute.Value = 5;
            attribute.Value = 5;
            // Version counts every assignment, even a repeated equal one: two writes of 5 take it
            // from 0 to 2.
            Assert.Equal((2UL, "5"), (attribute.Version, attribute.ValueAsString));

            attribute.Set(new MutableAttribute<int?>(1, 6, 4, 1));
            // Set copies all three values and raises Version by 3, from 2 to 5.
            Assert.Equal((6, 4, 1, 5UL), (attribute.Value, attribute.OriginalValue, attribute.ModValue, attribute.Version));
            // Set refuses an attribute whose name differs (2 against 1).
            Assert.Throws<ArgumentException>(() => attribute.Set(new MutableAttribute<int?>(2, 6)));

            attribute.Clear();
            // Clear nulls all three values and also raises Version by 3, from 5 to 8.
            Assert.Equal((null, null, null, 8UL), (attribute.Value, attribute.OriginalValue, attribute.ModValue, attribute.Version));
        }

        [Fact]
        public void ReadOnlyViewsShowLaterChanges()
        {
            var attribute = new MutableAttribute<string>(1, "a");
            ReadOnlyAttribute<string> view = attribute.AsReadOnly;
            attribute.Value = "b";
            Assert.Equal(("b", attribute.Version), (view.Value, view.Version));
            // The view reads through to the live attribute, and AsReadOnly returns the same view
            // object on each call.
            Assert.Same(view, attribute.AsReadOnly);

            var attributes = new MutableAttributes();
            attributes.GetAttribute(CoreAttributes.ScreenName).Value = "x";
            ReadOnlyAttributes readOnly = attributes.AsReadOnly;
            // The read-only collection wraps each entry in its typed read-only view and still
            // tracks later writes.
            Assert.IsType<ReadOnlyAttribute<string>>(Assert.Single(readOnly));
            attributes.GetAttribute(CoreAttributes.ScreenName).Value = "y";
            Assert.Equal("y", readOnly.GetAttribute(CoreAttributes.ScreenName).Value);
        }

        [Fact]
        public void MissingAttributesKeepOnePlaceholderPerKeyUntilCleared()
        {
            // Cleared first because placeholders made by other tests stay in this process-wide
            // store.
            MissingAttributes.Clear();
            IAttribute placeholder = MissingAttributes.GetAttribute(Unknown);

            Assert.IsType<MissingAttribute>(placeholder);
            Assert.Same(placeholder, MissingAttributes.GetAttribute(Unknown));
            // Names lists each key for which a placeholder was requested.
            Assert.Equal(new[] { Unknown }, MissingAttributes.Names);
            Assert.Null(placeholder.AsReadOnly.Value);

            MissingAttributes.Clear();
            Assert.Empty(MissingAttributes.Names);
            Assert.NotSame(placeholder, MissingAttributes.GetAttribute(Unknown));
        }

        [Fact]
        public void CollectionMakesEntriesFromTheRegistryOnly()
        {
            var attributes = new MutableAttributes();

            // GetAttribute on a registered key creates the typed entry on demand, so HasAttribute
            // is true afterwards.
            Assert.IsType<MutableAttribute<string>>(attributes.GetAttribute(CoreAttributes.ScreenName.Key));
            Assert.True(attributes.HasAttribute(CoreAttributes.ScreenName.Key));
            // An unregistered key yields a placeholder that is not stored in the collection.
            Assert.IsType<MissingAttribute>(attributes.GetAttribute(Unknown));
            Assert.False(attributes.HasAttribute(Unknown));

            var unknown = new MutableAttribute<string>(Unknown, "x");
            // The typed setter throws for an unregistered key, while the untyped setter and
            // UpdateWith skip it and still apply the other entries.
            Assert.Throws<InvalidCastException>(() => attributes.SetAttribute<string>(unknown));
            attributes.SetAttribute((IAttribute)unknown);
            attributes.UpdateWith(new IAttribute[] { unknown, CoreAttributes.SteamID.Factory("s") });
            Assert.False(attributes.HasAttribute(Unknown));
            Assert.Equal("s", attributes.GetAttribute(CoreAttributes.SteamID).Value);
        }

        [Fact]
        public void ReplaceWithResetsAndOnlyTheListConstructorSharesAttributes()
        {
            // AsEnumerable selects the enumerable constructor, which, unlike the list constructor
            // at the end, does not share the given attributes.
            var attributes = new MutableAttributes(new IAttribute[] { CoreAttributes.ScreenName.Factory("x") }.AsEnumerable());
            MutableAttributes clone = attributes.Clone();

            attributes.ReplaceWith(new[] { CoreAttributes.SteamID.Factory("s") });
            // ReplaceWith resets entries missing from the new set, so ScreenName reads as null.
            Assert.Null(attributes.GetAttribute(CoreAttributes.ScreenName).Value);
            Assert.Equal("s", attributes.GetAttribute(CoreAttributes.SteamID).Value);

            Assert.Equal("x", clone.GetAttribute(CoreAttributes.ScreenName).Value);
            // The clone holds its own attribute objects, so it keeps "x" after the original is
            // replaced.
            Assert.NotSame(attributes.GetAttribute(CoreAttributes.ScreenName), clone.GetAttribute(CoreAttributes.ScreenName));

            MutableAttribute<string> shared = CoreAttributes.ScreenName.Factory("x");
            Assert.Same(shared, new MutableAttributes(new List<IMutableAttribute> { shared }).GetAttribute(shared.Name));
        }

        [DoesNotUseComPort, SingleInstanceMeter]
        private class Meter
        {
        }

        [Fact]
        public void MarkersStandOnClasses()
        {
            // Passing false to IsDefined checks only the attributes declared on the class itself,
            // not those it inherits.
            Assert.True(typeof(Meter).IsDefined(typeof(DoesNotUseComPortAttribute), false));
            Assert.True(typeof(Meter).IsDefined(typeof(SingleInstanceMeterAttribute), false));
        }
    }
}
