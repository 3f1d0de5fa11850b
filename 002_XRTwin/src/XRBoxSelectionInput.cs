/*
 * Box selection driven by the selection tool's click and release events instead of a per-frame
 * LateUpdate. A click over the selection window starts a box, and a release ends it and invokes
 * SelectGO with the multiselect result. A flag tracks whether a box is open, so releases or window
 * switches without a matching start do nothing.
 */
using Battlehub.RTCommon;
using UnityEngine;

namespace XRTwin
{
    public class XRBoxSelectionInput : global::GARTATRO.RuntimeEditor.BoxSelectionInput
    {
        [SerializeField]
        private XRApplication m_application;
        [SerializeField]
        protected global::GARTATRO.RuntimeEditor.SelectionController m_selectionController;
        private bool m_isSelecting;

        protected override void Start()
        {
            m_editor = IOC.Resolve<IRTE>();
            if (m_boxSelection == null)
            {
                m_boxSelection = GetComponent<global::GARTATRO.RuntimeEditor.BoxSelection>();
            }
            // The editor resolved above is replaced by the box selection's own editor, so
            // m_boxSelection must be found first.
            m_editor = m_boxSelection.Editor;

            ToolsController t_toolsController = IOC.Resolve<ToolsController>();
            t_toolsController.ToolChanged += OnToolChanged;
            MouseInteractions t_mouseInteractions = t_toolsController.GetMouseInteractions(InteractiveTool.SELECTION);

            t_mouseInteractions.Click.Action += BeginClick;
            t_mouseInteractions.Release.Action += EndClick;
            m_editor.ActiveWindowChanged += ActiveRuntimeWindowChanged;
        }


        /// <summary>
        /// Detaches the same handlers Start attached, so events stop reaching a destroyed
        /// component.
        /// </summary>
        protected void OnDestroy()
        {
            ToolsController t_toolsController = IOC.Resolve<ToolsController>();
            t_toolsController.ToolChanged -= OnToolChanged;
            MouseInteractions t_mouseInteractions = t_toolsController.GetMouseInteractions(InteractiveTool.SELECTION);

            t_mouseInteractions.Click.Action -= BeginClick;
            t_mouseInteractions.Release.Action -= EndClick;

            m_editor.ActiveWindowChanged -= ActiveRuntimeWindowChanged;

        }


        /// <summary>
        /// Left empty so the base LateUpdate logic does not run and the handlers below drive
        /// selection.
        /// </summary>
        protected override void LateUpdate()
        {
        }



        private void ActiveRuntimeWindowChanged(RuntimeWindow p_window)
        {
            // Closes an open box when a scene window becomes active, so it is not left open.
            if (p_window != null && p_window.WindowType == RuntimeWindowType.Scene && m_isSelecting)
            {
                EndClick();
            }
        }


        private void BeginClick()
        {
            // Cleared first so a click that does not start a box leaves no stale state.
            m_isSelecting = false;
            if (m_editor.PointerOverWindow == m_selectionController.Window && m_boxSelection.enabled)
            {
                // Starts only when no tool is active or the box selection itself is the active
                // tool.
                if (m_editor.Tools.ActiveTool == null || m_editor.Tools.ActiveTool == m_boxSelection)
                {
                    m_boxSelection.BeginSelect();
                    m_isSelecting = true;
                }
            }
        }


        private void EndClick()
        {
            if (!m_isSelecting)
            {
                return;
            }
            // Selection is reported only if the pointer is still over the selection window and
            // selecting is allowed.
            if (m_editor.PointerOverWindow == m_selectionController.Window && m_selectionController.CanSelect && m_selectionController.Window.IsPointerOver && SelectGO != null)
            {
                SelectGO.Invoke(MultiselectAction());
            }
            // The box ends even when no selection is reported.
            m_boxSelection.EndSelect();
            m_isSelecting = false;
        }


        private void OnToolChanged(InteractiveTool p_interactiveTool)
        {
            // Selection is allowed only while the selection tool is current.
            m_selectionController.CanSelect = p_interactiveTool == InteractiveTool.SELECTION;
        }

    }
}
