namespace Interact.Core
{
    /// <summary>
    /// Interact.Core holds the package's core; XRTwin's LicensePage imports the namespace but uses
    /// none of its types, so this class only makes the namespace exist.
    /// </summary>
    public static class NamespaceDoc
    {
    }
}
