/*
 * Links the editor's scene window to the camera system. After each main-window layout it looks for
 * an XRSceneView in the scene window. A newly found one gets navigation enabled, registers its
 * camera in the inventory as the desktop actor editor camera, and gets hover and activation
 * handlers. When the selector changes the displayed camera, the viewport switches to that camera.
 * Desktop interaction is then turned on or off; it needs the pointer over the viewport, a camera
 * and a DESKTOP view.
 */
using System;
using Battlehub.RTCommon;
using Interact.Immersion;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using XRTwin.UI.Scene;

namespace XRTwin.AppLogic.Scene.Cameras
{
    public class ViewportController : MonoBehaviour
    {
        [SerializeField] private XRApplication m_application;
        [SerializeField] private MainWindow m_mainWindow;
        [SerializeField] private DesktopNavigation m_desktopNavigation;

        private bool m_hasViewport;
        private IViewport m_viewport;

        public event Action<IViewport> ViewportSpawned;
        public event Action ViewportDestroyed;

        private void Awake()
        {
            m_hasViewport = false;
        }

        private void OnEnable()
        {
            m_application.SceneCameraManager.CameraSelector.DisplayedCameraChanged += OnDisplayedCameraChanged;
            m_mainWindow.AfterLayout += OnAfterLayout;
        }

        private void OnDisable()
        {
            m_application.SceneCameraManager.CameraSelector.DisplayedCameraChanged -= OnDisplayedCameraChanged;
            m_mainWindow.AfterLayout -= OnAfterLayout;
            if (m_viewport != null)
            {
                CleanViewport(m_viewport);
            }
        }

        private void OnAfterLayout(IWindowManager p_wm)
        {
            // Runs after every layout, so the viewport is looked up again each time the windows
            // are rearranged.
            var viewportWindow = IOC.Resolve<IRTE>().GetWindow(RuntimeWindowType.Scene);

            if (viewportWindow != null &&
                viewportWindow.TryGetComponent(out XRSceneView viewport))
                SetViewport(viewport);
            else
            {
                SetViewport(null);
                Debug.LogWarning($"<color=ff0000ff>[{GetType().Name}] OnAfterLayout : IViewport component not found</color>");
            }
        }

        /// <summary>
        /// A different non-null viewport is adopted. Null after a viewport existed counts as its
        /// loss. The same viewport again changes nothing, and null with no earlier viewport only
        /// stores null.
        /// </summary>
        private void SetViewport(IViewport p_viewport)
        {
            if (p_viewport != null && m_viewport != p_viewport)
            {
                // Stored before the camera is added to the inventory, so a displayed-camera change
                // that follows finds a viewport instead of logging a warning.
                m_viewport = p_viewport;
                m_hasViewport = true;

                FireViewportSpawned(m_viewport);

                CameraData mainCamera = m_application.SceneCameraManager.CameraFactory.CreateActorDesktopEditor(m_viewport.Camera);
                // Registered with the same role, mode and view triple that the removal branch
                // below uses.
                m_application.NavigationController.Configuration.AddCameraForConfigRestore(new Tuple<Role,Mode,ViewType>(mainCamera.Role, mainCamera.Mode, mainCamera.ViewType));
                m_application.SceneCameraManager.CameraInventory.AddCameraData(mainCamera);
                ConfigureViewport(p_viewport);
            }
            else if (p_viewport == null && m_hasViewport)
            {
                m_application.NavigationController.Configuration.RemoveCameraForConfigRestore(new Tuple<Role,Mode,ViewType>(Role.ACTOR, Mode.EDITOR, ViewType.DESKTOP));
                m_hasViewport = false;
                FireViewportDestroyed();
            }

            // Runs in every case, so the null branch also clears the reference.
            m_viewport = p_viewport;
        }

        private void ConfigureViewport(IViewport p_viewport)
        {
            p_viewport.PointerInView += OnHoverViewportChange;
            p_viewport.ActiveStateChanged += OnViewportActivate;
        }

        private void CleanViewport(IViewport p_viewport)
        {
            m_viewport.PointerInView -= OnHoverViewportChange;
            m_viewport.ActiveStateChanged -= OnViewportActivate;
        }

