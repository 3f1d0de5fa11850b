/*
 * Shows an extra view of the scene in one of two ways. In VIRTUAL type the local camera renders
 * into a 1920x1080 render texture, and an emissive Standard material shows that texture on
 * whichever mesh is set as Preview; the mesh's own material is saved so it can be put back. In
 * PHYSICAL type the local camera is disabled, and entering SIMULATION mode calls RPCGo, which
 * instantiates the mono or stereo window prefab under this object and sizes its output windows;
 * leaving SIMULATION calls RPCKill, which destroys it. Go and Kill broadcast those RPCs to every
 * peer through XdeIdentity. m_prefab is only assigned by the Mode setter, so Mode has to be set
 * before RPCGo instantiates it.
 */
using Interact.Ergonomics;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio;
using RalmeTor.Studio.Editor;
using XdeNetwork;
using Zenject;

namespace XRTwin
{
    public class AdditionalCamera : MonoBehaviour
    {
        /// <summary>
        /// MONO selects m_prefabMono and STEREO selects m_prefabStereo in the Mode setter.
        /// </summary>
        public enum DisplayMode
        {
            MONO = 0,
            STEREO = 1,
        }

        /// <summary>
        /// PLAN shares the value 0 with VIRTUAL, so every check against VIRTUAL also matches PLAN
        /// and the two cannot be told apart.
        /// </summary>
        public enum DisplayType
        {
            VIRTUAL = 0,
            PLAN = VIRTUAL,
            PHYSICAL = 1,
        }

        /// <summary>
        /// Property IDs are looked up once, so the SetTexture and SetColor calls in
        /// InitScreenMaterial do not hash the names each time.
        /// </summary>
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Filled by Zenject when injection runs; if it is still null, RPCGo falls back to the
        /// container of the scene's SceneContext.
        /// </summary>
        [Inject] private DiContainer m_container = null;
        /// <summary>
        /// Filled by Zenject when injection runs; if it is still null, RPCGo falls back to the
        /// manager of the scene's XdeScene.
        /// </summary>
        [Inject] private XsmSceneManager m_sceneManager = null;

        [SerializeField] private XRApplication m_application = null!;
        [SerializeField] private GameObject m_prefabMono = null!;
        [SerializeField] private GameObject m_prefabStereo = null!;
        [SerializeField] private DisplayMode m_displayMode = DisplayMode.MONO;
        [SerializeField] private DisplayType m_displayType = DisplayType.VIRTUAL;
        [SerializeField] private Camera m_camera = null!;

        /// <summary>
        /// Chosen by the Mode setter from the two prefab fields, and instantiated by RPCGo.
        /// </summary>
        private GameObject m_prefab = null!;

        /// <summary>
        /// RPCGo does nothing while this is false; Awake sets it to true.
        /// </summary>
        public bool m_active = false;
        
        /// <summary>
        /// Output window size in pixels; in stereo each of the two eye windows gets half of
        /// m_width.
        /// </summary>
        public int m_width = 1920;
        public int m_height = 1080;
        
        /// <summary>
        /// Screen origin of the output window; in stereo the eye at negative local x is moved right
        /// by half the width.
        /// </summary>
        public int m_left = 0;
        public int m_top = 0;

        /// <summary>
        /// Field of view kept in [0.00001, 179]; it is read from the camera in Awake and pushed to
        /// the window cameras by RPCGo and the setter.
        /// </summary>
        private float m_fieldOfView = 0f;

        private RenderTexture m_texture = null!;

        /// <summary>
        /// True from a successful RPCGo until RPCKill; it blocks a second creation and turns
        /// RPCKill into a no-op.
        /// </summary>
        private bool m_created = false;
        private Transform? m_preview = null;
        private Transform? m_window = null;

        private Material? m_screenMaterial = null;
        /// <summary>
        /// The preview mesh's own material, saved when the screen material is put in its place, so
        /// it can be restored later.
        /// </summary>
        private Material? m_previousMaterial = null;

        public Camera Camera => m_camera;

