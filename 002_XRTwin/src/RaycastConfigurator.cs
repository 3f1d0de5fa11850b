/*
 * Builds the raycast engines, registers them with a shared RaycastController, then switches them
 * on or off by type. The Unity engine exists from construction. The Octopcl engine exists only
 * after CreateOctopclEngine, so enabling or disabling OCTOPCL_RAYCASTER before that call
 * dereferences a null field.
 */
using GARTATRO.RuntimeEditor;
using cysario.unity;

namespace XRTwin
{
    public class RaycastConfigurator
    {
        public enum RaycasterType
        {
            NONE,
            UNITY_RAYCASTER,
            OCTOPCL_RAYCASTER,
            ALL
        }

        private RaycastController m_raycastController = null;

        private UnityRaycastEngine m_unityRaycastEngine = null;
        private OctopclRaycastEngine m_octopclRaycastEngine = null;

        public RaycastConfigurator(RaycastController p_raycastController)
        {
            m_raycastController = p_raycastController;

            m_unityRaycastEngine = new UnityRaycastEngine();
            m_raycastController.AddEngine(m_unityRaycastEngine);
        }

        /// <summary>
        /// Calling this again registers another engine with the controller, while the field keeps
        /// only the newest one.
        /// </summary>
        public void CreateOctopclEngine(OctopclRaycastScene p_octopclRaycastScene)
        {
            m_octopclRaycastEngine = new OctopclRaycastEngine(p_octopclRaycastScene);
            m_raycastController.AddEngine(m_octopclRaycastEngine);
        }

        public void EnableEngine(RaycasterType p_raycasterType)
        {
            this.SetEngine(p_raycasterType, true);
        }

        public void DisableEngine(RaycasterType p_raycasterType)
        {
            this.SetEngine(p_raycasterType, false);
        }

        /// <summary>
        /// NONE matches no case and changes nothing. ALL walks the controller's Engines list, so it
        /// reaches every engine registered there, not only the two held in these fields.
        /// </summary>
        private void SetEngine(RaycasterType p_raycasterType, bool p_isActive)
        {
            switch (p_raycasterType)
            {
                case RaycasterType.UNITY_RAYCASTER:
                    m_unityRaycastEngine.SetActive(p_isActive);
                    break;

                case RaycasterType.OCTOPCL_RAYCASTER:
                    m_octopclRaycastEngine.SetActive(p_isActive);
                    break;

                case RaycasterType.ALL:
                    foreach (var raycastEngine in m_raycastController.Engines)
                    {
                        raycastEngine.SetActive(p_isActive);
                    }
                    break;
            }
        }

        /// <summary>
        /// The defaults query every default raycast layer and leave trigger handling to the global
        /// physics setting.
        /// </summary>
        public void SetUnityRaycastEngine(int p_layerMask = UnityEngine.Physics.DefaultRaycastLayers, UnityEngine.QueryTriggerInteraction p_queryTriggerInteraction = UnityEngine.QueryTriggerInteraction.UseGlobal)
        {
            m_unityRaycastEngine.SetRaycastEngine(p_layerMask, p_queryTriggerInteraction);
        }
    }
}
