/*
 * Turns pointer events into actions from CurrentInteractions, one action per event kind, and runs
 * raycasts for actions that ask for hits. Click and release are ignored while the navigation
 * controller is navigating, but drag and hover always run. Nothing happens until IsActivated is
 * set true, and the hit steps also need Camera to be set. CurrentInteractions must be assigned
 * before events arrive, because every handler reads from it.
 */
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using RalmeTor.Core;

namespace XRTwin
{
    public class CursorActionManager
    {
        private readonly RaycastController m_raycastController;
        private readonly RaycastConfigurator m_raycastConfigurator;
        private Camera m_camera;
        private bool m_isActivated;
        private MouseInteractions m_currentInteractions;
        private DesktopNavigation m_navigationController;

        public MouseInteractions CurrentInteractions
        {
            get { return m_currentInteractions; }
            set { m_currentInteractions = value; }
        }

        public bool IsActivated
        {
            set
            {
                if (value != m_isActivated)
                {
                    m_isActivated = value;
                }
            }
        }

        public Camera Camera
        {
            set
            {
                m_camera = value;
            }
        }

        public CursorActionManager(RaycastController p_raycastController, RaycastConfigurator p_raycastConfigurator, DesktopNavigation p_navigationController)
        {
            m_raycastController = p_raycastController;
            m_raycastConfigurator = p_raycastConfigurator;
            m_navigationController = p_navigationController;
        }

        public void OnPointerClick(PointerEventData p_eventData)
        {
            if (m_navigationController.IsNavigating)
                return;

            ExecuteInteraction(CurrentInteractions.Click);
        }

        public void OnPointerRelease(PointerEventData p_eventData)
        {
            if (m_navigationController.IsNavigating)
                return;

            ExecuteInteraction(CurrentInteractions.Release);
        }

        public void OnPointerDrag(PointerEventData p_eventData)
        {
            ExecuteInteraction(CurrentInteractions.Drag);
        }


        public void OnPointerHover(PointerEventData p_eventData)
        {
            ExecuteInteraction(CurrentInteractions.Hover);
        }

        /// <summary>
        /// Runs OnAction first, then the closest-hit step, then the all-hits step, with each step
        /// gated by the action. Rays start at the camera and pass through Input.mousePosition
        /// rather than the event's position.
        /// </summary>
        private void ExecuteInteraction(InteractionAction p_interactionAction)
        {
            if (!m_isActivated)
                return;

            RaycastConfigurator l_raycastConfigurator = m_raycastConfigurator;

            if (p_interactionAction.CanDoAnyAction())
            {
                p_interactionAction.OnAction();

                if (p_interactionAction.CanDoActionOnClosestHit() && m_camera != null)
                {             
                    // The point-cloud engine is switched on or off per action from RaycastOptions,
                    // and the Unity engine gets the action's layer mask. The all-hits raycast
                    // below configures nothing itself, so it uses whatever this block or an
                    // earlier call left.
                    if (p_interactionAction.RaycastOptions.DetectPcl)
                        l_raycastConfigurator.EnableEngine(RaycastConfigurator.RaycasterType.OCTOPCL_RAYCASTER);
                    else
                        l_raycastConfigurator.DisableEngine(RaycastConfigurator.RaycasterType.OCTOPCL_RAYCASTER);
                    

                    l_raycastConfigurator.SetUnityRaycastEngine(p_interactionAction.RaycastOptions.LayerMask);

                    Ray l_ray = m_camera.ScreenPointToRay(Input.mousePosition);

                    // The return value of Raycast is ignored, so OnActionOnClosestHit receives
                    // l_hit whether or not anything was hit.
                    m_raycastController.Raycast(l_ray, out UniversalRaycastHit l_hit);

                    p_interactionAction.OnActionOnClosestHit(l_hit);
                }

                if (p_interactionAction.CanDoActionOnAllHits() && m_camera != null)
                {
                    Ray l_ray = m_camera.ScreenPointToRay(Input.mousePosition);

                    UniversalRaycastHit[] l_hits = m_raycastController.RaycastAll(l_ray);

                    p_interactionAction.OnActionOnAllHits(l_hits);
                }
            }

            // Turns the point-cloud engine off again after any action that asked for it, so it
            // stays enabled only within this call.
            if (p_interactionAction.RaycastOptions.DetectPcl)
                l_raycastConfigurator.DisableEngine(RaycastConfigurator.RaycasterType.OCTOPCL_RAYCASTER);
        }
    }
}
