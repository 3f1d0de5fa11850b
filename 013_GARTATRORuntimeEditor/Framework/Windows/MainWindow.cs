using System;
using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Opens the application's popups by name and lays its windows out.</summary>
    public interface IWindowManager
    {
        /// <summary>The dialog registered under p_type with its content, or null if unknown.</summary>
        Dialog CreateDialogWindow(string p_type);
        void SetDefaultLayout();
        GameObject ActiveWindowGameObject { get; }
    }

    /// <summary>A popup the window manager can open: its name and content prefab.</summary>
    [Serializable]
    public class WindowDescriptor
    {
        public string TypeName;
        public string Header;
        public GameObject ContentPrefab;
    }

    /// <summary>
    /// The editor's window manager. It routes named commands to the registered ICommandHandlers
    /// (ValidateCommand, ExecuteCommand). Each popup is a Dialog frame (m_dialogPrefab) holding an
    /// instance of the content prefab registered under its name; names compare without case.
    /// </summary>
    public class MainWindow : MonoBehaviour, IWindowManager, ICommandManager
    {
        [SerializeField] private Dialog m_dialogPrefab = null;
        [SerializeField] private Transform m_popupRoot = null;
        [SerializeField] private List<WindowDescriptor> m_windows = new List<WindowDescriptor>();
        [SerializeField] private GameObject m_defaultLayout = null;
        [SerializeField] private GameObject m_launcherLayout = null;

        private readonly List<Dialog> m_openDialogs = new List<Dialog>();
        private readonly List<ICommandHandler> m_handlers = new List<ICommandHandler>();

        /// <summary>Raised for each popup opened, after its content is in place.</summary>
        public event Action<Dialog> OnOpenPopup;
        /// <summary>Raised after a layout (default or launcher) is applied.</summary>
        public event Action<IWindowManager> AfterLayout;

        public bool AreRaycastsEnabled { get; private set; } = true;

        /// <summary>The last popup opened still open, else the editor's active window (the Scene window, the hierarchy, ...).</summary>
        public GameObject ActiveWindowGameObject
        {
            get
            {
                m_openDialogs.RemoveAll(d => d == null || d.IsClosed);
                if (m_openDialogs.Count > 0)
                    return m_openDialogs[m_openDialogs.Count - 1].gameObject;
                Battlehub.RTCommon.RuntimeWindow window = Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>()?.ActiveWindow;
                return window != null && window.isActiveAndEnabled ? window.gameObject : null;
            }
        }

        public IReadOnlyList<ICommandHandler> CommandHandlers => m_handlers;

        public void RegisterHandler(ICommandHandler p_handler)
        {
            if (!m_handlers.Contains(p_handler))
                m_handlers.Add(p_handler);
        }

        public void UnregisterHandler(ICommandHandler p_handler) => m_handlers.Remove(p_handler);

        /// <summary>True when a handler of the command (names compare without case) validates it.</summary>
        public bool ValidateCommand(string p_command)
        {
            ICommandHandler handler = FindHandler(p_command);
            return handler != null && handler.Validate(new MenuItemValidationArgs(FindCommand(handler, p_command)));
        }

        /// <summary>Runs the command on its handler if the handler validates it.</summary>
        public bool ExecuteCommand(string p_command)
        {
            if (!ValidateCommand(p_command))
                return false;
            ICommandHandler handler = FindHandler(p_command);
            handler.Execute(FindCommand(handler, p_command));
            return true;
        }

        void ICommandManager.OnExecuteCommand(string p_command) => ExecuteCommand(p_command);

        private ICommandHandler FindHandler(string p_command) =>
            m_handlers.FindLast(h => FindCommand(h, p_command) != null);

        private static string FindCommand(ICommandHandler p_handler, string p_command) =>
            Array.Find(p_handler.Commands ?? new string[0], c => string.Equals(c, p_command, StringComparison.OrdinalIgnoreCase));

        public void RegisterWindow(WindowDescriptor p_descriptor) => m_windows.Add(p_descriptor);

        public Dialog CreateDialogWindow(string p_type)
        {
            WindowDescriptor descriptor = m_windows.Find(w => string.Equals(w.TypeName, p_type, StringComparison.OrdinalIgnoreCase));
            if (descriptor == null || m_dialogPrefab == null)
            {
                Debug.LogWarning($"[{nameof(MainWindow)}] No dialog registered for '{p_type}'");
                return null;
            }
            Dialog dialog = Instantiate(m_dialogPrefab, m_popupRoot != null ? m_popupRoot : transform);
            dialog.gameObject.SetActive(true);
            dialog.HeaderText = descriptor.Header ?? descriptor.TypeName;
            GameObject content = Instantiate(descriptor.ContentPrefab);
            content.SetActive(true);
            dialog.SetContent(content);
            m_openDialogs.Add(dialog);
            OnOpenPopup?.Invoke(dialog);
            return dialog;
        }

        /// <summary>The application starts in its launcher: the launcher layout, when there is one, is the first applied.</summary>
        private void Start()
        {
            if (m_launcherLayout != null)
                LoadLauncher();
        }

        public void SetDefaultLayout() => ApplyLayout(m_defaultLayout, m_launcherLayout);

        public void LoadLauncher() => ApplyLayout(m_launcherLayout, m_defaultLayout);

        private void ApplyLayout(GameObject p_shown, GameObject p_hidden)
        {
            if (p_hidden != null) p_hidden.SetActive(false);
            if (p_shown != null) p_shown.SetActive(true);
            AfterLayout?.Invoke(this);
        }

        /// <summary>Ending a deferred update (false) turns raycasts back on.</summary>
        public void DeferUpdate(bool p_defer = true)
        {
            if (!p_defer)
                AreRaycastsEnabled = true;
        }

        /// <summary>Stops UI raycasts until updates are let run again.</summary>
        public void DisableRaycasts() => AreRaycastsEnabled = false;
    }
}
