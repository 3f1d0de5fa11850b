/*
 * Creates and removes the desktop and VR viewer objects as the application enters and leaves its
 * simulation and reporting modes. Each viewer's camera is registered in the scene camera inventory
 * with a copy of the actor's editor navigation configuration. In simulation, only a desktop viewer
 * is created, and only when the current player's display device is VR. Reporting creates both a
 * desktop viewer and a VR viewer. The viewer fields set on mode entry are read again by
 * DestroyViewer on exit and by OnActivatedCameraChanged, which shows each viewer only while its
 * camera is among the activated cameras.
 */
using LS.XRSuite.DesignSystem;
using UnityEngine;
using XdeStudio;
using XRTwin.Settings;
using LS.XRSuite.DesignSystem.NavigationControler.Events;
using System.Collections.Generic;
using System.Linq;
using XRTwin.AppLogic.Scene.Cameras;
using Interact.Immersion;

namespace XRTwin.AppLogic.Users
{
    public class ViewerController : MonoBehaviour
    {
        /// <summary>
        /// Searched relative to the VR viewer root. When this path is not found,
        /// InstantiateVRViewer falls back to the first camera anywhere under the viewer.
        /// </summary>
        private const string CAMERA_PARENT_PATH = "Interaction/Head";

        [SerializeField]
        private XRApplication m_application;
        [SerializeField]
        private Transform m_parent;
        [SerializeField]
        private GameObject m_desktopViewerPrefab;
        [SerializeField]
        private GameObject m_vrViewerPrefab;
        [SerializeField]
        private SettingsController m_settingsController;

        /// <summary>
        /// Used as the desktop viewer spawn point when the actor's editor desktop camera is missing
        /// from the inventory.
        /// </summary>
        private readonly Vector3 m_defaultPosition = new Vector3(11f, 4f, -12f);

        /// <summary>
        /// These fields hold the current viewer instances and their cameras. The mode-entry
        /// handlers set them, and the exit handlers and the activation handler read them.
        /// </summary>
        private GameObject m_desktopViewer;
        private GameObject m_vrViewer;
        private Camera m_desktopViewerCamera;
        private Camera m_vrViewerCamera;


        /// <summary>
        /// The subscriptions are matched one for one by OnDisable, so a disabled component stops
        /// reacting to mode and camera changes.
        /// </summary>
        private void OnEnable()
        {
            //Enter and exit application mode events, to create or destroy the viewers
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered += OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited += OnSimulationExited;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered += OnReportingEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited += OnReportingExited;

            //Viewer display change depending on the current camera activated (VR, Desktop)
            m_application.SceneCameraManager.CameraSelector.ActivatedCameraChanged += OnActivatedCameraChanged;
        }

        private void OnDisable()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered -= OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited -= OnSimulationExited;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered -= OnReportingEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Exited -= OnReportingExited;

            m_application.SceneCameraManager.CameraSelector.ActivatedCameraChanged -= OnActivatedCameraChanged;
        }

        #region Mode events

        private void OnSimulationEntered()
        {
            //PlayerInfo rule for add a viewer for the desktop user
            if (m_application.DataModel.Managers.Players.CurrentPlayer.PlayerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.VR)
            {
                //Instantiate the desktop viewer gameobject
                Vector3 cameraPosition = GetSceneCameraPosition();
                // The out argument writes the camera straight into m_desktopViewerCamera, which
                // DestroyViewer and OnActivatedCameraChanged later rely on.
                m_desktopViewer = InstantiateDesktopViewer(cameraPosition, out m_desktopViewerCamera);

                //Add a camera data for the desktop viewer camera in the inventory
                AddCameraToInventory(ViewType.DESKTOP, m_desktopViewerCamera, m_desktopViewer);
            }
        }

        private void OnSimulationExited()
        {
            // When the player was not a VR user, no desktop viewer was created and DestroyViewer
            // returns at its null check.
            DestroyViewer(m_desktopViewer, m_desktopViewerCamera);
        }

        private void OnReportingEntered()
        {
            //Add a desktop viewer and a VR viewer to look at the scene
            Vector3 cameraPosition = GetSceneCameraPosition();
            m_desktopViewer = InstantiateDesktopViewer(cameraPosition, out m_desktopViewerCamera);

            // Unlike the desktop viewer, which starts at the actor camera's position, the VR
            // viewer is placed at the world origin.
            m_vrViewer = InstantiateVRViewer(Vector3.zero, out m_vrViewerCamera);

            AddCameraToInventory(ViewType.DESKTOP, m_desktopViewerCamera, m_desktopViewer);
            AddCameraToInventory(ViewType.VR, m_vrViewerCamera, m_vrViewer);
        }

        private void OnReportingExited()
        {
            DestroyViewer(m_desktopViewer, m_desktopViewerCamera);
            DestroyViewer(m_vrViewer, m_vrViewerCamera);
        }

        #endregion

        #region Instantiation and destruction

        private GameObject InstantiateDesktopViewer(Vector3 p_position, out Camera p_camera)
        {
            // The viewer is parented under m_parent with no rotation.
            GameObject viewer = Instantiate(m_desktopViewerPrefab, p_position, Quaternion.identity, m_parent);
            p_camera = viewer.GetComponentInChildren<Camera>(true);
            // Viewers start hidden and are shown only when OnActivatedCameraChanged finds their
            // camera in the activated set.
            viewer.SetActive(false);
            if (p_camera == null)
            {
                throw new System.NullReferenceException($"[{GetType().Name}] Instantiate Desktop viewer : No Camera component found on desktop viewer instance, check prefab.");
            }

            return viewer;
        }