        private void OnDoubleClick(PointerEventData p_eventData)
        {
            // Casts from the mouse position through a Camera found on the viewport camera's object
            // or its children.
            var ray = m_viewport.Camera.GetComponentInChildren<Camera>()
                .ScreenPointToRay(UnityEngine.Input.mousePosition);

            m_application.RaycastConfigurator.SetUnityRaycastEngine();

            if (m_application.RaycastController.Raycast(ray, out UniversalRaycastHit hit))
            {
                Bounds focusTarget = Interact.Immersion.DesktopNavigation.Focus.CalculateBounds(new[] { hit.transform });
                m_application.NavigationController.Focus(focusTarget, 0.1f);
                // The pointer event is marked used only when something was hit and focused.
                p_eventData.Use();
            }
        }

        private void OnDisplayedCameraChanged(CameraData p_cameraData)
        {
            if (m_viewport == null)
            {
                Debug.LogWarning($"<color=ff0000ff>[{GetType().Name}] OnDisplayedCameraChanged : IViewport component is null</color>");
                return;
            }

            // An invalid value arrives when no displayed rule matched and the selector stored the
            // default.
            if (!p_cameraData.IsValid())
            {
                Debug.LogWarning($"<color=ff0000ff>[{GetType().Name}] OnDisplayedCameraChanged : CameraData is null</color>");
                return;
            }

            // The camera is set before interaction is reevaluated, since AllowDesktopInteractivity
            // reads the viewport's CurrentViewType.
            m_viewport.SetCamera(p_cameraData.Camera, p_cameraData.ViewType);
            EnableDesktopInteraction(AllowDesktopInteractivity());
            m_application.NavigationController.TrySetCamera(p_cameraData);
        }

        private void FireViewportSpawned(IViewport p_viewport)
        {
            m_desktopNavigation.EnableNavigationController();
            ViewportSpawned?.Invoke(m_viewport);
        }

        private void FireViewportDestroyed()
        {
            m_application.NavigationController.DisableNavigationController();
            ViewportDestroyed?.Invoke();
        }

        private void OnHoverViewportChange(PointerEventData p_eventData, bool p_isHover)
        {
            EnableDesktopInteraction(AllowDesktopInteractivity());
        }

        private void OnViewportActivate(bool p_isActive)
        {
            // Deactivation turns interaction off even when hover and view would allow it.
            EnableDesktopInteraction(AllowDesktopInteractivity() && p_isActive);
        }

        /// <summary>
        /// All four conditions must hold, so a VR view never gets desktop interaction.
        /// </summary>
        private bool AllowDesktopInteractivity()
        {
            return m_viewport != null && m_viewport.IsPointerHover && m_viewport.Camera != null &&
                   m_viewport.CurrentViewType == ViewType.DESKTOP;
        }

        /// <summary>
        /// Called on every hover or camera change. Any earlier OnDoubleClick subscription is removed
        /// before subscribing, since subscriptions are not checked.
        /// </summary>
        private void EnableDesktopInteraction(bool p_isEnabled)
        {
            // When enabled, double-click focus and both gizmo callbacks are wired to the
            // navigation controller.
            if (p_isEnabled)
            {
                m_viewport.OnDoubleClick -= OnDoubleClick;
                m_viewport.OnDoubleClick += OnDoubleClick;
                m_viewport.NavigationGizmo.GoTo = m_application.NavigationController.SlerpGoto;
                m_viewport.NavigationGizmo.SetOrthographicMode = p_value =>
                {
                    m_application.NavigationController.Orthographic = p_value;
                };
                // In both branches navigation inputs are left as they are while IsNavigating is
                // true.
                if (!m_application.NavigationController.IsNavigating)
                {
                    m_application.NavigationController.EnableNavigationInputs();
                }
            }
            else
            {
                m_viewport.OnDoubleClick -= OnDoubleClick;
                // Clearing the callbacks leaves the gizmo without navigation while interaction is
                // off.
                m_viewport.NavigationGizmo.GoTo = null;
                m_viewport.NavigationGizmo.SetOrthographicMode = null;
                if (!m_application.NavigationController.IsNavigating)
                {
                    m_application.NavigationController.DisableNavigationInputs();
                }
            }
        }
    }
}
