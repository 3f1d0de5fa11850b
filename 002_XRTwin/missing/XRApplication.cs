using System;
using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using LicenseManager;
using UnityEngine;
using XRTwin.AppLogic;
using XRTwin.Data;
using XRTwin.UI;

namespace XRTwin
{
    /// <summary>
    /// XRTwin's application hub, one per main scene: it holds the data model, the window manager,
    /// the licence and the features it grants, and routes named commands (menu, top bar,
    /// shortcuts) to the registered ICommandHandlers. The mode machines and the scene controllers
    /// are joined in Init (XRApplication.Modes.cs).
    /// </summary>
    public partial class XRApplication : MonoBehaviour, ICommandManager
    {
        [SerializeField] private MainWindow m_mainWindow;
        [SerializeField] private XRTwinLicenseValidator m_license;
        [SerializeField] private XRModelConfiguration m_modelConfiguration;
        [SerializeField] private IconLibrary m_iconLibrary;
        [SerializeField] private UIAppearance m_uiAppearance;
        [SerializeField] private CursorSkinController m_cursorSkinController;

        private readonly List<ICommandHandler> m_commandHandlers = new List<ICommandHandler>();
        private readonly HashSet<object> m_lockOwners = new HashSet<object>();
        private FeatureRegistry m_featureRegistry;
        private DataModel m_dataModel;
        private bool m_debugMode;

        /// <summary>Raised with the new value when debug mode is switched (Ctrl+Alt+D).</summary>
        public event Action<bool> DebugModeEnabled;

        public IWindowManager WindowManager => m_mainWindow;
        public LicenseValidator License => m_license;
        public IconLibrary IconLibrary => m_iconLibrary;
        public UIAppearance UIAppearance => m_uiAppearance;
        public CursorSkinController CursorSkinController => m_cursorSkinController;
        public RaycastController RaycastController { get; } = new RaycastController();
        public IReadOnlyList<ICommandHandler> CommandHandlers => m_commandHandlers;
        public bool IsDebugModeEnabled => m_debugMode;
        public bool IsLocked => m_lockOwners.Count > 0;

        /// <summary>The scene's entities; built on first use, so before the launcher clears it.</summary>
        public DataModel DataModel => m_dataModel ?? (m_dataModel = new DataModel(m_modelConfiguration));

        /// <summary>What the licence grants; its provider follows the licence's state changes.</summary>
        public FeatureRegistry FeatureRegistry
        {
            get
            {
                if (m_featureRegistry == null)
                {
                    m_featureRegistry = new FeatureRegistry();
                    if (m_license != null)
                        m_featureRegistry.AddProvider(new XRTwinLicenseProvider(m_license));
                }
                return m_featureRegistry;
            }
        }

        public void RegisterHandler(ICommandHandler p_handler)
        {
            if (!m_commandHandlers.Contains(p_handler))
                m_commandHandlers.Add(p_handler);
        }

        public void UnregisterHandler(ICommandHandler p_handler) => m_commandHandlers.Remove(p_handler);

        /// <summary>True when the last registered handler of the command validates it.</summary>
        public bool ValidateCommand(string p_command)
        {
            ICommandHandler l_handler = FindHandler(p_command);
            return l_handler != null && l_handler.Validate(new MenuItemValidationArgs(p_command));
        }

        /// <summary>Runs the command on its handler when the handler validates it.</summary>
        public void OnExecuteCommand(string p_command)
        {
            if (ValidateCommand(p_command))
                FindHandler(p_command).Execute(p_command);
            else
                Debug.Log($"[{nameof(XRApplication)}] Command '{p_command}' has no handler that accepts it now");
        }

        private ICommandHandler FindHandler(string p_command) =>
            m_commandHandlers.FindLast(p_handler => Array.IndexOf(p_handler.Commands ?? new string[0], p_command) >= 0);

        /// <summary>Colours every UITint under p_root with the application's appearance.</summary>
        public void ApplyUiAppearance(Transform p_root)
        {
            if (p_root == null || m_uiAppearance == null)
                return;
            foreach (UITint l_tint in p_root.GetComponentsInChildren<UITint>(true))
                l_tint.Appearance = m_uiAppearance;
        }

        /// <summary>
        /// While any owner holds the lock (a save, ...), the window manager defers UI updates and
        /// stops UI raycasts; the last owner to release it lets them run again.
        /// </summary>
        public void LockApplication(object p_owner, bool value)
        {
            if (value) m_lockOwners.Add(p_owner);
            else m_lockOwners.Remove(p_owner);
            if (m_mainWindow == null)
                return;
            m_mainWindow.DeferUpdate(IsLocked);
            if (IsLocked)
                m_mainWindow.DisableRaycasts();
        }

        /// <summary>Called each frame: Ctrl+Alt+D switches debug mode and raises DebugModeEnabled.</summary>
        public void DetectAndFireDebugModeChange()
        {
            bool l_control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool l_alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (l_control && l_alt && Input.GetKeyDown(KeyCode.D))
            {
                m_debugMode = !m_debugMode;
                DebugModeEnabled?.Invoke(m_debugMode);
            }
        }
    }
}
