// RalmeTor.Studio namespace that XRTwin's CadexSettings imports but takes no type from.
namespace RalmeTor.Studio.Editor { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class EditorNamespacePlaceholder { } }
