// Stands in for QFSW's Quantum Console asset (runtime command console): PlayerEntity imports its
// namespace QFSW.QC and takes no type from it.
namespace QFSW.QC
{
    internal static class NamespacePlaceholder { }
}
