/*
 * Turns a stream of model tokens into .NET values by recursive descent. ConsumeValue first offers
 * the target type to the analyzers found in this assembly, then pops one token and dispatches on
 * its kind to ConsumePrimitive, ConsumeArray or ConsumeObject. Those methods call ConsumeValue
 * again for each element or property value. All of them share one MorePeekableStream and move its
 * position forward, so each call must consume exactly one whole value and leave the stream just
 * after it. An object can choose its concrete type through a leading hint property named by
 * [TypeHinting].
 */
using Soldedex.json.exceptions;
using JsonFx.Model;
using JsonFx.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Soldedex.json
{
    #region DwdModelAnalyzer

    /// <summary>
    /// Reads model tokens as values of a target type. The analyzers marked [DwdTypeAnalyzer] in this
    /// assembly get the first chance at the types they list.
    /// </summary>
    public class DwdModelAnalyzer
    {
        /// <summary>
        /// Found by reflection over the assembly and created with parameterless constructors, once
        /// per analyzer instance; the list order decides which analyzer tries first when several
        /// list the same type.
        /// </summary>
        private readonly List<DwdTypeAnalyzer> analyzers =
            DwdTypes.Instances<DwdTypeAnalyzer>(type => type.IsDefined(typeof(DwdTypeAnalyzerAttribute), false));

        /// <summary>
        /// A primitive is converted to targetType, an array gives T[] or List&lt;T&gt;, and an object
        /// a Dictionary&lt;string, V&gt; or an instance whose public fields are filled by name. For
        /// object, arrays and objects give List&lt;object&gt; and Dictionary&lt;string, object&gt;.
        /// </summary>
        public object ConsumeValue(MorePeekableStream tokens, Type targetType, bool useTypeAnalyzers)
        {
            // An analyzer that returns false must leave the stream where it found it, because the
            // default rules below pop from that same position.
            if (useTypeAnalyzers)
            {
                foreach (DwdTypeAnalyzer typeAnalyzer in analyzers)
                {
                    object result;
                    // Matches is given the target type, so an analyzer listing a base type or
                    // interface also gets requests for derived types, and one listing an open
                    // generic such as List<> gets every List<T>.
                    if (DwdTypes.Matches(typeAnalyzer.Types, targetType) &&
                        typeAnalyzer.Analyze(this, tokens, targetType, out result))
                    {
                        return result;
                    }
                }
            }

            // The next token must begin the value; a Property, ObjectEnd or ArrayEnd here falls
            // into the default branch and throws.
            Token token = tokens.Pop();
            switch (token.TokenType)
            {
                case ModelTokenType.Primitive:
                    return ConsumePrimitive(token.Value, targetType);
                case ModelTokenType.ArrayBegin:
                    return ConsumeArray(tokens, targetType);
                case ModelTokenType.ObjectBegin:
                    return ConsumeObject(tokens, targetType);
                default:
                    throw new DwdModelAnalysisException(targetType, string.Format("Unexpected token: {0}", token));
            }
        }

        #region Consuming

        private static object ConsumePrimitive(object value, Type targetType)
        {
            // Unwraps Nullable<T>: a JSON 3, which the tokenizer gives as int, read as long? is
            // converted to long, giving 3L.
            Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            // null returns unchanged for any targetType, even a value type such as int.
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            try
            {
                // InvariantCulture keeps parsing independent of the machine's culture, so the
                // string "1.5" read as double gives 1.5 everywhere.
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                // Only these three conversion failures are rewrapped with the target type; other
                // exceptions pass through unchanged.
                throw new DwdModelAnalysisException(targetType, e.Message);
            }
        }

        private object ConsumeArray(MorePeekableStream tokens, Type targetType)
        {
            // The element type is T for T[], the first type argument for any generic target, and
            // object otherwise. For example, int[] gives int, IList<string> gives string, and
            // object gives object.
            Type elementType = targetType.IsArray ? targetType.GetElementType()
                : targetType.IsGenericType ? targetType.GetGenericArguments()[0]
                : typeof(object);
            Type listType = typeof(List<>).MakeGenericType(elementType);
            // Other targets must accept a List<T>, so object, IEnumerable<T> and List<T> pass;
            // Dictionary<string, int> (List<string> doesn't fit) or a non-generic class
            // (List<object> doesn't fit) throws.
            if (!targetType.IsArray && !targetType.IsAssignableFrom(listType))
            {
                throw new DwdModelAnalysisException(targetType, "Unexpected array");
            }

            // Uses the non-generic IList so one path serves every element type; Add throws
            // ArgumentException when a read value doesn't fit T.
            var list = (IList)Activator.CreateInstance(listType);
            // Each pass must consume exactly one element; if an array never closes, the stream
            // runs out and Peek throws InvalidOperationException.
            while (tokens.Peek().TokenType != ModelTokenType.ArrayEnd)
            {
                list.Add(ConsumeValue(tokens, elementType, true));
            }
            // Pops the ArrayEnd so that the caller continues after the array.
            tokens.Pop();

            if (!targetType.IsArray)
            {
                return list;
            }

            // Copies the list into an exact-length array: three elements read as int[] give an
            // int[3].
            Array array = Array.CreateInstance(elementType, list.Count);
            list.CopyTo(array, 0);
            return array;
        }

        private object ConsumeObject(MorePeekableStream tokens, Type targetType)
        {
            // The value type is object for object and the second type argument for any
            // two-argument generic, so IDictionary<string, int> gives int. Otherwise it is null,
            // which sends the object to the field-filling path.
            Type valueType = targetType == typeof(object) ? typeof(object)
                : targetType.IsGenericType && targetType.GetGenericArguments().Length == 2 ? targetType.GetGenericArguments()[1]
                : null;
            Type dictionaryType = valueType == null ? null : typeof(Dictionary<,>).MakeGenericType(typeof(string), valueType);
            // Only targets that a Dictionary<string, V> can be assigned to take this path;
            // Dictionary<int, string>, for instance, goes on to the field-filling path below.
            if (dictionaryType != null && targetType.IsAssignableFrom(dictionaryType))
            {
                var dictionary = (IDictionary)Activator.CreateInstance(dictionaryType);
                foreach (string name in ConsumeProperties(tokens, targetType))
                {
                    // A repeated property name overwrites the earlier value through the indexer
                    // instead of throwing.
                    dictionary[name] = ConsumeValue(tokens, valueType, true);
                }
                return dictionary;
            }

            // This call may consume the hint property, so it has to run before any properties are
            // read.
            Type type = HintedType(tokens, targetType);
            // Interfaces and abstract classes can't be created, and IConvertible types such as
            // int, string or DateTime come only from primitives, so an object read as any of them
            // throws.
            if (type.IsAbstract || typeof(IConvertible).IsAssignableFrom(Nullable.GetUnderlyingType(type) ?? type))
            {
                throw new DwdModelAnalysisException(targetType, "An object can't be read as " + type);
            }

            // Needs a public parameterless constructor, or a struct; otherwise Activator throws
            // MissingMethodException, which is not rewrapped.
            object result = Activator.CreateInstance(type);
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (string name in ConsumeProperties(tokens, type))
            {
                // Properties without a field are read and dropped.
                FieldInfo field = fields.FirstOrDefault(_ => DwdTypes.FieldName(_) == name);
                // The field's own type drives the nested read, so a property for an int field goes
                // through ConsumePrimitive as int; an unmatched property is still read, as object,
                // so the stream stays in step.
                object value = ConsumeValue(tokens, field?.FieldType ?? typeof(object), true);
                // Fields are matched through DwdTypes.FieldName, which is the [JsonName] if one is
                // present and the field's name otherwise; when properties repeat a name, the last
                // one wins.
                field?.SetValue(result, value);
            }
            return result;
        }

        /// <summary>
        /// Yields each property's name up to the object's end, which it consumes; the caller reads
        /// each value.
        /// </summary>
        private static IEnumerable<string> ConsumeProperties(MorePeekableStream tokens, Type targetType)
        {
            Token token;
            // The loop consumes the closing ObjectEnd itself. Because the method is an iterator,
            // each pop happens only when the caller asks for the next name, after it has read the
            // previous value.
            while ((token = tokens.Pop()).TokenType != ModelTokenType.ObjectEnd)
            {
                // Anything else where a name is due throws, for example when the previous value
                // read consumed too few tokens.
                if (token.TokenType != ModelTokenType.Property)
                {
                    throw new DwdModelAnalysisException(targetType, string.Format("Unexpected token: {0}", token));
                }
                yield return token.Name;
            }
        }

        /// <summary>
        /// Where targetType carries [TypeHinting(p)] and the object starts with p, the type in
        /// targetType's assembly that p names; else targetType.
        /// </summary>
        private static Type HintedType(MorePeekableStream tokens, Type targetType)
        {
            // Inherited lookup: an attribute on a base class also applies to every class derived
            // from it.
            var hinting = targetType.GetCustomAttribute<TypeHintingAttribute>(true);
            Token token = tokens.Peek();
            // The hint counts only as the very first property; further on it is read like any
            // other property.
            if (hinting == null || token.TokenType != ModelTokenType.Property || token.Name != hinting.PropertyName)
            {
                return targetType;
            }

            // Pops the hint's name and then its value; a non-primitive value has a null Value,
            // which matches no type and so throws below.
            tokens.Pop();
            object name = tokens.Pop().Value;
            // Only targetType's own assembly is searched, and types are matched by simple Name
            // without namespace; if two such types share a name, whichever GetTypes lists first
            // wins. A hint naming an abstract type is found here but rejected by the caller.
            Type type = targetType.Assembly.GetTypes()
                .FirstOrDefault(_ => _.Name.Equals(name) && targetType.IsAssignableFrom(_));
            if (type == null)
            {
                throw new DwdModelAnalysisException(targetType, "Unknown type hint: " + name);
            }
            return type;
        }

        #endregion
    }

    #endregion
}
