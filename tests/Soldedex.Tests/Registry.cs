using Soldedex.attributes;
using System.Runtime.CompilerServices;
using Xunit;

// MissingAttributes and AttributeDefinitions are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Soldedex.Tests
{
    /// <summary>
    /// AttributeDefinitions keeps its first set only, so every test uses this one.
    /// </summary>
    internal static class Registry
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            AttributeDefinitions.Initialize(new AttributeDefinitionRegistry(CoreAttributes.DefinitionsList()));
        }
    }
}
