using System;
using System.IO;
using UnityEngine;
using XdeNetwork;
using Zenject;
using XdeStereo;
using RalmeTor.Core;
using System.Threading.Tasks;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Spawns a mono or stereo render window from a prefab while the application is in simulation
    /// mode, and removes it otherwise.
    /// </summary>
    public class CameraOpenGLGenerator : MonoBehaviour
    {
        /// <summary>
        /// Label is Studio GUI
        /// </summary>
        public string label = "";
        /// <summary>
        /// Activate/desactive the usage of this camera
        /// </summary>
        public bool active = true;
        /// <summary>
        /// Sets the width of the camera. Must be a mod 4 to be usable on google VR.<br/>
        /// It is used by <see cref="Stereo"/> library to create the window.
        /// </summary>
        public int width = 640;
        /// <summary>
        /// Sets the height of the camera. Must be a mod 4 to be usable on google VR.<br/>
        /// It is used by <see cref="Stereo"/> library to create the window.
        /// </summary>
        public int height = 514;

        private float fieldOfView = 60;
        /// <summary>
        /// Gets or sets the field of view configured camera. It is in degree. Value is limited between 0 and 179.
        /// </summary>
        public float FieldOfView
        {
            get { return fieldOfView; }
            set
            {
                // Clamped to [0.00001, 179], so -5 becomes 0.00001 and 200 becomes 179. Live
                // cameras are updated only once the window exists.
                fieldOfView = Mathf.Min(179, Mathf.Max(0.00001f, value));
                if (created && preview != null)
                    foreach (var c in preview.GetComponentsInChildren<Camera>())
                        c.fieldOfView = fieldOfView;
            }
        }

        /// <summary>
        /// Sets the left position of the window which is created by XDE Stereo. It is used to place the window on one one the multiple screen. Default is 0 which is the first screen.
        /// </summary>
        public int left = 0;
        /// <summary>
        /// Sets the top position of the window whith is created by XDE. It is used to position the window on a screen. Default is 0 which corresponds to the very top of the configured screen.
        /// </summary>
        public int top = 0;
        /// <summary>
        /// Parent of the camera to be created. If set to null, the parent will be this game object.
        /// </summary>
        public Transform parent = null;

        [SerializeField]
        private Vector3 localPosition = new Vector3();
        /// <summary>
        /// Gets or sets the local camera position.<br/>
        /// If it is set before the camera is instantiated, its position will be the one set for scene instantiation.<br/>
        /// It can be compared to <see cref="Transform.localPosition"/> for GameObject.
        /// </summary>
        public Vector3 LocalPosition
        {
            get
            {
                // Prefers the live preview transform. The stored value is what the next creation
                // applies.
                if (preview != null)
                    return preview.transform.localPosition;
                else
                   return localPosition;
            }
            set
            {
                localPosition = value;
                if (preview != null)
                   preview.transform.localPosition = value;
            }
        }

        [SerializeField]
        private Quaternion localRotation = Quaternion.identity;
        /// <summary>
        /// Gets or sets the local camera rotation.<br/>
        /// If it is set before the camera is instantiated, its rotation will be the one set for scene instantiation.<br/>
        /// It can be compared to <see cref="Transform.localRotation"/> for GameObject.
        /// </summary>
        public Quaternion LocalRotation
        {
            get
            {
                if (preview != null)
                    return preview.transform.localRotation;
                else
                    return localRotation;
            }
            set
            {
                localRotation = value;
                if (preview != null)
                    preview.transform.localRotation = value;
            }
        }

        [SerializeField]
        private Vector3 localScale = new Vector3(1,1,1);
        /// <summary>
        /// Gets or sets the local camera scaling.<br/>
        /// If it is set before the camera is instantiated, its scaling will be the one set for scene instantiation.<br/>
        /// It can be compared to <see cref="Transform.localScale"/> for GameObject.
        /// </summary>
        public Vector3 LocalScale
        {
            get
            {
                if (preview != null)
                    return preview.transform.localScale;
                else
                    return localScale;
            }
            set
            {
                localScale = value;
                if (preview != null)
                    preview.transform.localScale = value;
            }
        }

        /// <summary>
        /// Indicates if the camera has been created or not.
        /// </summary>
        public bool Created { get { return created; } }
        private bool created = false;

        /// <summary>
        /// Gets the preview <see cref="GameObject"/> of the created <see cref="Camera"/>. This may help you manipulate the camera.
        /// </summary>
        public GameObject Preview { get { return preview; } }
        private GameObject preview;

        private CameraOpenGLManager cameraPrefabManager = null;
        private ApplicationManager applicationManager;
        private ApplicationStartServers applicationStartServers;
        private bool mono = true;

        /// <summary>
        /// Gets or sets the mono mod of the created stereo window.<br/>
        /// If mode is mono,etup stereo setting are ignored.<br/>
        /// This value is checked before the camera is instantiated, What you can set the whole configuration of the
        /// camera by setting this value to true.
        /// </summary>
        public bool Mono { 
            get
            {
                return mono;
            }
            set
            {
                // Also fills prefab when none is set. This relies on a CameraOpenGLManager being
                // present in the scene.
                if (mono != value || prefab == null)
                    prefab = (value) ? CameraPrefabManager.prefabMono : CameraPrefabManager.prefabStereo;
                mono = value;
            }
        }

        [Inject] private DiContainer container;
        [Inject] private XsmSceneManager sceneManager;
        public GameObject prefab;

        private CameraOpenGLManager CameraPrefabManager
        {
            get
            {
                // Looked up once and cached. It stays null, and is looked up again, when none
                // exists.
                if (cameraPrefabManager == null)
                {
                    cameraPrefabManager = FindObjectOfType<CameraOpenGLManager>();
                    if (cameraPrefabManager == null)
                    {
                        Debug.LogError("No camera popup manager found");
                    }
                }
                return (cameraPrefabManager);
            }
        }

        private void Awake()
        {
            if (applicationStartServers == null)
            {
                applicationStartServers = FindObjectOfType<ApplicationStartServers>();
            }

            if (applicationManager == null)
            {
                applicationManager = FindObjectOfType<ApplicationManager>();
            }

            if (applicationManager != null)
            {
                // Mode changes create or destroy the window. OnDestroy removes this subscription.
                applicationManager.ApplicationModeChanged += OnApplicationModeChanged;
            }
        }

        void OnDestroy()
        {
            if (applicationManager != null)
            {
                applicationManager.ApplicationModeChanged -= OnApplicationModeChanged;
            }

            // Destroys any open window along with this component.
            RPCKill();
        }

        async Task OnApplicationModeChanged(ApplicationManager.ApplicationMode previousMode,
            ApplicationManager.ApplicationMode newMode)
        {
            // Entering SIMULATION creates the window; any other mode destroys it.
            if (newMode == ApplicationManager.ApplicationMode.SIMULATION)
            {
                RPCGo();
            }
            else
            {
                RPCKill();
            }

            // The handler does synchronous work and only returns a completed task to fit the async
            // signature.
            await Task.FromResult(0);
        }


        [XdeRPC]
        public void RPCGo()
        {
            // An inactive generator or an existing window makes this call a no-op.
            if (!active) return;
            if (created)
            {
                Debug.LogWarning("Camera already created");
                return;
            }
            // Fallback lookups for when injection has not filled these fields.
            if (container == null)
                container = FindObjectOfType<SceneContext>().Container;
            if (container == null)
                Debug.LogError("container not found");
            if (sceneManager == null)
                sceneManager = FindObjectOfType<XdeScene>()?.Manager;
            if (sceneManager == null)
                Debug.LogError("sceneManager not found");

            preview = container.InstantiatePrefab(prefab);
            XdeZMQOpenGlWindow window = preview.GetComponent<XdeZMQOpenGlWindow>();

            string dssShaderFullPath = Core.Utils.Root.Path + "/Stereo";
            // The shader path must be relative to the Assets folder, so the root path must contain
            // an "Assets" segment; otherwise parts[1] throws. For example, ".../Assets/Xde/Stereo"
            // yields "Xde/Stereo".
            string[] parts = dssShaderFullPath.Split("Assets" + Path.DirectorySeparatorChar, StringSplitOptions.None);
            string dssShaderPath = parts[1];

            // A window on the prefab root means mono, and it gets the full size.
            if (window != null)
            {
                window.height = height;
                window.width = width;
                window.top = top;
                window.left = left;
                window.GetComponent<Camera>().fieldOfView = fieldOfView;
                window.shaderPath = dssShaderPath;
            }
            else
            {
                foreach (XdeZMQOpenGlWindow w in preview.GetComponentsInChildren<XdeZMQOpenGlWindow>())
                {
                    // Stereo mode splits the width between child windows. With width 640 and left
                    // 0, the child at negative local x gets left 320, the other gets left 0, and
                    // each is 320 wide.
                    w.width = width / 2;
                    w.left = left + ((w.transform.localPosition.x < 0) ? (width / 2) : 0);
                    w.height = height;
                    w.top = top;
                    w.GetComponent<Camera>().fieldOfView = fieldOfView;
                    w.shaderPath = dssShaderPath;
                }
            }

            // The parent is set first so the stored values apply as local to it.
            preview.transform.parent = (parent == null) ? transform : parent;
            preview.transform.localPosition = localPosition;
            preview.transform.localRotation = localRotation;
            preview.transform.localScale = localScale;
            created = true;

        }

        /// <summary>
        /// Destroys the camera if it has been created
        /// </summary>
        [XdeRPC]
        public void RPCKill()
        {
            if (!created) return;

            if (preview != null)
            {
                // Saved back so the next RPCGo recreates the window where it was left.
                localPosition = preview.transform.localPosition;
                localRotation = preview.transform.localRotation;
                localScale = preview.transform.localScale;
            }

            if (preview != null)
                Destroy(preview);
            preview = null;
            created = false;
        }

        /// <summary>
        /// Creates the camera as a templated camera.
        /// </summary>
        public void GO()
        {
            // The RPC is dispatched by method name, so the string must match the method.
            GetComponent<XdeIdentity>().CallRPC("RPCGo");
        }

        /// <summary>
        /// Destroy the camera if it has previously been created.<br/>
        /// However, it will not re create the camera if <see cref="active"/> field has been set to true before. You need to manually run <see cref="GO"/> generator function
        /// in order to re create the camera.
        /// </summary>
        public void KILL()
        {
            GetComponent<XdeIdentity>().CallRPC("RPCKill");
        }

    }
}
