/*
 * Links the application's state changes to camera selection. Each state entry builds new selector
 * parameters from a mode, a requested view and the current inventory, and assigns them, which lets
 * the selector rerun its rules. Additions to and removals from the inventory feed the same setter.
 * The selector in turn calls ActivateCameras, which switches camera GameObjects on or off.
 * OnStateExit blocks the selector until an entry with a different mode arrives.
 */
using UnityEngine;

namespace XRTwin.AppLogic.Scene.Cameras
{
    public class SceneCameraManager
    {
        private readonly CameraInventory m_cameraInventory;
        private readonly CameraSelector m_cameraSelector;
        private readonly CameraRenderSettings m_cameraRenderSettings;
        private readonly CameraDataFactory m_cameraDataFactory;
        private readonly System.Func<Data.PlayerEntity> m_getPlayerEntity;

        public CameraInventory CameraInventory => m_cameraInventory;
        public CameraSelector CameraSelector => m_cameraSelector;
        public CameraRenderSettings CameraRenderSettings => m_cameraRenderSettings;
        public CameraDataFactory CameraFactory => m_cameraDataFactory;

        public SceneCameraManager(System.Func<Data.PlayerEntity> p_getPlayerEntity)
        {
            m_getPlayerEntity = p_getPlayerEntity;
            m_cameraInventory = new CameraInventory();
            // The selector gets ActivateCameras as its activation delegate, so selection results
            // come back here.
            m_cameraSelector = new CameraSelector(ActivateCameras);
            m_cameraRenderSettings = new CameraRenderSettings(m_cameraInventory);
            m_cameraDataFactory = new CameraDataFactory();
            // Both additions and removals reassign the whole inventory, which reruns the selection
            // when the list differs.
            m_cameraInventory.CameraDataAdded += OnCameraDataChange;
            m_cameraInventory.CameraDataRemoved += OnCameraDataChange;
        }

        public void OnRequestedViewTypeChange(ViewType p_requestedViewType)
        {
            // Parameters returns a copy of the struct; the field is changed on that copy and
            // assigned back so the setter can compare and rerun.
            CameraSelector.CameraSelectorParameters selectorParameters = m_cameraSelector.Parameters;
            selectorParameters.RequestedViewType = p_requestedViewType;
            m_cameraSelector.Parameters = selectorParameters;
        }

        public void OnLauncherEnter()
        {
            var cameraSelectorParameters = new CameraSelector.CameraSelectorParameters(
                XRApplicationMode.LAUNCHER,
                ViewType.DESKTOP,
                m_cameraInventory.Inventory);
            // The mode is set to LAUNCHER before clearing, so the selector has already reset, and
            // any later inventory change that reaches the setter in LAUNCHER is stored without
            // running rules.
            m_cameraSelector.Parameters = cameraSelectorParameters;


            CameraInventory.Clear();
            CameraRenderSettings.Reset();
        }

        public void OnDesignEnter()
        {
            var cameraSelectorParameters = new CameraSelector.CameraSelectorParameters(
                XRApplicationMode.DESIGN,
                ViewType.DESKTOP,
                m_cameraInventory.Inventory);
            m_cameraSelector.Parameters = cameraSelectorParameters;
        }

        public void OnSimulationEnter()
        {
            ViewType currentViewType = ViewType.DESKTOP;
            Data.PlayerEntity player = m_getPlayerEntity();
            if (player != null)
            {
                // The requested view follows the player's display device: DESKTOP stays DESKTOP
                // and any other device means VR; with no player it defaults to DESKTOP.
                currentViewType = player.PlayerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP
                    ? ViewType.DESKTOP
                    : ViewType.VR;
            }

            var cameraSelectorParameters = new CameraSelector.CameraSelectorParameters(
                XRApplicationMode.SIMULATION,
                currentViewType,
                m_cameraInventory.Inventory);
            m_cameraSelector.Parameters = cameraSelectorParameters;
        }

        public void OnReportingEnter()
        {
            var cameraSelectorParameters = new CameraSelector.CameraSelectorParameters(
                XRApplicationMode.REPORTING,
                ViewType.DESKTOP,
                m_cameraInventory.Inventory);
            m_cameraSelector.Parameters = cameraSelectorParameters;
        }

        public void OnStateExit()
        {
            m_cameraSelector.OnStateExit();
        }

        private void OnCameraDataChange(System.Collections.Generic.IReadOnlyList<CameraData> p_cameraDatas)
        {
            CameraSelector.CameraSelectorParameters selectorParameters = m_cameraSelector.Parameters;
            selectorParameters.CameraDatas = CameraInventory.Inventory;
            m_cameraSelector.Parameters = selectorParameters;
        }

        private void ActivateCameras(System.Collections.Generic.IReadOnlyList<CameraData> p_activatedCameras)
        {
            foreach (CameraData cameraData in m_cameraInventory.Inventory)
            {
                // SYSTEM cameras are never switched; every other inventory camera is active
                // exactly when it appears in the list from the selector.
                if (cameraData.Role != Role.SYSTEM)
                {
                    var isActivated = System.Linq.Enumerable.Contains(p_activatedCameras, cameraData);
                    cameraData.Camera.gameObject.SetActive(isActivated);
                }
            }
        }
    }
}
