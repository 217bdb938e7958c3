/*
 * Turns .NET values into model tokens, in the shape DwdModelAnalyzer reads back. GetTokens offers
 * each non-null value to the DwdTypeTokenizer instances in this assembly, then writes nulls,
 * strings, bools and numbers as primitives. It sends everything else to GetComposite, which calls
 * GetTokens again for each entry, item or public field. One ICycleDetector is shared by the whole
 * walk and holds the composite values open on the path from the root. So one object may appear
 * twice side by side, but not inside itself.
 */
using Soldedex.json;
using JsonFx.Model;
using JsonFx.Serialization;
using JsonFx.Serialization.GraphCycles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Soldedex.json.tokenizers
{
    #region DwdTypeTokenizer

    /// <summary>
    /// Writes the types it lists ahead of DwdModelWalker's own rules. Tokenize returns false to
    /// leave the value to those rules.
    /// </summary>
    public abstract class DwdTypeTokenizer
    {
        public Type[] Types { get; }

        protected DwdTypeTokenizer(Type[] types)
        {
            Types = types;
        }

        public abstract bool Tokenize(DwdModelWalker walker,
            ICycleDetector detector,
            List<Token> tokens,
            object value);
    }

    #endregion

    #region DwdModelWalker

    /// <summary>
    /// Writes values as model tokens. Every tokenizer in this assembly gets the first chance at the
    /// types it lists.
    /// </summary>
    public class DwdModelWalker
    {
        /// <summary>
        /// The filter accepts every type, so no marker attribute is needed; a tokenizer without a
        /// public parameterless constructor makes the walker's construction throw.
        /// </summary>
        private readonly List<DwdTypeTokenizer> tokenizers = DwdTypes.Instances<DwdTypeTokenizer>(type => true);

        /// <summary>
        /// Null, strings, numbers and bools give a primitive, a dictionary an object, any other
        /// enumerable an array, and any other object an object of its public fields. A value met
        /// again inside itself throws InvalidOperationException.
        /// </summary>
        public void GetTokens(List<Token> tokens, ICycleDetector detector, Type type, object value)
        {
            // Tokenizers are matched on the value's runtime type, and null is never offered to
            // them.
            if (value != null)
            {
                foreach (DwdTypeTokenizer tokenizer in tokenizers)
                {
                    if (DwdTypes.Matches(tokenizer.Types, value.GetType()) &&
                        tokenizer.Tokenize(this, detector, tokens, value))
                    {
                        return;
                    }
                }
            }

            // TypeCode SByte through Decimal covers every built-in numeric type, and an enum
            // reports its underlying type's code, so it is written as a primitive too; char and
            // DateTime fall outside and, having no public fields, become empty objects.
            if (value == null || value is string || value is bool ||
                Type.GetTypeCode(value.GetType()) is >= TypeCode.SByte and <= TypeCode.Decimal)
            {
                tokens.Add(ModelGrammar.TokenPrimitive(value));
                return;
            }

            // Add fails only while the same value is still open higher up the path; primitives
            // skip the detector because they contain nothing.
            if (!detector.Add(value))
            {
                throw new InvalidOperationException("A value holds itself: " + value.GetType());
            }

            try
            {
                GetComposite(tokens, detector, value);
            }
            finally
            {
                // Runs even when a nested write throws, so afterwards the detector holds only what
                // it held before the call; a value shared by two siblings is therefore written
                // twice, not rejected.
                detector.Remove(value);
            }
        }

        private void GetComposite(List<Token> tokens, ICycleDetector detector, object value)
        {
            Type valueType = value.GetType();
            IDictionary dictionary;
            IEnumerable items;

            // The dictionary test must come first: an IDictionary is also IEnumerable and would
            // otherwise be written as an array.
            if ((dictionary = value as IDictionary) != null)
            {
                tokens.Add(ModelGrammar.TokenObjectBegin(valueType.Name));
                foreach (DictionaryEntry entry in dictionary)
                {
                    // Keys are turned into strings with InvariantCulture, so the key 1.5 writes
                    // "1.5" on any machine; two keys with the same string form give a repeated
                    // property.
                    tokens.Add(ModelGrammar.TokenProperty(Convert.ToString(entry.Key, CultureInfo.InvariantCulture)));
                    GetTokens(tokens, detector, typeof(object), entry.Value);
                }
                tokens.Add(ModelGrammar.TokenObjectEnd);
            }
            else if ((items = value as IEnumerable) != null)
            {
                tokens.Add(ModelGrammar.TokenArrayBegin(valueType.Name));
                foreach (object item in items)
                {
                    GetTokens(tokens, detector, typeof(object), item);
                }
                tokens.Add(ModelGrammar.TokenArrayEnd);
            }
            else
            {
                tokens.Add(ModelGrammar.TokenObjectBegin(valueType.Name));
                // Looked up with inheritance, as in the reader, so a derived class writes the
                // property its base names, with its own short type name as the value, which
                // HintedType reads back.
                var hinting = valueType.GetCustomAttribute<TypeHintingAttribute>(true);
                if (hinting != null)
                {
                    tokens.Add(ModelGrammar.TokenProperty(hinting.PropertyName));
                    tokens.Add(ModelGrammar.TokenPrimitive(valueType.Name));
                }
                // Only public instance fields are written, in the order GetFields returns them;
                // properties are left out, as the reader fills only fields.
                foreach (FieldInfo field in valueType.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    tokens.Add(ModelGrammar.TokenProperty(DwdTypes.FieldName(field)));
                    GetTokens(tokens, detector, field.FieldType, field.GetValue(value));
                }
                tokens.Add(ModelGrammar.TokenObjectEnd);
            }
        }
    }

    #endregion
}