        private GameObject InstantiateVRViewer(Vector3 p_position, out Camera p_camera)
        {
            GameObject viewer = Instantiate(m_vrViewerPrefab, p_position, Quaternion.identity, m_parent);

            // Transform.Find treats the slash-separated path as nested child names below the
            // viewer root.
            Transform headTransform = viewer.transform.Find(CAMERA_PARENT_PATH);
            if (headTransform != null)
            {
                p_camera = headTransform.gameObject.GetComponentInChildren<Camera>(true);
            }
            else
            {
                p_camera = viewer.GetComponentInChildren<Camera>(true);
            }

            // The settings proxy is optional. Without the includeInactive flag, only active
            // children are searched for it.
            InteractSettingsProxy interactSettings = viewer.GetComponentInChildren<InteractSettingsProxy>();

            // Check if we found it
            if(interactSettings)
            {
                interactSettings.Settings = m_settingsController.GetInteractSettings();
            }

            if (p_camera == null)
            {
                throw new System.NullReferenceException($"[{GetType().Name}] Instantiate VR viewer : No Camera component found on VR viewer instance, check prefab.");
            }

            return viewer;
        }

        private void AddCameraToInventory(ViewType p_type, Camera p_camera, GameObject p_body)
        {
            CameraData cameraData;
            // Any view type other than DESKTOP goes to the VR factory method.
            if (p_type == ViewType.DESKTOP)
            {
                cameraData = m_application.SceneCameraManager.CameraFactory.CreateViewerDesktop(p_body, p_camera);
            }
            else
            {
                cameraData = m_application.SceneCameraManager.CameraFactory.CreateViewerVR(p_body, p_camera);
            }           

            ConfigurationManager.NavigationConfig editorConfiguration;
            // The configuration stored for (ACTOR, EDITOR, DESKTOP) is copied onto the new
            // camera's own (Role, Mode, ViewType) key, so the viewer navigates like the actor's
            // editor camera.
            m_application.NavigationController.Configuration.TryGetCameraConfiguration(new System.Tuple<Role, Mode, ViewType>(Role.ACTOR, Mode.EDITOR, ViewType.DESKTOP), out editorConfiguration);
            var refTuple = new System.Tuple<Role, Mode, ViewType>(cameraData.Role, cameraData.Mode, cameraData.ViewType);
            // The new key is registered for configuration restore before its configuration is set.
            m_application.NavigationController.Configuration.AddCameraForConfigRestore(refTuple);
            m_application.NavigationController.Configuration.SetCameraConfiguration(refTuple, editorConfiguration);
            // The camera data is added to the inventory only after its navigation configuration is
            // in place.
            m_application.SceneCameraManager.CameraInventory.AddCameraData(cameraData);
        }

        private void DestroyViewer(GameObject p_viewer, Camera p_camera)
        {
            if (p_viewer == null)
            {
                return;
            }

            // The restore entry is removed under a fixed key that combines the EDITOR and PLAY
            // mode flags, whichever viewer is being destroyed.
            m_application.NavigationController.Configuration.RemoveCameraForConfigRestore(new System.Tuple<Role, Mode, ViewType>(Role.VIEWER, Mode.EDITOR | Mode.PLAY, ViewType.DESKTOP));
            // The inventory entry is removed by camera before the viewer object holding that
            // camera is destroyed.
            m_application.SceneCameraManager.CameraInventory.RemoveCameraData(p_camera);
            Destroy(p_viewer);
        }

        #endregion

        /// <summary>
        /// Get the actor camera position
        /// </summary>
        private Vector3 GetSceneCameraPosition()
        {
            // The viewer spawns where the actor's editor desktop camera currently is.
            var actorEditorNavCam = m_application.SceneCameraManager.CameraInventory.GetCamera(Role.ACTOR, Mode.EDITOR, ViewType.DESKTOP);
            if (actorEditorNavCam == null)
            {
                Debug.LogWarning($"ViewerController : Camera {Role.ACTOR} {Mode.EDITOR} {ViewType.DESKTOP} not found");
                return m_defaultPosition;
            }

            return actorEditorNavCam.transform.position;
        }

        /// <summary>
        /// Show each viewer only while its camera is among the activated cameras
        /// </summary>
        private void OnActivatedCameraChanged(IReadOnlyCollection<CameraData> p_cameraData)
        {
            // Security for Unity Editor reload 
            if(m_desktopViewer == null)
            {
                // Returning here also skips the VR part, so the VR viewer keeps its current active
                // state.
                Debug.LogWarning($"[{GetType().Name}] OnActivatedCameraChange : viewer desktop camera is null, doing nothing");
                return;
            }
            
            // Desktop viewer part
            m_desktopViewer.SetActive(p_cameraData.Any(p_value => p_value.Camera == m_desktopViewerCamera));

            // Same for VR viewer
            if(m_vrViewer == null)
            {
                // In simulation mode no VR viewer is created, so this branch is the normal exit
                // there.
                Debug.LogWarning($"[{GetType().Name}] OnActivatedCameraChange : viewer vr camera is null, doing nothing");
                return;
            }
            // VR viewer part
            m_vrViewer.SetActive(p_cameraData.Any(p_value => p_value.Camera == m_vrViewerCamera));
        }
    }
}