        public float FieldOfView
        {
            get
            {
                return m_fieldOfView;
            }
            set
            {
                // Example: 200 becomes 179, and 0 or -5 becomes 0.00001, so the camera never gets
                // a zero, negative or flat-out value.
                m_fieldOfView = Mathf.Min(179f, Mathf.Max(0.00001f, value));
                if (m_displayType == DisplayType.VIRTUAL)
                {
                    m_camera.fieldOfView = m_fieldOfView;
                }
                else if (m_window != null)
                {
                    // In PHYSICAL mode the value goes to every camera under the window, so both
                    // eyes of a stereo prefab stay matched.
                    Camera[] cams = m_window.GetComponentsInChildren<Camera>();
                    foreach (Camera c in cams)
                    {
                        c.fieldOfView = m_fieldOfView;
                    }
                }
            }
        }

        public Transform? Preview
        {
            get
            {
                return m_preview;
            }
            set
            {
                // SetMaterial runs before m_preview changes, because it restores the old preview's
                // material through m_preview.
                SetMaterial(value);
                m_preview = value;
            }
        }

        public DisplayMode Mode
        {
            get
            {
                return m_displayMode;
            }
            set
            {
                // A prefab is also picked when none has been chosen yet, so a first assignment of
                // the current default mode still sets m_prefab.
                if (m_displayMode != value || m_prefab == null)
                {
                    switch (value)
                    {
                        case DisplayMode.MONO: m_prefab = m_prefabMono; break;
                        case DisplayMode.STEREO: m_prefab = m_prefabStereo; break;
                    }
                }
                m_displayMode = value;
            }
        }

        public DisplayType Type
        {
            get
            {
                return m_displayType;
            }
            set
            {
                m_displayType = value;
                if (m_displayType == DisplayType.PHYSICAL)
                {
                    // The texture camera stops rendering in PHYSICAL mode, and the preview mesh
                    // gets its saved material back.
                    m_camera.enabled = false;
                    if (m_preview != null && m_preview.TryGetComponent<MeshRenderer>(out var mr))
                    {
                        mr.material = m_previousMaterial;
                    }
                }
                else
                {
                    // Switching back to VIRTUAL tears down any physical window and clears the
                    // preview through the Preview setter, which restores its material, before the
                    // camera renders again.
                    if (m_created)
                    {
                        RPCKill();
                    }
                    Preview = null;
                    m_camera.enabled = true;
                }
            }
        }

        void Awake()
        {
            m_active = true;
            m_created = false;
            // m_created is cleared first, so this setter does not call RPCKill; going through the
            // setter leaves the camera enabled and no preview set.
            Type = DisplayType.VIRTUAL;
            // The texture must exist before InitScreenMaterial, which binds it as the emission
            // map.
            InitRenderTexture();
            InitScreenMaterial();

            m_fieldOfView = m_camera.fieldOfView;
            // These handlers create and destroy the physical window with SIMULATION mode;
            // OnDestroy removes them.
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered += OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited += OnSimulationExited;

        }

        private void OnDestroy()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered -= OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited -= OnSimulationExited;
            // Destroys any physical window still open when this object goes away.
            RPCKill();
        }

        [XdeRPC]
        public void RPCGo()
        {
            if (!m_active)
            {
                return;
            }
            // A repeated call only logs a warning, so broadcasting Go twice does not stack
            // windows.
            if (m_created)
            {
                Debug.LogWarning("Camera already created");
                return;
            }

            if (m_container == null)
            {
                m_container = FindObjectOfType<SceneContext>().Container;
            }
            if (m_container == null)
            {
                Debug.LogError("container not found");
            }

            if (m_sceneManager == null)
            {
                m_sceneManager = FindObjectOfType<XdeScene>().Manager;
            }
            if (m_sceneManager == null)
            {
                Debug.LogError("sceneManager not found");
            }

            // Instantiating through the DI container lets the prefab's own [Inject] fields be
            // filled.
            m_window = m_container.InstantiatePrefab(m_prefab).transform;

            // A mono prefab carries the window component on its root; if the root has none, it is
            // treated as stereo and the child windows are set up instead.
            var winCam = m_window.GetComponent<XdeStereo.XdeZMQOpenGlWindow>();
            string path = "XDE/Stereo";

            if (winCam != null)
            {
                winCam.height = m_height;
                winCam.width = m_width;
                winCam.top = m_top;
                winCam.left = m_left;
                winCam.GetComponent<Camera>().fieldOfView = m_fieldOfView;
                winCam.shaderPath = path;
            }
            else
            {
                var wins = m_window.GetComponentsInChildren<XdeStereo.XdeZMQOpenGlWindow>();
                foreach (var win in wins)
                {
                    // Example: m_width 1920 and m_left 0 give two 960-pixel windows; the eye at
                    // negative local x gets left 960 and the other gets left 0.
                    win.width = m_width / 2;
                    win.left = m_left + (win.transform.localPosition.x < 0 ? m_width / 2 : 0);
                    win.height = m_height;
                    win.top = m_top;
                    win.GetComponent<Camera>().fieldOfView = m_fieldOfView;
                    win.shaderPath = path;
                }
            }

            m_created = true;

            // Parenting at zero local position and rotation makes the window cameras follow this
            // object's pose.
            m_window.SetParent(transform);
            m_window.localPosition = Vector3.zero;
            m_window.localRotation = Quaternion.identity;
        }

