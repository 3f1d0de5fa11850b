/*
 * Wraps a desktop navigation controller as a component. Awake builds one navigation scheme per
 * supported NavigationSoftware value, starts the controller on the UNITY scheme, hands the same
 * controller to a ConfigurationManager and then disables itself. While enabled, Update drives the
 * controller each frame and mirrors its navigating flag into the editor tools. Start follows the
 * application settings for the scheme and forwards pan and orbit changes to the cursor skin.
 * TrySetCamera moves the controller to a new desktop camera, and the Arrows input action follows
 * whether the active window is a scene window.
 */
using Interact.Immersion.DesktopNavigation;
using GARTATRO.RuntimeEditor;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Settings;

namespace XRTwin
{
    public class DesktopNavigation : MonoBehaviour, ICommandHandler
    {
        // --

        [SerializeField] private MainEditor m_mainEditor;
        [SerializeField] private SettingsController m_settingsController;
        [SerializeField] private CursorSkinController m_cursorSkinController;
        [SerializeField] private Interact.Immersion.DesktopNavigation.Navigation.NavigationCursors m_cursors;

        // --

        public Func<Transform[]> GetSelectedTransform { get; set; }

        public bool Orthographic
        {
            get { return m_navigationController.Orthographic; }
            set { m_navigationController.Orthographic = value; }
        }

        public Transform RootCamera { get { return m_navigationController.RootCamera; } }
        public Target Target { get { return m_navigationController.Target; } }
        public bool IsNavigating { get { return m_navigationController.IsNavigating; } }
        public ConfigurationManager Configuration { get { return m_configurationManager; } }

        /// <summary>
        /// Handlers attach directly to the controller's event, so they fire without going through
        /// this component.
        /// </summary>
        public event Action<bool> OnPanChanged
        {
            add { m_navigationController.OnPanChanged += value; }
            remove { m_navigationController.OnPanChanged -= value; }
        }

        public event Action<bool> OnOrbitalChanged
        {
            add { m_navigationController.OnOrbitalChanged += value; }
            remove { m_navigationController.OnOrbitalChanged -= value; }
        }

        private DesktopNavigationController m_navigationController;


        /// <summary>
        /// The settings value must be one of these six keys, or the lookup in
        /// OnApplicationSettingsChanged throws.
        /// </summary>
        private Dictionary<NavigationSoftware, Interact.Immersion.DesktopNavigation.Navigation> m_navigations;

        private ConfigurationManager m_configurationManager;

        public const string FOCUS_CMD = "focus";

        /// <summary>
        /// Returns a new array on each access.
        /// </summary>
        public string[] Commands { get { return new string[] { FOCUS_CMD }; } }

        /// <summary>
        /// Whether the Arrows input action should be on; OnActiveWindowChanged sets it.
        /// </summary>
        private bool m_useArrows = false;

        private void Awake()
        {
            m_navigations = new Dictionary<NavigationSoftware, Interact.Immersion.DesktopNavigation.Navigation>() {
                { NavigationSoftware.UNITY,      new UnityNavigation() },
                { NavigationSoftware.CATIA,      new CatiaNavigation() },
                { NavigationSoftware.INVENTOR,   new InventorNavigation() },
                { NavigationSoftware.REVIT,      new RevitNavigation() },
                { NavigationSoftware.SOLIDWORKS, new SolidworksNavigation() },
                { NavigationSoftware.SKETCHUP,   new SketchupNavigation() }
            };

            var target = new Target();
            m_navigationController = new DesktopNavigationController(m_navigations[NavigationSoftware.UNITY], target, m_cursors);
            m_configurationManager = new ConfigurationManager(m_navigationController);

            // Leaves the component disabled, so Update does not drive the controller until
            // EnableNavigationController runs. Unity also defers Start until the component is
            // first enabled.
            DisableNavigationController();
        }

        private void Start()
        {
            // Applies the current settings once before subscribing, so the scheme is right without
            // waiting for a change.
            OnApplicationSettingsChanged(m_settingsController.ApplicationSettings);
            m_settingsController.ApplicationSettingsChanged += OnApplicationSettingsChanged;
            m_navigationController.OnPanChanged += m_cursorSkinController.OnPanChange;
            m_navigationController.OnOrbitalChanged += m_cursorSkinController.OnOrbitChange;
            m_mainEditor.ActiveWindowChanging += OnActiveWindowChanged;
        }

        private void OnDestroy()
        {
            m_navigationController.DisableNavigation();
            m_settingsController.ApplicationSettingsChanged -= OnApplicationSettingsChanged;
            m_navigationController.OnPanChanged -= m_cursorSkinController.OnPanChange;
            m_navigationController.OnOrbitalChanged -= m_cursorSkinController.OnOrbitChange;
            m_mainEditor.ActiveWindowChanging -= OnActiveWindowChanged;
        }

        private void Update()
        {
            m_navigationController.UpdateNavigation();
            // Copied every frame so the editor tools' IsViewing flag follows the controller.
            m_mainEditor.Tools.IsViewing = m_navigationController.IsNavigating;
        }

        /// <summary>
        /// Only the focus command is accepted; any other command is reported as not handled.
        /// </summary>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            if (p_args.Command.Equals(FOCUS_CMD))
            {
                return true;
            }
            return false;
        }

        public void Execute(string p_cmd)
        {
            if (p_cmd.Equals(FOCUS_CMD))
            {
                FocusSelection();
            }
        }

