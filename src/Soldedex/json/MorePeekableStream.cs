using JsonFx.Serialization;
using System;
using System.Collections.Generic;

namespace Soldedex.json
{
    #region MorePeekableStream

    /// <summary>
    /// The tokens being read, one at a time. Peek and Pop throw InvalidOperationException past the
    /// last token.
    /// </summary>
    public class MorePeekableStream
    {
        private readonly List<Token> tokens;
        private int index;

        public MorePeekableStream(IEnumerable<Token> tokens)
        {
            this.tokens = new List<Token>(tokens);
        }

        public bool IsCompleted
        {
            get { return index >= tokens.Count; }
        }

        public Token Peek()
        {
            if (IsCompleted)
            {
                throw new InvalidOperationException("No tokens are left.");
            }

            return tokens[index];
        }

        public Token Pop()
        {
            Token token = Peek();
            index++;
            return token;
        }
    }

    #endregion
}
