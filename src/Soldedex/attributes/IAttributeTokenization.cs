/*
 * Converts attributes between their in-memory form and the JsonFx token stream. AttributeAnalyzer
 * reads an object with name, value, originalValue and modValue properties, resolves name through
 * the AttributeDefinitions registry and builds the attribute with the definition's Factory. When
 * the key is not registered, it falls back to a shared MissingAttribute. IAttributeTokenizer
 * writes the same shape. It omits the whole attribute when its value is null and omits modValue or
 * originalValue individually when they are null, so absent fields read back as null.
 */
using Soldedex.attributes;
using Soldedex.json;
using Soldedex.json.exceptions;
using Soldedex.json.tokenizers;
using JsonFx.Model;
using JsonFx.Serialization;
using JsonFx.Serialization.GraphCycles;

using System;
using System.Collections.Generic;

namespace Soldedex.attributes
{
    #region IAttribute

    [DwdTypeAnalyzer]
    public sealed class AttributeAnalyzer : DwdTypeAnalyzer
    {
        public AttributeAnalyzer()
            : base(new[] { typeof(IAttribute), typeof(IAttribute<>) })
        {
        }

        #region Overrides

        public override bool Analyze(DwdModelAnalyzer analyzer,
            MorePeekableStream tokens,
            Type targetType, out object result)
        {
            // Peek rather than pop, so the stream is left untouched when the token isn't an object
            // start.
            Token token = tokens.Peek();

            if (token.TokenType == ModelTokenType.ObjectBegin)
            {
                tokens.Pop();

                // These start at 0 and null. An object with no name property therefore yields the
                // missing attribute for key 0, and absent value properties reach Factory as null.
                var name = 0;
                IAttributeDefinition definition = null;
                object value = null;
                object originalValue = null;
                object modValue = null;

                // Stops in front of the closing ObjectEnd without consuming it; the pop after the
                // loop takes it.
                while (!tokens.IsCompleted &&
                    tokens.Peek().TokenType != ModelTokenType.ObjectEnd)
                {
                    token = tokens.Pop();

                    if (token.TokenType != ModelTokenType.Property)
                    {
                        throw new DwdModelAnalysisException(targetType, string.Format("Unexpected token: {0}", token));
                    }

                    switch (token.Name)
                    {
                        case "name":
                            token = tokens.Pop();

                            // The token following the name property must hold a boxed int; the
                            // registry returns null for unregistered keys.
                            name = (int)token.Value;
                            definition = AttributeDefinitions.Definitions[name];

                            // For an unknown key, the rest of this object is skipped. Nested
                            // ObjectBegin and ObjectEnd tokens raise and lower a depth counter,
                            // and the loop halts at an ObjectEnd at depth zero without popping it.
                            // For example, {name:7, value:{a:1}} pops the value property,
                            // ObjectBegin (depth 1), the a property, 1 and ObjectEnd (depth 0),
                            // then stops at the outer end, which the outer loop then sees.
                            if (definition == null)
                            {
                                //do not evaluate the Dictionary object entity to our complex type
                                //but go through until I reach the end, since there is not one
                                //found object, if property is value, modValue or originalValue
                                var nestedDepth = 0;
                                var isNested = true;

                                while (isNested)
                                {
                                    switch (tokens.Peek().TokenType)
                                    {
                                        //increment the nested count by 1
                                        case ModelTokenType.ObjectBegin:
                                            ++nestedDepth;
                                            tokens.Pop();
                                            break;

                                        case ModelTokenType.ObjectEnd:
                                            //if we have at least 1 nested object, then decrement by 1
                                            if (nestedDepth > 0)
                                            {
                                                --nestedDepth;
                                                tokens.Pop();
                                            }
                                            else
                                            {
                                                isNested = false;
                                            }
                                            break;

                                        default:
                                            //push any other data through
                                            tokens.Pop();
                                            break;
                                    }
                                }
                            }
                            break;

                        case "value":
                            // The value is parsed as the definition's value type, which relies on
                            // the name property having come earlier in the object.
                            value = analyzer.ConsumeValue(tokens, definition.ValueType, true);
                            break;

                        case "originalValue":
                            originalValue = analyzer.ConsumeValue(tokens, definition.ValueType, true);
                            break;

                        case "modValue":
                            modValue = analyzer.ConsumeValue(tokens, definition.ValueType, true);
                            break;

                        default:
                            break;
                    }
                }

                // Consumes the ObjectEnd that the loop left in place.
                tokens.Pop();

                // A registered key gets a fresh MutableAttribute through the explicit Factory. An
                // unknown key gets the cached MissingAttribute for that key, which is shared
                // across every parse.
                result = definition != null
                    ? definition.Factory(value, originalValue, modValue)
                    : MissingAttributes.GetAttribute(name);
                return true;
            }

            result = null;
            return false;
        }

        #endregion
    }

    public sealed class IAttributeTokenizer : DwdTypeTokenizer
    {
        public IAttributeTokenizer()
            : base(new[] { typeof(IAttribute), typeof(IMutableAttribute), typeof(MutableAttribute<>), typeof(ReadOnlyAttribute), typeof(ReadOnlyAttribute<>) })
        {
        }

        #region Overrides

        public override bool Tokenize(DwdModelWalker walker,
            ICycleDetector detector,
            List<Token> tokens,
            object value)
        {
            IAttribute attribute;
            if ((attribute = value as IAttribute) != null)
            {
                // A null value ends the attribute with no tokens at all, yet still returns true,
                // so the value counts as handled.
                if (attribute.Value == null)
                {
                    // Don't serialize unused/ missing values.
                    return true;
                }

                Type valueType = attribute.ValueType;

                var name = attribute.Name;

                // The object label is the key as text. The key is also written as a primitive
                // under name, which is the property the analyzer reads back.
                tokens.Add(ModelGrammar.TokenObjectBegin(name.ToString()));
                tokens.Add(ModelGrammar.TokenProperty("name"));
                tokens.Add(ModelGrammar.TokenPrimitive(name));
                tokens.Add(ModelGrammar.TokenProperty("value"));
                walker.GetTokens(tokens, detector, valueType, attribute.Value);

                // Optional fields are written only when non-null, with mod before original; the
                // analyzer matches by property name, so their order after name does not matter.
                if (attribute.ModValue != null)
                {
                    tokens.Add(ModelGrammar.TokenProperty("modValue"));
                    walker.GetTokens(tokens, detector, valueType, attribute.ModValue);
                }

                if (attribute.OriginalValue != null)
                {
                    tokens.Add(ModelGrammar.TokenProperty("originalValue"));
                    walker.GetTokens(tokens, detector, valueType, attribute.OriginalValue);
                }

                tokens.Add(ModelGrammar.TokenObjectEnd);

                return true;
            }

            return false;
        }

        #endregion
    }

    #endregion
}
