using JsonFx.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Soldedex.json
{
    #region Attributes

    /// <summary>
    /// Marks an analyzer that DwdModelAnalyzer takes up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DwdTypeAnalyzerAttribute : Attribute
    {
    }

    /// <summary>
    /// The property that leads an object of this type, or of a type derived from it, and names its
    /// concrete type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TypeHintingAttribute : Attribute
    {
        public string PropertyName { get; }

        public TypeHintingAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }
    }

    #endregion

    #region DwdTypeAnalyzer

    /// <summary>
    /// Reads the types it lists ahead of DwdModelAnalyzer's own rules. Analyze returns false to
    /// leave the tokens to those rules.
    /// </summary>
    public abstract class DwdTypeAnalyzer
    {
        public Type[] Types { get; }

        protected DwdTypeAnalyzer(Type[] types)
        {
            Types = types;
        }

        public abstract bool Analyze(DwdModelAnalyzer analyzer,
            MorePeekableStream tokens,
            Type targetType, out object result);
    }

    #endregion

    #region DwdTypes

    /// <summary>
    /// What reading and writing share: which analyzers and tokenizers there are, which types they
    /// take, and the name a field goes by.
    /// </summary>
    internal static class DwdTypes
    {
        /// <summary>
        /// One instance of every concrete T in T's assembly that the filter accepts.
        /// </summary>
        internal static List<T> Instances<T>(Func<Type, bool> filter)
        {
            return typeof(T).Assembly.GetTypes()
                .Where(type => !type.IsAbstract && typeof(T).IsAssignableFrom(type) && filter(type))
                .Select(type => (T)Activator.CreateInstance(type))
                .ToList();
        }

        /// <summary>
        /// A listed type matches a type assignable to it, and an open generic matches the types
        /// built from it.
        /// </summary>
        internal static bool Matches(Type[] types, Type type)
        {
            return types.Any(listed => listed.IsGenericTypeDefinition
                ? type.IsGenericType && type.GetGenericTypeDefinition() == listed
                : listed.IsAssignableFrom(type));
        }

        internal static string FieldName(FieldInfo field)
        {
            return field.GetCustomAttribute<JsonNameAttribute>()?.Name ?? field.Name;
        }
    }

    #endregion
}
