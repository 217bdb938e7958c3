/*
 * Wraps attributes in read-only views that forward every read to the wrapped attribute. The
 * non-generic ReadOnlyAttribute forwards the object-typed members. ReadOnlyAttribute<V> keeps a
 * second, typed reference to the same MutableAttribute<V>, so its typed members return V straight
 * from it. ReadOnlyAttributes does the same for a whole MutableAttributes, handing out each
 * attribute as that attribute's AsReadOnly view.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Soldedex.attributes
{
    #region ReadOnlyAttribute

    /// <summary>
    /// A view of an attribute with no setters. It reads through to the attribute, so later changes
    /// and its Version show through.
    /// </summary>
    public abstract class ReadOnlyAttribute : IAttribute
    {
        /// <summary>
        /// Not checked for null; a null attribute makes every member throw NullReferenceException
        /// when it is first read.
        /// </summary>
        private readonly IAttribute attribute;

        protected ReadOnlyAttribute(IAttribute attribute)
        {
            this.attribute = attribute;
        }

        public int Name
        {
            get { return attribute.Name; }
        }

        public Type ValueType
        {
            get { return attribute.ValueType; }
        }

        public object Value
        {
            get { return attribute.Value; }
        }

        public object OriginalValue
        {
            get { return attribute.OriginalValue; }
        }

        public object ModValue
        {
            get { return attribute.ModValue; }
        }

        public string ValueAsString
        {
            get { return attribute.ValueAsString; }
        }

        public ReadOnlyAttribute AsReadOnly
        {
            // Already a view, so it returns itself instead of wrapping a view in another view.
            get { return this; }
        }

        public ulong Version
        {
            get { return attribute.Version; }
        }
    }

    public sealed class ReadOnlyAttribute<V> : ReadOnlyAttribute, IAttribute<V>
    {
        /// <summary>
        /// The same object the base holds, kept under its concrete type for the typed members
        /// below.
        /// </summary>
        private readonly MutableAttribute<V> attribute;

        public ReadOnlyAttribute(MutableAttribute<V> attribute)
            : base(attribute)
        {
            this.attribute = attribute;
        }

        /// <summary>
        /// Holds the values through an attribute of its own, with the same back-fill.
        /// </summary>
        public ReadOnlyAttribute(int name, V value, V originalValue, V modValue)
            : this(new MutableAttribute<V>(name, value, originalValue, modValue))
        {
        }

        public new V Value
        {
            // Code that holds this object as IAttribute<V> gets this V-typed member; code that
            // holds it as IAttribute gets the base's object-typed Value.
            get { return attribute.Value; }
        }

        public new V OriginalValue
        {
            get { return attribute.OriginalValue; }
        }

        public new V ModValue
        {
            get { return attribute.ModValue; }
        }
    }

    #endregion

    #region ReadOnlyAttributes

    /// <summary>
    /// Reads through to a MutableAttributes and hands out each attribute as its read-only view.
    /// </summary>
    public class ReadOnlyAttributes : IHasAttributes
    {
        private readonly MutableAttributes attributes;

        public ReadOnlyAttributes(MutableAttributes attributes)
        {
            this.attributes = attributes;
        }

        public IAttribute<V> GetAttribute<V>(AttributeDefinition<V> definition)
        {
            // Looks the attribute up in the wrapped MutableAttributes and returns its AsReadOnly
            // view rather than the attribute itself.
            return attributes.GetAttribute<V>(definition).AsReadOnly;
        }

        public IEnumerator<IAttribute> GetEnumerator()
        {
            // Lazy: AsReadOnly is asked for only as the loop reaches each attribute, and the loop
            // follows the wrapped set's current contents.
            foreach (IAttribute attribute in attributes)
            {
                yield return attribute.AsReadOnly;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic form reuses the typed enumerator above.
            return GetEnumerator();
        }
    }

    #endregion
}
