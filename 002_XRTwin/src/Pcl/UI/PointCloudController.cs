/*
 * Keeps a shared point-cloud raycast scene and each cloud's view camera in step with the
 * point-cloud entity manager. OnEnable subscribes to manager events, camera-priority changes and
 * entry into the launcher mode. Created or newly visible clouds get their tree collider added to
 * the raycast scene, removed or hidden ones have it taken out, and entering the launcher clears
 * every collider. Imports come through OnPointcloudLoaded, which raises a flag during creation so
 * that a cloud far from the origin triggers a recenter prompt.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;

namespace XRTwin.Pcl.UI
{
    public class PointCloudController : MonoBehaviour
    {
        /// <summary>
        /// Taken from the application data model in OnEnable, before any event is subscribed, so
        /// every handler below can rely on it being set.
        /// </summary>
        private PointCloudEntityManager m_manager;

        [Header("XR Twin settings")]
        [SerializeField] private XRApplication m_application;
        [SerializeField] private cysario.unity.OctopclRaycastScene m_pclRaycastScene;

        /// <summary>
        /// Stays null until the first PriorityCameraChanged event, so clouds created before then
        /// are given a null view camera.
        /// </summary>
        private Camera m_camera;
        /// <summary>
        /// Stops a second OnEnable from subscribing the same handlers twice, and lets
        /// UnregisterEvents do nothing when nothing was subscribed.
        /// </summary>
        private bool m_isRegistered;
        /// <summary>
        /// Distance from the origin to a new cloud's bounds centre above which the recenter dialog
        /// is offered.
        /// </summary>
        private static float CENTER_ON_IMPORT_THRESHOLD = 100.0f;

        /// <summary>
        /// True only while OnPointcloudLoaded is inside CreateEntityFromPath, so the recenter check
        /// applies only to creation events raised during that call.
        /// </summary>
        private bool m_isImported;

        void OnEnable()
        {
            m_manager = m_application.DataModel.Managers.PointClouds;
            RegisterEvents();

            m_isImported = false;
        }

        private void OnDestroy()
        {
            UnregisterEvents();
        }

        /// <summary>
        /// Loaders of any other type are ignored. The entity name is the source file name without
        /// its extension, so "site/scan.e57" gives "scan", and the imported path is passed
        /// alongside it. The loader is cleaned up once creation returns.
        /// </summary>
        public void OnPointcloudLoaded(IResourceLoader p_loader)
        {
            if (p_loader is PointCloudLoader loader)
            {
                m_isImported = true;
                m_manager.CreateEntityFromPath(Path.GetFileNameWithoutExtension(loader.SourceFilePath), loader.ImportedFilePath);
                loader.CleanUp();
                m_isImported = false;
            }
        }

        private void RegisterEvents()
        {
            if (!m_isRegistered)
            {
                m_manager.EntitiesCreated += OnPointCloudCreated;
                m_manager.EntitiesRemoved += OnPointCloudRemoved;
                m_manager.EntitiesCleaned += OnEntitiesCleaned;
                m_manager.EntitiesVisibilityChanged += OnVisibilityChanged;
                m_application.SceneCameraManager.CameraSelector.PriorityCameraChanged += OnPriorityCameraChanged;
                m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += OnLauncherEntered;

                m_isRegistered = true;
            }
        }

        private void UnregisterEvents()
        {
            if (m_isRegistered)
            {
                m_manager.EntitiesCreated -= OnPointCloudCreated;
                m_manager.EntitiesRemoved -= OnPointCloudRemoved;
                m_manager.EntitiesCleaned -= OnEntitiesCleaned;
                m_manager.EntitiesVisibilityChanged -= OnVisibilityChanged;
                m_application.SceneCameraManager.CameraSelector.PriorityCameraChanged -= OnPriorityCameraChanged;
                m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= OnLauncherEntered;

                m_isRegistered = false;
            }
        }

        private void OnPointCloudCreated(EntityCreationEvent p_event)
        {
            foreach (var l_pointcloud in p_event.Entities.OfType<PointCloudEntity>())
            {
                if (l_pointcloud.IsVisible)
                {
                    // Hidden clouds get no collider here; OnVisibilityChanged adds it when they
                    // become visible.
                    m_pclRaycastScene.addCollider(l_pointcloud.PointCloudHandler.OctopclTreeCollider);
                }

                l_pointcloud.PointCloudHandler.OctopclTreeServer.viewCamera = m_camera;

                if (m_isImported)
                {
                    // The distance is the length of the bounds centre vector. A centre at (80, 0,
                    // 70) gives about 106.3, which exceeds 100, so the prompt shows "106m".
                    float l_distance = l_pointcloud.TransformHandler.GetBounds(l_pointcloud).center.magnitude;
                    if (l_distance > CENTER_ON_IMPORT_THRESHOLD)
                    {
                        WarningManager.CreateWarningDialog(
                            m_application,
                            m_application.IconLibrary.FetchDialog("warning").icon,
                            "Recenter Pointcloud?",
                            string.Format(
                                "The imported pointcloud is located far from the scene center ({0:F0}m from origin).\n \n",
                                l_distance
                            ) +
                            "Would you like to recenter the model to the scene origin ? ",
                            string.Empty, "Yes",
                            "No")
                        .Accepted += (_) =>
                    {
                        // Runs only when the user accepts: the cloud is moved to the origin and
                        // its floor is aligned, then the transform handler is refreshed.
                        l_pointcloud.PointCloudHandler.OctopclTreeServer.CenterOrigin();
                        l_pointcloud.PointCloudHandler.OctopclTreeServer.AlignFloor();
                        l_pointcloud.TransformHandler.Refresh();
                    };
                }
            }
            }

            // Re-estimated after every creation batch. A non-positive estimate, such as 0, falls
            // back to 0.1.
            float l_resolution = m_pclRaycastScene.estimateResolution();
            m_pclRaycastScene.resolution = (l_resolution > 0f) ? l_resolution : 0.1f;
        }

    private void OnPointCloudRemoved(System.Collections.Generic.IEnumerable<Entity> p_entities)
    {
        foreach (var entity in p_entities)
        {
            var l_pointCloud = entity as PointCloudEntity;
            // An entity that is not a point cloud yields a null collider through the
            // null-conditional access.
            m_pclRaycastScene.removeCollider(l_pointCloud?.PointCloudHandler.OctopclTreeCollider);
        }
    }

    private void OnEntitiesCleaned(System.Collections.Generic.IEnumerable<Entity> p_entities)
    {
    }


    private void OnPriorityCameraChanged(CameraData p_data)
    {
        m_camera = p_data.Camera;
        // The exact type comparison means types derived from PointCloudEntity are not updated
        // here.
        var count = m_application.DataModel.SceneParts.Values.Where(p_ => p_.GetType() == typeof(PointCloudEntity)).Cast<PointCloudEntity>().ToList();

        if (count.Count > 0)
        {
            foreach (var pcl in count)
            {
                pcl.PointCloudHandler.OctopclTreeServer.viewCamera = m_camera;
            }
        }
    }

    private void OnVisibilityChanged(System.Collections.Generic.IEnumerable<Entity> p_entities)
    {
        foreach (var entity in p_entities)
        {
            var l_PointCloud = entity as PointCloudEntity;

            if (entity.IsVisible)
            {
                m_pclRaycastScene.addCollider(l_PointCloud.PointCloudHandler.OctopclTreeCollider);
            }
            else
            {
                m_pclRaycastScene.removeCollider(l_PointCloud?.PointCloudHandler.OctopclTreeCollider);
            }
        }
    }

    private void OnLauncherEntered()
    {
        // Clears every collider in the raycast scene, whether or not its cloud still exists.
        m_pclRaycastScene.cleanColliders();
    }
}
}
