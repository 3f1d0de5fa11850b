// Stands in for QFSW Quantum Console (QFSW.QC): XRTwin only imports the namespace, no member is used.
namespace QFSW.QC
{
    /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class NamespaceDoc { }
}
