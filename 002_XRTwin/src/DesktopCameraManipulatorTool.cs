/*
 * Creates a desktop camera manipulator as a child of this object in Awake and keeps it enabled
 * only while the manipulation tool is current, with the UI toggle kept in step. OnEnable
 * subscribes to tool changes, orbit and pan navigation and rigidbody drag events, and reapplies
 * the current tool; OnDisable removes those subscriptions, switches the manipulator off and clears
 * its camera. Orbit or pan navigation pauses the manipulator until it ends.
 */
using Interact.Immersion.Interaction;
using LS.XRSuite.UI;
using UnityEngine;
using RalmeTor.Core;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{
    public class DesktopCameraManipulatorTool : MonoBehaviour, IInteractiveTool
    {
        [SerializeField] private XRToggle m_toggle;
        [SerializeField] private XRApplication m_application;
        [SerializeField] private ToolsController m_toolsController;
        [SerializeField] private XdeScene m_xdeScene;
        [SerializeField] private GameObject m_cameraManipulatorPrefab;

        private DesktopCameraManipulator m_manipulator;
        /// <summary>
        /// Assigning a manipulator reapplies the current tool's state to it and, if it is not null,
        /// hooks its drag event to the cursor skin.
        /// </summary>
        public DesktopCameraManipulator Manipulator 
        {
            set
            {
                m_manipulator = value;
                UpdateManipulatorTool(m_toolsController.CurrentTool);

                if (m_manipulator)
                    m_manipulator.OnDragRigidbody += m_application.CursorSkinController.OnGrabRigidBodyChange;
            }
        }

        public InteractiveTool Tool => InteractiveTool.MANIPULATION;

        private void Awake()
        {
            // Awake runs before OnEnable, so the manipulator exists when OnEnable subscribes to
            // it.
            m_manipulator = InstantiateDesktopManipulator();
        }

        public void OnEnable()
        {
            m_manipulator.OnDragRigidbody += m_application.CursorSkinController.OnGrabRigidBodyChange;
            m_toolsController.ToolChanged += UpdateManipulatorTool;

            m_application.NavigationController.OnOrbitalChanged += OnNavigate;
            m_application.NavigationController.OnPanChanged += OnNavigate;

            UpdateManipulatorTool(m_toolsController.CurrentTool);
        }

        public void OnDisable()
        {
            SetManipulatorState(false);
            m_toolsController.ToolChanged -= UpdateManipulatorTool;

            m_application.NavigationController.OnOrbitalChanged -= OnNavigate;
            m_application.NavigationController.OnPanChanged -= OnNavigate;

            m_manipulator.OnDragRigidbody -= m_application.CursorSkinController.OnGrabRigidBodyChange;
            m_manipulator.Camera = null;
        }
        
        private void OnNavigate(bool p_isNavigating)
        {
            // Acts only when the enabled flag disagrees with the desired state, e.g. navigating =
            // true and enabled = true sets enabled to false.
            if (m_toolsController.CurrentTool == InteractiveTool.MANIPULATION && m_manipulator != null && m_manipulator.enabled == p_isNavigating)
                m_manipulator.enabled = !p_isNavigating; 
        }

        private DesktopCameraManipulator InstantiateDesktopManipulator()
        {
            var cameraManipulatorInstance = Instantiate(m_cameraManipulatorPrefab, Vector3.zero
                , Quaternion.identity, transform);

            m_xdeScene.ActivateGameObject(cameraManipulatorInstance);

            // GetComponent yields null if the prefab has no DesktopCameraManipulator.
            return cameraManipulatorInstance.GetComponent<DesktopCameraManipulator>();
        }

        private void UpdateManipulatorTool(InteractiveTool p_interactiveTool)
        {
            var isManipulationTool = p_interactiveTool == InteractiveTool.MANIPULATION;

            if (m_manipulator != null) 
                SetManipulatorState(isManipulationTool);

            // Updates the toggle's state without firing its change callback.
            m_toggle.SetOnWithoutNotify(isManipulationTool);
        }
        
        public void OnViewportSpawned(IViewport p_viewport) {}
        public void OnViewportDestroyed() {}
        public void OnDesignEntered() {}
        public void OnDesignExited() {}
        public void OnSimulationEntered() {}
        public void OnSimulationExited() {}

        private void SetManipulatorState(bool p_value)
        {
            m_manipulator.enabled = p_value;
            // Only a DESKTOP view lends its camera; any other view type leaves the manipulator
            // with no camera.
            m_manipulator.Camera = m_application.SceneCameraManager.CameraSelector.DisplayedCamera.ViewType == ViewType.DESKTOP ? m_application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera : null;
        }
    }
}
