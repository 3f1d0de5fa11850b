// Namespace of RalmeTor.Assembly that a file imports (020 SerializerV8/XdeAsbFailAndRetrySerializer)
// but whose types none of the files use: one placeholder type, so that the using directive resolves.

namespace RalmeTor.Assembly.Hci { /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public static class Placeholder { } }
