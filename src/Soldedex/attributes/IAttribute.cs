/*
 * Declares the attribute contracts. IAttribute exposes one value in three untyped forms, and
 * IAttribute<V> hides them with V-typed members. IMutableAttribute adds Set and Clear, and
 * IHasAttributes both enumerates attributes and fetches one by its typed definition.
 */
using System;
using System.Collections.Generic;

namespace Soldedex.attributes
{
    #region IAttribute

    /// <summary>
    /// An attribute keyed by its Name, the key of its definition.
    /// </summary>
    public interface IAttribute
    {
        int Name { get; }

        Type ValueType { get; }

        object Value { get; }

        object OriginalValue { get; }

        object ModValue { get; }

        string ValueAsString { get; }

        ReadOnlyAttribute AsReadOnly { get; }

        ulong Version { get; }
    }

    public interface IAttribute<V> : IAttribute
    {
        new V Value { get; }

        new V OriginalValue { get; }

        new V ModValue { get; }
    }

    public interface IMutableAttribute : IAttribute
    {
        void Set(IAttribute other);

        void Clear();
    }

    #endregion

    #region IHasAttributes

    public interface IHasAttributes : IEnumerable<IAttribute>
    {
        IAttribute<V> GetAttribute<V>(AttributeDefinition<V> definition);
    }

    #endregion
}
