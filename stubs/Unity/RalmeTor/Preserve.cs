// Stands in for UnityEngine.Scripting.PreserveAttribute (keeps code from IL2CPP stripping); only
// RalmeTor's xsm Xmp.cs uses it.
namespace UnityEngine.Scripting
{
    [System.AttributeUsage(System.AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : System.Attribute
    {
    }
}
