using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>A side panel of the main window (hierarchy, inspector, ...) and the contexts it opens in.</summary>
    [Serializable]
    public class SubWindow
    {
        public string Name;
        public GameObject Panel;
        /// <summary>Names of the application contexts (modes) in which the panel opens by default.</summary>
        public string[] Contexts = new string[0];
    }

    /// <summary>The window manager the panels belong to, as placed in the scene.</summary>
    public class WindowReference : MonoBehaviour
    {
        public MainWindow manager;
    }

    /// <summary>The side panels the main window offers.</summary>
    [CreateAssetMenu(fileName = "WindowLibrary", menuName = "GARTATRO/Window Library")]
    public class WindowLibrary : ScriptableObject
    {
        [SerializeField] private SubWindow[] m_windows = new SubWindow[0];

        public SubWindow[] Windows => m_windows;
    }

    /// <summary>
    /// Opens and closes one side panel. The application opens it for a context (mode) it belongs
    /// to, or always with p_force; while locked, the user's own toggles are ignored.
    /// </summary>
    public class PanelOpening
    {
        public PanelOpening(SubWindow p_window)
        {
            Window = p_window;
        }

        public SubWindow Window { get; }
        public bool IsLocked { get; set; }
        public bool IsOpen => Window.Panel != null && Window.Panel.activeSelf;

        public void Open(Enum p_context, bool p_force = false)
        {
            if (p_force || (p_context != null && Window.Contexts.Contains(p_context.ToString())))
                SetOpen(true);
        }

        public void Close() => SetOpen(false);

        /// <summary>The user's show/hide of the panel.</summary>
        public void Toggle()
        {
            if (!IsLocked)
                SetOpen(!IsOpen);
        }

        private void SetOpen(bool p_open)
        {
            if (Window.Panel != null)
                Window.Panel.SetActive(p_open);
        }
    }

    /// <summary>
    /// Shows the main window's side panels for the application's context: each SubWindow gets a
    /// PanelOpening, found in m_openingPanels under its name in lower case.
    /// </summary>
    public class PanelManager
    {
        protected readonly IWindowManager m_windowManager;
        protected readonly SubWindow[] m_subWindows;
        protected readonly Dictionary<string, PanelOpening> m_openingPanels = new Dictionary<string, PanelOpening>();

        public PanelManager(IWindowManager p_windowManager, SubWindow[] p_subWindows)
        {
            m_windowManager = p_windowManager;
            m_subWindows = p_subWindows ?? new SubWindow[0];
            ResetOpeningPanels();
        }

        /// <summary>The context panels are shown for when nothing else is asked.</summary>
        public Enum DefaultContext { get; set; }

        protected virtual void ResetOpeningPanels()
        {
            m_openingPanels.Clear();
            foreach (SubWindow window in m_subWindows)
                m_openingPanels[window.Name.ToLowerInvariant()] = new PanelOpening(window);
        }

        /// <summary>Opens the panels that belong to p_context (DefaultContext when null).</summary>
        public void OpenPanels(Enum p_context = null)
        {
            foreach (PanelOpening opening in m_openingPanels.Values)
                opening.Open(p_context ?? DefaultContext);
        }

        public void ClosePanels()
        {
            foreach (PanelOpening opening in m_openingPanels.Values)
                opening.Close();
        }

        public void LockPanels() => SetLocked(true);

        public void UnlockPanels() => SetLocked(false);

        private void SetLocked(bool p_locked)
        {
            foreach (PanelOpening opening in m_openingPanels.Values)
                opening.IsLocked = p_locked;
        }
    }
}
