// Stand-in for the maker's LS.DataStructure library: only a `using` line names the namespace
// (009 LicenseTokens), so it holds one placeholder type.
namespace LS.DataStructure
{
    internal static class NamespacePlaceholder { }
}
