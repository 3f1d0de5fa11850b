/*
 * Turns XR rendering and the VR input action assets on or off as the set of active scene cameras
 * changes. OnActiveCameraChanged filters the cameras down to those with a VR view type and
 * compares that with m_isVRActive, so EnableVR and DisableVR only run when the state actually
 * flips. EnableVR starts the XR loader and its subsystems, then enables the menu, player and
 * navigation inputs. DisableVR reverses those steps. Init must be called first to supply the UI
 * input module.
 */
using LS.XRSuite.DesignSystem;
using LS.XRSuite.DesignSystem.NavigationControler.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.XR.Management;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin.AppLogic.Scene
{
    [System.Serializable]
    public class VRController
    {
        [SerializeField]
        private UnityEngine.InputSystem.InputActionAsset m_menuInputs;
        [SerializeField]
        private UnityEngine.InputSystem.InputActionAsset m_navigationVR;
        [SerializeField]
        private UnityEngine.InputSystem.InputActionAsset m_playerInputs;

        /// <summary>
        /// Stored by Init and read only by SetXRTrackingOrigin.
        /// </summary>
        private InputSystemUIInputModule m_inputModule;
        /// <summary>
        /// Guards the enable and disable paths so repeated camera notifications with an unchanged
        /// VR presence do not restart or stop XR subsystems again.
        /// </summary>
        private bool m_isVRActive;

        #region Camera events

        /// <summary>
        /// Enable or not the XR display depending on the active cameras
        /// </summary>
        public void OnActiveCameraChanged(IReadOnlyList<CameraData> p_cameraData)
        {
            // Only the view type is checked. If the list holds one DESKTOP camera and one VR
            // camera, VRCameras gets a count of 1 and the VR branch is taken.
            List<CameraData> VRCameras = p_cameraData.Where(p_camera => p_camera.ViewType == ViewType.VR).ToList();
            if (VRCameras != null && VRCameras.Count > 0)
            {
                // VR is already running, so a further VR camera change needs no XR restart.
                if (m_isVRActive)
                {
                    return;
                }

                EnableVR(VRCameras[0]);
            }
            else
            {
                // No VR camera is active and XR is already off, so there is nothing to stop.
                if (!m_isVRActive)
                {
                    return;
                }

                DisableVR();
            }
        }

        #endregion

        public void Init(InputSystemUIInputModule p_inputModule)
        {
            m_inputModule = p_inputModule;
        }

        private void EnableVR(CameraData p_cameraData)
        {
            // Initialization is skipped when a loader is already running, which also leaves the
            // inputs and the flag as they were.
            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                XRGeneralSettings.Instance.Manager.InitializeLoaderSync();
                XRGeneralSettings.Instance.Manager.StartSubsystems();

                // InitializeLoaderSync leaves activeLoader null if no loader could start, so the
                // display subsystem is queried only after a successful start.
                if (XRGeneralSettings.Instance.Manager.activeLoader != null)
                {
                    UnityEngine.XR.XRDisplaySubsystem display = XRGeneralSettings.Instance.Manager.activeLoader.GetLoadedSubsystem<UnityEngine.XR.XRDisplaySubsystem>();
                    display.SetPreferredMirrorBlitMode(UnityEngine.XR.XRMirrorViewBlitMode.SideBySide);
                }

                // Only the "Menu" map of the menu asset is toggled, while the player and
                // navigation assets are enabled in full.
                m_menuInputs.FindActionMap("Menu").Enable();
                m_playerInputs.Enable();
                m_navigationVR.Enable();
                m_isVRActive = true;
            }
        }

        private void DisableVR()
        {
            // Shutdown runs only while a loader is active, in the reverse order of EnableVR: stop
            // the subsystems first, then deinitialize the loader.
            if (XRGeneralSettings.Instance.Manager.activeLoader != null)
            {
                XRGeneralSettings.Instance.Manager.StopSubsystems();
                XRGeneralSettings.Instance.Manager.DeinitializeLoader();

                m_menuInputs.FindActionMap("Menu").Disable();
                m_playerInputs.Disable();
                m_navigationVR.Disable();
                m_isVRActive = false;
            }
        }

        private void SetXRTrackingOrigin(Transform p_transform)
        {
            m_inputModule.xrTrackingOrigin = p_transform;
        }
    }

}
