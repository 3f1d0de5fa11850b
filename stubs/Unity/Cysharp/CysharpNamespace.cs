// Stands in for Cysharp's UniTask package (Cysharp.Threading.Tasks): XRTwin's CadImporterEvteTix
// imports the namespace but awaits a plain Task, so only the namespace has to exist.
namespace Cysharp.Threading.Tasks
{
    /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class CysharpNamespacePlaceholder { }
}
