/*
 * Groups the test classes that use the engine into one collection that does not run in parallel
 * with other collections.
 */
using Xunit;

namespace GARTATRO.Tools.Tests
{
    [CollectionDefinition("engine", DisableParallelization = true)]
    public class EngineCollection { }
}
