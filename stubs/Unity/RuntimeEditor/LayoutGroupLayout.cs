// Stands in for UnityEngine.UI.LayoutGroup's ILayoutController methods (SetLayoutHorizontal,
// SetLayoutVertical), called by GARTATRO.RuntimeEditor.UIUtils. Like the rest of the stand-in's
// layout, they run no layout.
namespace UnityEngine.UI
{
    public abstract partial class LayoutGroup
    {
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }
}
