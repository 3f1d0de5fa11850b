// Stands in for UnityEngine.Splines.Spline (Splines package), which Interact's InteractTools only
// names as a type (its editor-only code uses it).
namespace UnityEngine.Splines
{
    public partial class Spline
    {
    }
}
