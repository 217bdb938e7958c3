// Stand-in for the JsonFx library (NuGet does not serve it here): the model tokens that Soldedex
// reads and writes.
using JsonFx.Serialization;

namespace JsonFx.Model
{
    public enum ModelTokenType
    {
        ObjectBegin,
        ObjectEnd,
        ArrayBegin,
        ArrayEnd,
        Property,
        Primitive
    }

    public static class ModelGrammar
    {
        public static readonly Token TokenObjectEnd = new Token(ModelTokenType.ObjectEnd, null, null);
        public static readonly Token TokenArrayEnd = new Token(ModelTokenType.ArrayEnd, null, null);

        public static Token TokenObjectBegin(string name)
        {
            return new Token(ModelTokenType.ObjectBegin, name, null);
        }

        public static Token TokenArrayBegin(string name)
        {
            return new Token(ModelTokenType.ArrayBegin, name, null);
        }

        public static Token TokenProperty(string name)
        {
            return new Token(ModelTokenType.Property, name, null);
        }

        public static Token TokenPrimitive(object value)
        {
            return new Token(ModelTokenType.Primitive, null, value);
        }
    }
}
