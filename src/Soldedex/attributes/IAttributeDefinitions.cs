/*
 * Declares attribute definitions and a registry that finds them by key. Each definition has an int
 * Key and a value type, and it can make mutable attributes. AttributeDefinitionRegistry fills its
 * dictionary once, in its constructor, and nothing changes it afterwards, so lookups see only the
 * definitions it was built with.
 */
using System;
using System.Collections.Generic;

namespace Soldedex.attributes
{
    #region IAttributeDefinition

    public interface IAttributeDefinition
    {
        int Key { get; }

        Type ValueType { get; }

        IMutableAttribute Factory();

        IMutableAttribute Factory(object value, object originalValue, object modValue);
    }

    public interface IAttributeDefinitions
    {
        /// <summary>
        /// null for a key that has no definition.
        /// </summary>
        IAttributeDefinition this[int key] { get; }
    }

    #endregion

    #region AttributeDefinitionRegistry

    /// <summary>
    /// Definitions looked up by Key. A duplicate key throws ArgumentException.
    /// </summary>
    public class AttributeDefinitionRegistry : IAttributeDefinitions
    {
        private readonly Dictionary<int, IAttributeDefinition> definitions = new Dictionary<int, IAttributeDefinition>();

        public AttributeDefinitionRegistry(IEnumerable<IAttributeDefinition> definitions)
        {
            foreach (IAttributeDefinition definition in definitions)
            {
                this.definitions.Add(definition.Key, definition);
            }
        }

        public IAttributeDefinition this[int key]
        {
            get
            {
                IAttributeDefinition definition;
                // A single lookup; an unknown key returns null where the Dictionary indexer would
                // throw KeyNotFoundException.
                return definitions.TryGetValue(key, out definition) ? definition : null;
            }
        }
    }

    #endregion
}
