/*
 * Holds attribute values at runtime. MutableAttribute<V> stores a current, original and mod value,
 * plus a version counter that rises on every actual change. MissingAttribute is an always-empty
 * attribute for keys with no registered definition, and MissingAttributes caches one per key.
 * MutableAttributes maps names to attributes and materializes entries lazily from
 * AttributeDefinitions.Definitions, so that registry must be initialized before any lookup by key;
 * it drops incoming attributes whose key has no definition. Copying between collections goes
 * through Set, which copies the three values into the receiving collection's own attribute
 * objects.
 */
using Soldedex.attributes;
using Soldedex.json.tokenizers;
using Soldedex.utils;
using Soldedex.utils.localization;
using JsonFx.Model;
using JsonFx.Serialization;
using JsonFx.Serialization.GraphCycles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace Soldedex.attributes
{
	#region MissingAttribute

    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    [Obfuscation(Exclude = false, ApplyToMembers = true, StripAfterObfuscation = true)]
    public sealed class MissingAttribute : IAttribute<object>
    {
        #region IAttribute<object>

        private readonly int name;
        
        public int Name
        {
            get { return name; }
        }

        //object only attributes, these are static(ish)
        private readonly ReadOnlyAttribute asReadOnly;
        public ReadOnlyAttribute AsReadOnly
        {
            get { return asReadOnly; }
        }

        /// <summary>
        /// All value accessors return null, and ValueAsString is empty, so the tokenizer never
        /// writes a MissingAttribute.
        /// </summary>
        public object Value
        {
            get { return null; }
        }

        public object ModValue
        {
            get { return null; }
        }

        public object OriginalValue
        {
            get { return null; }
        }

        /// <summary>
        /// Reports object, matching its IAttribute&lt;object&gt; type, so IMutableAttribute.Set on
        /// any MutableAttribute whose V isn't object rejects it with ArgumentException.
        /// </summary>
        public Type ValueType
        {
            get
            {
                return typeof(object);
            }
        }

        public string ValueAsString
        {
            get { return string.Empty; }
        }

        #endregion

        public MissingAttribute(int name)
        {
            this.name = name;
            // The read-only view is built once per instance, with null values.
            this.asReadOnly = new ReadOnlyAttribute<object>(name, null, null, null);
        }

        public ulong Version
        {
            // Fixed at 1, since nothing on this type can change.
            get { return 1; }
        }
    }

    #endregion

    #region MissingAttributes

    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    public static class MissingAttributes
    {
        /// <summary>
        /// Concurrency level 2 and initial capacity 31. The cache is static, so one instance per
        /// key is shared process-wide until Clear is called.
        /// </summary>
        private static readonly ConcurrentDictionary<int, IAttribute> missingAttributes = new ConcurrentDictionary<int, IAttribute>(2, 31);

        public static IEnumerable<int> Names
        {
            // Returns a copied list, so callers can enumerate it while other threads add keys.
            get { return missingAttributes.Keys.ToList(); }
        }

        public static void Clear()
        {
            // After clearing, the next lookup for a key creates a new instance, so references
            // obtained earlier no longer match the cached one by reference.
            missingAttributes.Clear();
        }

        public static IAttribute GetAttribute(int name)
        {
            IAttribute attribute;

            // Returns the cached instance when present; otherwise it creates one, tries to cache
            // it and returns the new instance either way.
            if (!missingAttributes.TryGetValue(name, out attribute))
            {
                attribute = new MissingAttribute(name);
                missingAttributes.TryAdd(name, attribute);
            }

            return attribute;
        }
    }

    #endregion

    #region MutableAttribute

    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    [Obfuscation(Exclude = false, ApplyToMembers = true, StripAfterObfuscation = true)]
    public sealed class MutableAttribute<V> : IMutableAttribute, IAttribute<V>
    {
        #region IMutableAttribute

        #region Name

        /// <summary>
        /// Public field holding the key; the explicit IAttribute.Name below exposes the same value
        /// through the interface.
        /// </summary>
        public readonly int Name;

        //required with explicit implementation usage
        int IAttribute.Name
        {
            get { return Name; }
        }

        #endregion

        #region ValueType

        public Type ValueType
        {
            get { return _ValueType; }
        }

        #endregion

        #endregion

        #region Fields

        #region Static Fields

        private static readonly Type _ValueType = typeof(V);

        /// <summary>
        /// Default equality: value equality for nullable primitives and strings, and reference
        /// equality for arrays and List types. Replacing a list with an equal but distinct list
        /// therefore counts as a change, while mutating a held list in place does not.
        /// </summary>
        private static readonly EqualityComparer<V> _Comparer = EqualityComparer<V>.Default;

        #endregion

        private V _Value;
        private V _OriginalValue;
        private V _ModValue;

        /// <summary>
        /// Created on the first read of AsReadOnly and reused afterwards.
        /// </summary>
        private ReadOnlyAttribute<V> _AsReadOnly;//set once

        #endregion

        #region Constructors

        /// <summary>
        /// Treats default(V) as unset and backfills between value and original. With int?: (null,
        /// 3) becomes value 3 and original 3; (4, null) becomes original 4; (4, 7) is kept; and
        /// (null, null) stays empty. The mod value is never backfilled, and the version starts at 1
        /// without counting these assignments.
        /// </summary>
        public MutableAttribute(int key, V value = default(V), V originalValue = default(V), V modValue = default(V))
        {
            //backfill for the lack of helper functions
            if (EqualityComparer<V>.Default.Equals(value, default(V)) && !EqualityComparer<V>.Default.Equals(originalValue, default(V)))
            {
                value = originalValue;
            }
            if (!EqualityComparer<V>.Default.Equals(value, default(V)) && EqualityComparer<V>.Default.Equals(originalValue, default(V)))
            {
                originalValue = value;
            }

            Name = key;

            _Value = value;
            _OriginalValue = originalValue;
            _ModValue = modValue;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts at 1 and increases by one for each setter call that actually changes a stored
        /// value.
        /// </summary>
        private ulong version = 1;

        public ulong Version
        {
            get { return version; }
        }

        public void Clear()
        {
            // Goes through the setters, so the version rises once for each field that wasn't
            // already default; clearing (5, 5, null) adds 2.
            Value = default(V);
            OriginalValue = default(V);
            ModValue = default(V);
        }

        #region IAttribute<V>

        public V Value
        {
            get { return _Value; }
            set
            {
                // Assigning an equal value leaves both the field and the version untouched.
                if (!_Comparer.Equals(_Value, value))
                {
                    _Value = value;
                    version++;
                }
            }
        }

        public V OriginalValue
        {
            get { return _OriginalValue; }
            set
            {
                if (!_Comparer.Equals(_OriginalValue, value))
                {
                    _OriginalValue = value;
                    version++;
                }
            }
        }

        public V ModValue
        {
            get { return _ModValue; }
            set
            {
                if (!_Comparer.Equals(_ModValue, value))
                {
                    _ModValue = value;
                    version++;
                }
            }
        }

        public ReadOnlyAttribute<V> AsReadOnly
        {
            // Lazily created and cached, so every call returns the same view instance.
            get { return _AsReadOnly ?? (_AsReadOnly = new ReadOnlyAttribute<V>(this)); }
        }

        #endregion

        public void Set(IAttribute<V> other)
        {
            // Copying from itself is a no-op. Otherwise the names must match, and the three values
            // are copied through the setters, raising the version once for each field that
            // differs.
            if (!ReferenceEquals(other, this))
            {
                if (other == null)
                {
                    throw new ArgumentNullException();
                }
                if (other.Name != Name)
                {
                    throw new ArgumentException("Attribute Names do not match.");
                }

                Value = other.Value;
                OriginalValue = other.OriginalValue;
                ModValue = other.ModValue;
            }
        }

        ReadOnlyAttribute IAttribute.AsReadOnly 
        {
            get { return AsReadOnly; }
        }

        public static implicit operator ReadOnlyAttribute<V>(MutableAttribute<V> attribute)
        {
            // A null attribute converts to null rather than throwing.
            return attribute == null ? null : attribute.AsReadOnly;
        }

        public static implicit operator ReadOnlyAttribute(MutableAttribute<V> attribute)
        {
            return attribute == null ? null : attribute.AsReadOnly;
        }

        #endregion

        #region Explicit Implementation

        void IMutableAttribute.Set(IAttribute other)
        {
            if (!ReferenceEquals(other, this))
            {
                // Only an IAttribute with the same V is accepted; for example, an
                // IAttribute<string> passed to a MutableAttribute<int?> throws ArgumentException.
                IAttribute<V> otherV = other as IAttribute<V>;
                if (otherV != null)
                {
                    Set(otherV);
                }
                else
                {
                    throw new ArgumentException("Attribute ValueType for  " + typeof(V) + " does not match: " + other.GetType());
                }
            }
        }

        //no need for extra boxing and unboxing obj => (V) => obj, just use the default function
        object IAttribute.Value
        {
            get { return Value; }
        }

        object IAttribute.OriginalValue
        {
            get { return OriginalValue; }
        }

        object IAttribute.ModValue
        {
            get { return ModValue; }
        }

        public string ValueAsString
        {
            // A null value yields an empty string rather than null.
            get { return Value?.ToString() ?? string.Empty; }
        }

        #endregion
    }

    #endregion

    #region MutableAttributes

    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    [Obfuscation(Exclude = false, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class MutableAttributes : ICloneable, IHasAttributes
    {
        /// <summary>
        /// Keyed by attribute name. It holds only the attributes materialized so far, whether
        /// created from a definition, copied in, or supplied through the list constructor.
        /// </summary>
        protected readonly Dictionary<int, IMutableAttribute> data;

        public MutableAttributes()
        {
            data = new Dictionary<int, IMutableAttribute>();
        }

        public MutableAttributes( IEnumerable<IAttribute> attributes , int capacity = 8)
        {
            this.data = new Dictionary<int, IMutableAttribute>(capacity);

            foreach (IAttribute attribute in attributes)
            {
                // Each incoming attribute is copied into a new attribute created from the
                // registry. A name with no definition resolves to a MissingAttribute, which isn't
                // IMutableAttribute, so that attribute is dropped.
                if(attribute!=null)
                    (this.GetAttribute(attribute.Name) as IMutableAttribute)?.Set(attribute);
            }
        }

        /// <summary>
        /// Stores the given instances themselves rather than copies, so changes made through this
        /// collection appear in the caller's objects; a duplicate name throws from Dictionary.Add.
        /// </summary>
        public MutableAttributes( List<IMutableAttribute> attributes)
        {
            this.data = new Dictionary<int, IMutableAttribute>(attributes.Count);

            foreach (IMutableAttribute attribute in attributes)
            {
                data.Add(attribute.Name, attribute);
            }
        }

        public MutableAttributes( IList<IAttribute> attributes )
        {
            this.data = new Dictionary<int, IMutableAttribute>(attributes.Count);

            for (int i = 0; i < attributes.Count; ++i)
            {
                var attribute = attributes[i];
                if(attribute!=null)
                    (this.GetAttribute(attribute.Name) as IMutableAttribute)?.Set(attribute);
            }
        }

        /// <summary>
        /// Copies values into fresh attributes created from the registry; keys in other that have
        /// no registered definition are not carried over.
        /// </summary>
        public MutableAttributes(MutableAttributes other)
        {
            this.data = new Dictionary<int, IMutableAttribute>(other.data.Count);

            foreach (KeyValuePair<int, IMutableAttribute> kvp in other.data)
            {
                (this.GetAttribute(kvp.Key) as IMutableAttribute)?.Set(kvp.Value);
            }
        }

        #region IHasAttributes

        #region Methods

        /// <summary>
        /// Reading creates and stores the attribute when the key is registered, so a lookup alone
        /// makes HasAttribute true. An unregistered key returns the shared MissingAttribute without
        /// storing it.
        /// </summary>
        public IAttribute GetAttribute(int key)
        {
            IMutableAttribute attribute;
            if (!data.TryGetValue(key, out attribute))
            {
                //lazy load the attribute from its definition
                var definition = AttributeDefinitions.Definitions[key];

                if ( definition != null)
                {
                    attribute = definition.Factory();
                    data.Add(key, attribute);
                }
            }

            return attribute ?? MissingAttributes.GetAttribute(key);
        }
		
		public bool HasAttribute(int key)
        {
            // Reports only materialized entries, not whether the key is registered.
            return data.ContainsKey(key);
        }

        /// <summary>
        /// For their types, these non-generic overloads win overload resolution over the generic
        /// one. They resolve through the registry, so they throw InvalidCastException when the key
        /// is unregistered or registered with a different value type.
        /// </summary>
        public MutableAttribute<int?> GetAttribute(AttributeDefinition<int?> definition)
        {
            return (MutableAttribute<int?>)GetAttribute(definition.Key);
        }

        public MutableAttribute<float?> GetAttribute(AttributeDefinition<float?> definition)
        {
            return (MutableAttribute<float?>)GetAttribute(definition.Key);
        }

        public MutableAttribute<string> GetAttribute(AttributeDefinition<string> definition)
        {
            return (MutableAttribute<string>)GetAttribute(definition.Key);
        }

        public MutableAttribute<string[]> GetAttribute(AttributeDefinition<string[]> definition)
        {
            return (MutableAttribute<string[]>)GetAttribute(definition.Key);
        }

        public MutableAttribute<LocalizableText> GetAttribute(AttributeDefinition<LocalizableText> definition)
        {
            return (MutableAttribute<LocalizableText>)GetAttribute(definition.Key);
        }

        public MutableAttribute<bool?> GetAttribute(AttributeDefinition<bool?> definition)
        {
            return (MutableAttribute<bool?>)GetAttribute(definition.Key);
        }

        /// <summary>
        /// Uses the given definition's Factory instead of the registry, so it works for
        /// unregistered keys; an entry already stored under that key with a different V still fails
        /// the cast.
        /// </summary>
        public MutableAttribute<V> GetAttribute<V>(AttributeDefinition<V> definition)
        {
            IMutableAttribute attribute;
            if (!data.TryGetValue(definition.Key, out attribute))
            {
                attribute = definition.Factory();
                data.Add(definition.Key, attribute);
            }

            return (MutableAttribute<V>)attribute;
        }

        IAttribute<V> IHasAttributes.GetAttribute<V>(AttributeDefinition<V> definition)
        {
            return GetAttribute<V>(definition);
        }

        /// <summary>
        /// Hard cast: an unregistered name yields a MissingAttribute, and this throws
        /// InvalidCastException, whereas the non-generic overload silently ignores it.
        /// </summary>
        public void SetAttribute<V>(IAttribute<V> attr)
        {
            if (attr == null)
            {
                throw new ArgumentNullException();
            }
            ((IMutableAttribute)GetAttribute(attr.Name)).Set(attr);
        }

        /// <summary>
        /// Virtual, and UpdateWith calls it for each accepted attribute, so an override sees every
        /// incoming change.
        /// </summary>
        public virtual void SetAttribute(IAttribute attr)
        {
            if (attr == null)
            {
                throw new ArgumentNullException();
            }

            (GetAttribute(attr.Name) as IMutableAttribute)?.Set(attr);
        }

        public void ClearAttribute(IAttributeDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException();
            }

            ClearAttribute(definition.Key);
        }

        /// <summary>
        /// Resets the stored attribute to defaults while its entry stays in the dictionary; names
        /// that were never materialized are ignored.
        /// </summary>
        public void ClearAttribute(int attributeName)
        {
            IMutableAttribute attribute;

            if (data.TryGetValue(attributeName, out attribute))
            {
                attribute.Clear();
            }
        }

        #endregion

        #region Updating

        public void ReplaceWith(IEnumerable<IAttribute> other)
        {
            // Passing this same collection is skipped, because clearing first would wipe the
            // values before they could be copied back.
            if (!ReferenceEquals(other, this))
            {
                if (other == null)
                {
                    throw new ArgumentNullException();
                }

                // Every materialized attribute is reset, then the incoming ones are applied;
                // entries missing from other end up at default but remain present.
                Clear();
                UpdateWith(other);
            }
        }

        /// <summary>
        /// Overwrites only the attributes present in other; every other attribute keeps its current
        /// value and version.
        /// </summary>
        public void UpdateWith(IEnumerable<IAttribute> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            foreach (var attribute in other)
            {
                //hold it, if it's not found we do not have a definition to proper represent said attribute, and do not need that information present
                if(attribute!=null && AttributeDefinitions.Definitions[attribute.Name]!=null)
                    SetAttribute(attribute);
            }
        }

        /// <summary>
        /// Applies the same filtering as the enumerable overload, walking the list by index.
        /// </summary>
        public void UpdateWith(IList<IAttribute> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            for (int i = 0; i < other.Count; ++i)
            {
                var attribute = other[i];
                //hold it, if it's not found we do not have a definition to proper represent said attribute, and do not need that information present
                if (attribute != null && AttributeDefinitions.Definitions[attribute.Name] != null)
                    SetAttribute(attribute);
            }
        }

        /// <summary>
        /// Resets values but keeps every entry, so HasAttribute stays true for them.
        /// </summary>
        public virtual void Clear()
        {
            foreach (KeyValuePair<int, IMutableAttribute> kvp in data)
            {
                kvp.Value.Clear();
            }
        }

        #endregion
        
        private ReadOnlyAttributes  _ReadOnly;//set once

        public ReadOnlyAttributes AsReadOnly
        {
            // Created on first access and reused afterwards.
            get { return _ReadOnly ?? (_ReadOnly = new ReadOnlyAttributes(this)); }
        }

        /// <summary>
        /// Yields only materialized attributes, in dictionary order, including cleared ones whose
        /// values are default.
        /// </summary>
        public IEnumerator<IAttribute> GetEnumerator()
        {
            foreach (KeyValuePair<int, IMutableAttribute> kvp in data)
            {
                yield return kvp.Value;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            foreach (KeyValuePair<int, IMutableAttribute> kvp in data)
            {
                yield return kvp.Value;
            }
        }

        #endregion
        
        public static implicit operator ReadOnlyAttributes(MutableAttributes attributes)
        {
            return attributes == null ? null : attributes.AsReadOnly;
        }

        /// <summary>
        /// The clone has its own attribute objects, but values of reference type, such as arrays
        /// and lists, are shared with this collection.
        /// </summary>
        public virtual MutableAttributes Clone()
        {
            return new MutableAttributes(this);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }

    #endregion
}
