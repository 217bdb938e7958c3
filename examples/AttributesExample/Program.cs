/*
 * Registers the core attribute definitions, then reads all of standard input as JSON tokens and
 * turns them into a list of attributes through DwdModelAnalyzer. It prints each attribute and each
 * name in MissingAttributes.Names, then walks the wrapped attributes back into tokens with
 * DwdModelWalker and prints them as JSON.
 */
using Soldedex.attributes;
using Soldedex.json;
using Soldedex.json.tokenizers;
using JsonFx.Json;
using JsonFx.Serialization;
using JsonFx.Serialization.GraphCycles;
using System;
using System.Collections.Generic;

namespace AttributesExample
{
    /// <summary>
    /// Reads a JSON array of attributes on standard input, prints each, and writes them back as JSON.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The registry's constructor throws ArgumentException if two definitions in the list
            // share a Key.
            AttributeDefinitions.Initialize(new AttributeDefinitionRegistry(CoreAttributes.DefinitionsList()));

            var tokens = new MorePeekableStream(new JsonTokenizer().GetTokens(Console.In.ReadToEnd()));
            // Passing true lets the [DwdTypeAnalyzer] analyzers claim the elements first; unless
            // one does, an element that is a JSON object reaches ConsumeObject as the interface
            // IAttribute and throws DwdModelAnalysisException.
            var read = (List<IAttribute>)new DwdModelAnalyzer().ConsumeValue(tokens, typeof(List<IAttribute>), true);
            var attributes = new MutableAttributes(read);

            foreach (IAttribute attribute in attributes)
            {
                Console.WriteLine("{0} ({1}): {2}", attribute.Name, attribute.ValueType, attribute.ValueAsString);
            }
            foreach (int name in MissingAttributes.Names)
            {
                Console.WriteLine("{0}: no definition", name);
            }

            var written = new List<Token>();
            // The detector is new for this walk; a value that contains itself makes GetTokens
            // throw InvalidOperationException.
            new DwdModelWalker().GetTokens(written, new ReferenceCycleDetector(), typeof(MutableAttributes), attributes);
            Console.WriteLine(new JsonFormatter().Format(written));
        }
    }
}
