// A namespace CadImporterEvteTix imports and takes no type from. It is GARTATRO.CadEx's, but it
// cannot be declared in GARTATRO.CadExchanger, where it would hide the FileReader class from the
// GARTATRO.CadEx.* namespaces; here it only serves XRTwin's import.
namespace GARTATRO.CadEx.FileReader { internal static class NamespacePlaceholder { } }

// XRTwin namespace SceneLoaderService imports and takes no type from.
namespace XRTwin.UI.MeshLibrary { internal static class XRProjectNamespacePlaceholder { } }
