// Stand-in for the JsonFx library (NuGet does not serve it here): one model token, and the cycle
// detector that walking uses.
using JsonFx.Model;
using System.Collections.Generic;

namespace JsonFx.Serialization
{
    public class Token
    {
        public ModelTokenType TokenType { get; }

        /// <summary>
        /// A property's name, or an object's or array's.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// A primitive's value.
        /// </summary>
        public object Value { get; }

        public Token(ModelTokenType tokenType, string name, object value)
        {
            TokenType = tokenType;
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", TokenType, Name ?? Value);
        }
    }
}

namespace JsonFx.Serialization.GraphCycles
{
    public interface ICycleDetector
    {
        /// <summary>
        /// False when the item is already being walked.
        /// </summary>
        bool Add(object item);

        void Remove(object item);
    }

    /// <summary>
    /// Tells items apart by reference.
    /// </summary>
    public class ReferenceCycleDetector : ICycleDetector
    {
        private readonly HashSet<object> items = new HashSet<object>(ReferenceEqualityComparer.Instance);

        public bool Add(object item)
        {
            return items.Add(item);
        }

        public void Remove(object item)
        {
            items.Remove(item);
        }
    }
}
