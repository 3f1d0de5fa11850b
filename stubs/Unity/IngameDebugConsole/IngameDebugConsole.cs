// Stands in for the IngameDebugConsole asset (in-game log window and command console): the
// suite's files import its namespace and take no type from it.
namespace IngameDebugConsole
{
    internal static class NamespacePlaceholder { }
}
