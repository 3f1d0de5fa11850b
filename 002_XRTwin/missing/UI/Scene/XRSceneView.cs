using System;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using GARTATRO.Utility.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin.UI.Scene
{
    /// <summary>
    /// The editor's scene window: the viewport showing the displayed camera, with its gizmos and
    /// widgets. It forwards the pointer events it receives and renders the camera into a texture
    /// for screenshots and thumbnails.
    /// </summary>
    public class XRSceneView : RuntimeWindow, IViewport, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        [SerializeField] private Camera m_camera;
        [SerializeField] private NavigationGizmo m_navigationGizmo;
        [SerializeField] private ObjectHandlesController m_handlesController;
        [SerializeField] private SelectionController m_selectionController;
        [SerializeField] private WidgetToggle m_povWidget;
        [SerializeField] private WidgetToggle m_transformWidget;
        [SerializeField] private AddObjectMenu m_addObject;

        private ViewType m_viewType;
        private Camera m_ownCamera;
        private bool m_outlineRecord;
        private Vector3 m_pointerPosition;

        public Action<PointerEventData> OnDoubleClick { get; set; }
        public bool IsPointerHover => IsPointerOver;
        public override Camera Camera => m_camera;
        public ViewType CurrentViewType => m_viewType;
        public NavigationGizmo NavigationGizmo => m_navigationGizmo;
        public ObjectHandlesController HandlesController => m_handlesController;
        public SelectionController SelectionController => m_selectionController;
        public WidgetToggle POVWidget => m_povWidget;
        public WidgetToggle TransformWidget => m_transformWidget;
        public AddObjectMenu AddObject => m_addObject;

        public event Action CameraResized;
        public event IViewport.PointerStateChanged PointerInView;
        public event IViewport.PointerEvent PointerHover;
        public event IViewport.PointerEvent PointerRelease;
        public event IViewport.PointerEvent PointerClick;
        public event IViewport.PointerEvent PointerDrag;
        public event Action<bool> ActiveStateChanged;

        public void SetCamera(Camera p_camera, ViewType p_type)
        {
            m_camera = p_camera;
            m_viewType = p_type;
            CameraResized?.Invoke();
        }

        /// <summary>The displayed camera rendered at p_width x p_height.</summary>
        public Texture2D GetTexture(int p_width, int p_height)
        {
            var l_target = new RenderTexture(p_width, p_height, 24);
            RenderTexture l_previousTarget = m_camera.targetTexture;
            RenderTexture l_previousActive = RenderTexture.active;
            m_camera.targetTexture = l_target;
            m_camera.Render();
            RenderTexture.active = l_target;
            var l_texture = new Texture2D(p_width, p_height, TextureFormat.RGB24, false);
            l_texture.ReadPixels(new Rect(0, 0, p_width, p_height), 0, 0);
            l_texture.Apply();
            m_camera.targetTexture = l_previousTarget;
            RenderTexture.active = l_previousActive;
            l_target.Release();
            return l_texture;
        }

        /// <summary>Whether the recording outline is drawn around the view.</summary>
        public void EnableOutineRecord(bool p_enabled) => m_outlineRecord = p_enabled;

        /// <summary>
        /// The window is the editor's while its layout shows it. A layout change hides and shows
        /// the scene window; shown again, it starts anew: with its own camera, not the camera it
        /// displayed before (a player's, gone with the project), and with none of its earlier
        /// listeners: the viewport spawned again is subscribed to anew.
        /// </summary>
        private void OnEnable()
        {
            m_ownCamera = m_ownCamera != null ? m_ownCamera : m_camera;
            m_camera = m_ownCamera;
            CameraResized = null; PointerInView = null; ActiveStateChanged = null; OnDoubleClick = null;
            PointerHover = PointerRelease = PointerClick = PointerDrag = null;
            (Editor as RTEBase)?.RegisterWindow(this);
        }
        private void OnDisable() => (Editor as RTEBase)?.UnregisterWindow(this);

        /// <summary>The editor made this window the active one, or another.</summary>
        protected override void OnActivated() => ActiveStateChanged?.Invoke(true);
        protected override void OnDeactivated() => ActiveStateChanged?.Invoke(false);

        public void OnPointerEnter(PointerEventData p_eventData)
        {
            IsPointerOver = true;
            PointerInView?.Invoke(p_eventData, true);
            PointerHover?.Invoke(p_eventData);
        }

        /// <summary>The pointer moving over the view hovers what is under it, as entering the view does.</summary>
        private void Update()
        {
            if (IsPointerOver && UnityEngine.Input.mousePosition != m_pointerPosition)
                PointerHover?.Invoke(new PointerEventData(EventSystem.current));
            m_pointerPosition = UnityEngine.Input.mousePosition;
        }

        public void OnPointerExit(PointerEventData p_eventData)
        {
            IsPointerOver = false;
            PointerInView?.Invoke(p_eventData, false);
        }

        public void OnPointerUp(PointerEventData p_eventData) => PointerRelease?.Invoke(p_eventData);

        /// <summary>
        /// A press makes the window the active one, then is the tools' click (their Click interactions
        /// are the pointer's down action, its release their Release): a selection box begins where the
        /// pointer goes down.
        /// </summary>
        public void OnPointerDown(PointerEventData p_eventData)
        {
            (Editor as RTEBase)?.ActivateWindow(this);
            PointerClick?.Invoke(p_eventData);
            if (p_eventData.clickCount == 2)
                OnDoubleClick?.Invoke(p_eventData);
        }

        public void OnDrag(PointerEventData p_eventData) => PointerDrag?.Invoke(p_eventData);
    }
}