        /// <summary>
        /// For a non-desktop camera, only the current camera's config is saved and false is
        /// returned. For a desktop camera, the config starts as the mode's default. It is replaced
        /// by saved state only when the camera was flagged with AddCameraForConfigRestore and a
        /// saved entry matches. The controller then gets either a focal point or a focal length,
        /// depending on the config's mode.
        /// </summary>
        public bool TrySetCamera(CameraData p_cameraData)
        {
            //-- Save previous configuration
            m_configurationManager.SaveCurrentNavigationConfig();

            //-- 
            if (p_cameraData.ViewType == ViewType.DESKTOP)
            {
                //Set camera navigation config 

                // Apply default config on first use
                var navConfig = m_configurationManager.GetDefaultNavigationConfig(p_cameraData.Mode);

                // Apply config if requested
                if (m_configurationManager.DoesCameraNeedsReconfig(p_cameraData))
                {
                    // Built from the incoming camera, so TryGetCameraConfiguration matches it by
                    // role, view type and overlapping mode.
                    var cameraId = new Tuple<AppLogic.Scene.Cameras.Role, AppLogic.Scene.Cameras.Mode, AppLogic.Scene.Cameras.ViewType>(p_cameraData.Role, p_cameraData.Mode, p_cameraData.ViewType);
                    if (m_configurationManager.TryGetCameraConfiguration(cameraId, out var savedConfig))
                    {
                        navConfig = savedConfig;
                        Debug.Log("**-- Apply camera config(" + cameraId + ") config : " + navConfig);
                    }
                }
                m_configurationManager.SetCurrentCamera(p_cameraData);

                //Apply full config to camera
                if (navConfig.Mode == ConfigurationManager.NavigationSetMode.FOCAL_POINT)
                {
                    // Example: an EDITOR camera with no saved state gets FOCAL_POINT at the
                    // origin. A PLAY camera with no saved state takes the else branch with a focal
                    // length of 5.
                    m_navigationController.SetCamera(p_cameraData.Body.transform, navConfig.FocalPoint);
                }
                else
                {
                    m_navigationController.SetCamera(p_cameraData.Body.transform, navConfig.FocalLength);
                }

                return true;
            }
            return false;
        }

        public void Focus(Bounds p_bounds, float p_time = 0.1f)
        {
            m_navigationController.Focus(p_bounds, p_time);
        }

        /// <summary>
        /// GetSelectedTransform must be assigned before this runs. Its transforms are turned into
        /// bounds, which are focused over the default time of 0.1.
        /// </summary>
        public void FocusSelection()
        {
            var target = GetSelectionBounds();
            Focus(target);
        }

        public void EnableNavigationController()
        {
            EnableNavigationInputs();
            enabled = true;
        }

        public void DisableNavigationController()
        {
            DisableNavigationInputs();
            enabled = false;
        }

        /// <summary>
        /// When arrows are not in use, the Arrows action is disabled again after navigation is
        /// enabled. When they are in use, it is left as EnableNavigation set it.
        /// </summary>
        public void EnableNavigationInputs()
        {
            m_navigationController.EnableNavigation();

            if (!m_useArrows)
            {
                EnableArrowsInputs(m_useArrows);
            }
        }

        public void DisableNavigationInputs()
        {
            m_navigationController.DisableNavigation();
        }

        public void Goto(Vector3 p_position, bool p_keepFocus = false, float p_time = 0.1f, Action p_onCompleted = null)
        {
            m_navigationController.Goto(p_position, p_keepFocus, p_time, p_onCompleted);
        }

        public void SlerpGoto(Quaternion p_from, Quaternion p_to, float p_time = 0.1f, Action p_onCompleted = null)
        {
            m_navigationController.SlerpGoto(p_from, p_to, p_time, p_onCompleted);
        }

        private Bounds GetSelectionBounds()
        {
            return Interact.Immersion.DesktopNavigation.Focus.CalculateBounds(GetSelectedTransform());
        }

        private void OnApplicationSettingsChanged(ApplicationSettings p_settings)
        {
            NavigationSoftware nav = p_settings.Navigation;

            Interact.Immersion.DesktopNavigation.Navigation navigation = m_navigations[nav];
            m_navigationController.SetNavigation(navigation);
        }

        /// <summary>
        /// A null window counts like a scene window, so arrows are enabled; any non-scene window
        /// disables them.
        /// </summary>
        private void OnActiveWindowChanged(Battlehub.RTCommon.RuntimeWindow p_window)
        {
            if (p_window != null && p_window.WindowType != Battlehub.RTCommon.RuntimeWindowType.Scene)
            {
                m_useArrows = false;
            }
            else
            {
                m_useArrows = true;
            }
            EnableArrowsInputs(m_useArrows);
        }

        private void EnableArrowsInputs(bool p_value)
        {
            var inputAction = GetArrowInputAction();
            if (inputAction != null)
            {
                if (p_value)
                {
                    inputAction.Enable();
                }
                else
                {
                    inputAction.Disable();
                }
            }
        }

        /// <summary>
        /// Reaches the controller's non-public m_desktopNavigationControls field by reflection and
        /// reads its asset through dynamic. Returns null when the field is missing or the asset has
        /// no Arrows action, since FindAction is told not to throw. Callers then leave input
        /// untouched.
        /// </summary>
        private InputAction GetArrowInputAction()
        {
            var fieldInfo = m_navigationController.GetType().GetField("m_desktopNavigationControls",
                                                                      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                dynamic navControls = fieldInfo.GetValue(m_navigationController);
                var inputAction = ((InputActionAsset)navControls.asset).FindAction("Arrows", false);

                if (inputAction != null)
                {
                    return inputAction;
                }
            }
            return null;
        }
    }
}
