// XRTwin's transform-tool widget behaviour, missing from the first commit: maps the scene view's
// transform widget (move, rotate, scale) to the editor's current tool, as POVModeBehaviour maps the
// point-of-view widget.
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;

namespace XRTwin
{
    public class RuntimeToolBehaviour : WidgetBehaviour<RuntimeTool>
    {
        private readonly IRTE m_editor;

        public RuntimeToolBehaviour(IRTE p_editor)
        {
            m_editor = p_editor;
        }

        /// <summary>Move 0, Rotate 1, Scale 2; any other tool -1. The inverse of FromIntToEnum.</summary>
        public override int FromEnumToInt(RuntimeTool p_tool)
        {
            switch (p_tool)
            {
                case RuntimeTool.Move: return 0;
                case RuntimeTool.Rotate: return 1;
                case RuntimeTool.Scale: return 2;
                default: return -1;
            }
        }

        public override RuntimeTool FromIntToEnum(int p_index)
        {
            switch (p_index)
            {
                case 0: return RuntimeTool.Move;
                case 1: return RuntimeTool.Rotate;
                case 2: return RuntimeTool.Scale;
                default: return RuntimeTool.None;
            }
        }

        /// <summary>The widget's choice becomes the editor's current transform tool.</summary>
        public override void OnToggleChanged(int p_index)
        {
            m_editor.Tools.Current = FromIntToEnum(p_index);
        }
    }
}
