/*
 * An eye dropper for the runtime editor, built on the app's "colorpicker" command. StartPicking
 * defers main window updates and runs that command. If the pick-color tool is then active, it
 * forwards the picker's color changes as ColorChanged and ends with StopPicking when a color is
 * picked. Stopping or canceling resumes the window and raises PickEnded or PickCanceled. The
 * subscriptions are removed only in OnToolChanged; if picking is still in progress then, it is
 * canceled first.
 */
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.Tools;

namespace XRTwin.UI
{
    public class XRTwinEyeDropper : MonoBehaviour, GARTATRO.RuntimeEditor.IEyeDropper
    {
        [SerializeField]
        private XRApplication m_application;
        private ToolsController m_toolsController;
        private ColorPickerController m_colorPickerController;
        private MainWindow m_mainWindow;
        private bool m_isPicking;

        public event System.Action PickStarted;

        public event System.Action PickEnded;

        public event System.Action PickCanceled;

        public event GARTATRO.RuntimeEditor.IEyeDropper.EyeDropperHandler ColorChanged;

        private void Start()
        {
            m_isPicking = false;
            // Dependencies are resolved from the IOC container here, so StartPicking must not run
            // before this Start has run.
            m_colorPickerController = IOC.Resolve<ColorPickerController>();
            m_toolsController = IOC.Resolve<ToolsController>();
            m_mainWindow = IOC.Resolve<MainWindow>();
        }

        public void StartPicking()
        {
            m_isPicking = true;
            DisableEditor();
            m_application.OnExecuteCommand("colorpicker");
            // If the command did not switch to the pick-color tool, no handlers are attached, so
            // only an outside StopPicking or CancelPicking call ends the pick.
            if (m_toolsController.CurrentTool == InteractiveTool.PICKCOLOR)
            {
                m_toolsController.ToolChanged += OnToolChanged;
                m_colorPickerController.ColorChanged += OnColorChanged;
                m_colorPickerController.ColorPicked += StopPicking;
            }
            PickStarted?.Invoke();
        }

        public void StopPicking()
        {
            m_isPicking = false;
            EnableEditor();
            PickEnded?.Invoke();
        }

        public void CancelPicking()
        {
            m_isPicking = false;
            EnableEditor();
            PickCanceled?.Invoke();
        }

        private void OnToolChanged(InteractiveTool p_tool)
        {
            if (m_isPicking)
            {
                CancelPicking();
            }
            m_colorPickerController.ColorChanged -= OnColorChanged;
            m_toolsController.ToolChanged -= OnToolChanged;
            m_colorPickerController.ColorPicked -= StopPicking;
        }

        private void OnColorChanged(Color p_color)
        {
            ColorChanged?.Invoke(p_color);
        }

        private void EnableEditor()
        {
            m_mainWindow.DeferUpdate(false);
        }
        private void DisableEditor()
        {
            m_mainWindow.DeferUpdate(true);
        }
    }
}
