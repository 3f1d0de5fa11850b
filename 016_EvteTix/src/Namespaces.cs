// Namespaces that callers import with a using directive but take no type from (GlbExporter imports
// EvteTix.GeoCore.Attributes; XRTwin's CadImporterEvteTix imports EvteTix.PMAT and EvteTix.Utils).
// A namespace exists only through a type in it, so each holds one empty internal marker.

namespace EvteTix.GeoCore.Attributes
{
    internal static class NamespaceMarker { }
}

namespace EvteTix.PMAT
{
    internal static class NamespaceMarker { }
}

namespace EvteTix.Utils
{
    internal static class NamespaceMarker { }
}
