// Stands in for the XDE engine's `cs` namespace, which PlayerAttach imports beside xsm and takes
// no type from: one placeholder type, so that the import resolves.
namespace cs { public static class XdeNamespacePlaceholder { } }
