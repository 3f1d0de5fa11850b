/*
 * Keeps per-camera navigation state so that a desktop camera can get back the focal point or focal
 * distance it had when it was last used. Cameras are keyed by a (role, mode, view type) tuple.
 * Lookups treat mode as flags and accept any saved or listed key whose mode shares a flag with the
 * query. The shared navigation controller's target is read each time the current desktop camera is
 * saved, which SetCurrentCamera and TryGetCameraConfiguration trigger themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interact.Immersion.DesktopNavigation;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace XRTwin
{
    using CameraID = Tuple<AppLogic.Scene.Cameras.Role, AppLogic.Scene.Cameras.Mode, AppLogic.Scene.Cameras.ViewType>;
    public class ConfigurationManager
    {
        public enum NavigationSetMode
        {
            FOCAL_POINT,
            FOCAL_LENGTH
        };

        /// <summary>
        /// Both factories in this class fill only the field named by Mode and zero the other, so
        /// readers should branch on Mode.
        /// </summary>
        public struct NavigationConfig
        {
            public NavigationSetMode Mode;
            public Vector3 FocalPoint;
            public float FocalLength;

            public override string ToString()
            {
                return (string.Format(" {0} : Mode = {1} // FocalPoint = {2} // FocalLength = {3}",
                    GetType().Name, Mode, FocalPoint, FocalLength));
            }
        };

        /// <summary>
        /// Last saved navigation state per exact camera id; a save overwrites the entry, and only
        /// Reset removes entries.
        /// </summary>
        private Dictionary<CameraID, NavigationConfig> m_savedConfigs;
        /// <summary>
        /// Camera ids whose saved config should be restored when they are switched to;
        /// AddCameraForConfigRestore keeps exact duplicates out.
        /// </summary>
        private List<CameraID> m_camerasToReconfig;
        /// <summary>
        /// Replaced by a fresh CameraData when invalid data is given; it is saved only while valid
        /// and of DESKTOP view type.
        /// </summary>
        private AppLogic.Scene.Cameras.CameraData m_curentCameraData;
        private DesktopNavigationController m_navigationController;

        public ConfigurationManager(DesktopNavigationController p_navigationController)
        {
            m_curentCameraData = new AppLogic.Scene.Cameras.CameraData();
            m_savedConfigs = new Dictionary<CameraID, NavigationConfig>();
            m_camerasToReconfig = new List<CameraID>();

            m_navigationController = p_navigationController;
        }

        /// <summary>
        /// Forgets the current camera, all saved configs and all restore flags, so lookups return
        /// defaults until new state is saved.
        /// </summary>
        public void Reset()
        {
            m_curentCameraData = new AppLogic.Scene.Cameras.CameraData();
            m_savedConfigs.Clear();
            m_camerasToReconfig.Clear();
        }

        /// <summary>
        /// Stores the camera, then saves the controller's current target under its id; the save is
        /// skipped when the stored data is invalid or not a desktop view.
        /// </summary>
        public void SetCurrentCamera(AppLogic.Scene.Cameras.CameraData p_cameraData)
        {
            if (!p_cameraData.IsValid())
            {
                m_curentCameraData = new AppLogic.Scene.Cameras.CameraData();
            }
            else
            {
                m_curentCameraData = p_cameraData;
            }

            SaveCurrentNavigationConfig();
        }

        /// <summary>
        /// Role and view type must match exactly, and mode matches by flag overlap. A listed id
        /// with mode PLAY | EDITOR matches a camera in EDITOR because the AND is non-zero, but a
        /// listed PLAY id does not.
        /// </summary>
        public bool DoesCameraNeedsReconfig(AppLogic.Scene.Cameras.CameraData p_cameraData)
        {
            return m_camerasToReconfig.Any(
                x => x.Item1 == p_cameraData.Role && x.Item3 == p_cameraData.ViewType && (x.Item2 & p_cameraData.Mode) != 0);
        }

        /// <summary>
        /// The duplicate check uses exact tuple equality, so ids that differ only in mode flags are
        /// all kept, even though lookups would match them alike.
        /// </summary>
        public void AddCameraForConfigRestore(CameraID p_cameraId)
        {
            if (m_camerasToReconfig.Any((x) => x.Equals(p_cameraId))) return;
            m_camerasToReconfig.Add(p_cameraId);
        }

        /// <summary>
        /// Removes only the first exact match; an unknown id leaves the list unchanged and logs a
        /// warning.
        /// </summary>
        public void RemoveCameraForConfigRestore(CameraID p_cameraId)
        {
            var matchingIndex = m_camerasToReconfig.FindIndex(x => x.Equals(p_cameraId));
            if (matchingIndex >= 0)
            {
                m_camerasToReconfig.RemoveAt(matchingIndex);
            }
            else
            {
                Debug.LogWarning(GetType().Name + ": Camera id not found " + p_cameraId);
            }
        }

        public void SetCameraConfiguration(CameraID p_cameraId, NavigationConfig p_config)
        {
            m_savedConfigs[p_cameraId] = p_config;
        }

        public bool TryGetCameraConfiguration(CameraID p_cameraId, out NavigationConfig p_config)
        {
            // Save current camera config before retrieving config
            if (m_curentCameraData.IsValid() &&
                p_cameraId.Equals(new Tuple<AppLogic.Scene.Cameras.Role, AppLogic.Scene.Cameras.Mode, AppLogic.Scene.Cameras.ViewType>(
                    m_curentCameraData.Role, m_curentCameraData.Mode, m_curentCameraData.ViewType)))
                SaveCurrentNavigationConfig();

            // Search camera configuration
            try
            {
                // First throws when nothing matches, and the catch turns that into the default. If
                // several saved keys overlap the requested mode, the one the dictionary enumerates
                // first wins.
                var kv = m_savedConfigs.First(
                    x => x.Key.Item1 == p_cameraId.Item1 && x.Key.Item3 == p_cameraId.Item3 && (x.Key.Item2 & p_cameraId.Item2) != 0);
                p_config = kv.Value;
                return true;
            }
            catch (Exception)
            {
                // Unable to find config, set to default
                p_config = GetDefaultNavigationConfig(p_cameraId.Item2);
                // False tells the caller that p_config holds a default rather than saved state.
                return false;
            }
        }

        /// <summary>
        /// EDITOR and PLAY | EDITOR cameras start focused on the world origin, and PLAY cameras
        /// start with a focal distance of 5.
        /// </summary>
        public NavigationConfig GetDefaultNavigationConfig(AppLogic.Scene.Cameras.Mode p_cameraMode)
        {
            switch (p_cameraMode)
            {
                case AppLogic.Scene.Cameras.Mode.EDITOR:
                case AppLogic.Scene.Cameras.Mode.PLAY | AppLogic.Scene.Cameras.Mode.EDITOR:
                    return new NavigationConfig
                    {
                        Mode = NavigationSetMode.FOCAL_POINT,
                        FocalPoint = new Vector3(0, 0, 0),
                        FocalLength = 0
                    };
                case AppLogic.Scene.Cameras.Mode.PLAY:
                    return new NavigationConfig
                    {
                        Mode = NavigationSetMode.FOCAL_LENGTH,
                        FocalPoint = new Vector3(0, 0, 0),
                        FocalLength = 5
                    };
                default:
                    return new NavigationConfig
                    {
                        Mode = NavigationSetMode.FOCAL_POINT,
                        FocalPoint = new Vector3(0, 0, 0),
                        FocalLength = 0
                    };
            }

        }

        /// <summary>
        /// Reads the controller's live target, so it must run while the controller still drives the
        /// current camera.
        /// </summary>
        public void SaveCurrentNavigationConfig()
        {
            if (m_curentCameraData.IsValid() && m_curentCameraData.ViewType == AppLogic.Scene.Cameras.ViewType.DESKTOP)
            {
                var curCameraId = new Tuple<AppLogic.Scene.Cameras.Role, AppLogic.Scene.Cameras.Mode, AppLogic.Scene.Cameras.ViewType>(
                    m_curentCameraData.Role, m_curentCameraData.Mode, m_curentCameraData.ViewType);
                m_savedConfigs[curCameraId] = GetCurrentNavigationConfig();
            }
        }

        /// <summary>
        /// Uses the same mode mapping as GetDefaultNavigationConfig but fills the meaningful field
        /// from the controller's target: its position for editor modes, its distance for PLAY.
        /// </summary>
        private NavigationConfig GetCurrentNavigationConfig()
        {
            switch (m_curentCameraData.Mode)
            {
                case AppLogic.Scene.Cameras.Mode.EDITOR:
                case AppLogic.Scene.Cameras.Mode.PLAY | AppLogic.Scene.Cameras.Mode.EDITOR:
                    return new NavigationConfig
                    {
                        Mode = NavigationSetMode.FOCAL_POINT,
                        FocalPoint = m_navigationController.Target.Position,
                        FocalLength = 0
                    };
                case AppLogic.Scene.Cameras.Mode.PLAY:
                    return new NavigationConfig
                    {
                        Mode = NavigationSetMode.FOCAL_LENGTH,
                        FocalPoint = new Vector3(0, 0, 0),
                        FocalLength = m_navigationController.Target.Distance
                    };
                default:
                    return new NavigationConfig
                    {
                        Mode = NavigationSetMode.FOCAL_POINT,
                        FocalPoint = new Vector3(0, 0, 0),
                        FocalLength = 0
                    };
            }
        }
    }
}
