// GARTATRO.CadEx.Runtime: XRTwin's CadexSettings imports this namespace and uses nothing from it.
// (GARTATRO.CadEx.FileReader, imported by XRTwin's CadImporterEvteTix, cannot live here: in this
// assembly it would hide the FileReader class from 011's namespace GARTATRO.CadEx.Tests.)
namespace GARTATRO.CadEx.Runtime
{
    public static class RuntimeNamespace { }
}
