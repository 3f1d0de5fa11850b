// Stands in for UnityEngine.GUIStyle (IMGUI style) and UnityEngine.Splines.Spline (Splines
// package), which Interact's InteractTools only names as types (its editor-only code uses them).
namespace UnityEngine
{
    public partial class GUIStyle
    {
    }
}

namespace UnityEngine.Splines
{
    public partial class Spline
    {
    }
}
