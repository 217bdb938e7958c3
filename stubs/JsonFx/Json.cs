// Stand-in for the JsonFx library (NuGet does not serve it here): JSON text to model tokens and
// back, handed on to System.Text.Json.
using JsonFx.Model;
using JsonFx.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace JsonFx.Json
{
    /// <summary>
    /// The name a field is written and read under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class JsonNameAttribute : Attribute
    {
        public string Name { get; }

        public JsonNameAttribute(string name)
        {
            Name = name;
        }
    }

    public class JsonTokenizer
    {
        public IEnumerable<Token> GetTokens(string json)
        {
            var tokens = new List<Token>();
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json));

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                        tokens.Add(ModelGrammar.TokenObjectBegin(null));
                        break;
                    case JsonTokenType.EndObject:
                        tokens.Add(ModelGrammar.TokenObjectEnd);
                        break;
                    case JsonTokenType.StartArray:
                        tokens.Add(ModelGrammar.TokenArrayBegin(null));
                        break;
                    case JsonTokenType.EndArray:
                        tokens.Add(ModelGrammar.TokenArrayEnd);
                        break;
                    case JsonTokenType.PropertyName:
                        tokens.Add(ModelGrammar.TokenProperty(reader.GetString()));
                        break;
                    case JsonTokenType.String:
                        tokens.Add(ModelGrammar.TokenPrimitive(reader.GetString()));
                        break;
                    case JsonTokenType.Number:
                        tokens.Add(ModelGrammar.TokenPrimitive(Number(ref reader)));
                        break;
                    case JsonTokenType.True:
                    case JsonTokenType.False:
                        tokens.Add(ModelGrammar.TokenPrimitive(reader.GetBoolean()));
                        break;
                    case JsonTokenType.Null:
                        tokens.Add(ModelGrammar.TokenPrimitive(null));
                        break;
                }
            }

            return tokens;
        }

        /// <summary>
        /// The narrowest of int, long, ulong and double that holds the number.
        /// </summary>
        private static object Number(ref Utf8JsonReader reader)
        {
            if (reader.TryGetInt32(out int intValue))
            {
                return intValue;
            }
            if (reader.TryGetInt64(out long longValue))
            {
                return longValue;
            }
            if (reader.TryGetUInt64(out ulong ulongValue))
            {
                return ulongValue;
            }
            return reader.GetDouble();
        }
    }

    public class JsonFormatter
    {
        public string Format(IEnumerable<Token> tokens)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    foreach (Token token in tokens)
                    {
                        switch (token.TokenType)
                        {
                            case ModelTokenType.ObjectBegin:
                                writer.WriteStartObject();
                                break;
                            case ModelTokenType.ObjectEnd:
                                writer.WriteEndObject();
                                break;
                            case ModelTokenType.ArrayBegin:
                                writer.WriteStartArray();
                                break;
                            case ModelTokenType.ArrayEnd:
                                writer.WriteEndArray();
                                break;
                            case ModelTokenType.Property:
                                writer.WritePropertyName(token.Name);
                                break;
                            default:
                                WritePrimitive(writer, token.Value);
                                break;
                        }
                    }
                }

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Null, a string, a bool, or else a number.
        /// </summary>
        private static void WritePrimitive(Utf8JsonWriter writer, object value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else if (value is string text)
            {
                writer.WriteStringValue(text);
            }
            else if (value is bool flag)
            {
                writer.WriteBooleanValue(flag);
            }
            else
            {
                writer.WriteRawValue(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