        [XdeRPC]
        public void RPCKill()
        {
            if (!m_created)
            {
                return;
            }
            // The window object may already be gone, so destruction is guarded, while the state is
            // still reset.
            if (m_window != null)
            {
                Destroy(m_window.gameObject);
            }
            m_window = null;
            m_created = false;
        }

        /// <summary>
        /// Calls RPCGo on every peer by name through XdeIdentity; the string has to match the
        /// method name.
        /// </summary>
        public void Go()
        {
            GetComponent<XdeIdentity>().CallRPC("RPCGo", XdeRPCMode.ALL);
        }

        public void Kill()
        {
            GetComponent<XdeIdentity>().CallRPC("RPCKill", XdeRPCMode.ALL);
        }

        private void InitRenderTexture()
        {
            // The size is fixed at 1920x1080 with a 24-bit depth buffer; m_width and m_height only
            // size the physical windows.
            m_texture = new RenderTexture(1920, 1080, 24, RenderTextureFormat.ARGB32);
            m_camera.targetTexture = m_texture;
        }

        private void InitScreenMaterial()
        {
            // A black base color with white emission shows the camera image through emission
            // instead of the lit surface color.
            m_screenMaterial = new Material(Shader.Find("Standard"))
            {
                color = Color.black
            };
            // The Standard shader samples the emission map only when the _EMISSION keyword is
            // enabled.
            m_screenMaterial.EnableKeyword("_EMISSION");
            m_screenMaterial.SetTexture(EmissionMap, m_texture);
            m_screenMaterial.SetColor(EmissionColor, Color.white);
        }

        /// <summary>
        /// Only VIRTUAL mode swaps materials; PHYSICAL mode only saves a new screen's own material,
        /// which the Type setter and a later restore put back. A null argument just restores the
        /// current preview's saved material.
        /// </summary>
        private void SetMaterial(Transform? p_transform = null)
        {
            if (m_displayType == DisplayType.VIRTUAL)
            {
                if (p_transform != null)
                {
                    if (m_preview != null && m_preview.TryGetComponent<MeshRenderer>(out var mrOld))
                    {
                        mrOld.sharedMaterial = m_previousMaterial;
                    }
                    if (p_transform.TryGetComponent<MeshRenderer>(out var mrNew))
                    {
                        m_previousMaterial = mrNew.sharedMaterial;
                        mrNew.sharedMaterial = m_screenMaterial;
                    }
                }
                else
                {
                    if (m_preview != null && m_preview.TryGetComponent<MeshRenderer>(out var mr))
                    {
                        mr.sharedMaterial = m_previousMaterial;
                    }
                }
            }
            else if (p_transform != null && p_transform.TryGetComponent<MeshRenderer>(out var mrKept))
            {
                m_previousMaterial = mrKept.sharedMaterial;
            }
        }

        /// <summary>
        /// Restores the current preview mesh's saved material but leaves m_preview pointing at it.
        /// </summary>
        public void OnEntityRemoved()
        {
            SetMaterial();
        }

        private void OnSimulationEntered()
        {
            // Only PHYSICAL type opens a window on entering simulation; VIRTUAL keeps rendering to
            // the texture.
            if (m_displayType == DisplayType.PHYSICAL)
            {
                RPCGo();
            }
        }

        private void OnSimulationExited()
        {
            if (m_displayType == DisplayType.PHYSICAL)
            {
                RPCKill();
            }
        }
    }
}
