using System.Collections.Generic;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin.UI
{
    /// <summary>
    /// Registers itself as the handler for the primitives command, then opens the primitive library
    /// dialog and creates the chosen primitive while design mode is active.
    /// </summary>
    public class PrimitivesController : MonoBehaviour, ICommandHandler
    {
        private Dictionary<ModelManager.PrimitiveType, Mesh> m_primitiveMeshes;

        const string PRIMITIVES_CMD = "primitivescreation";

        public string[] Commands
        {
            get
            {
                return new string[] { PRIMITIVES_CMD };
            }
        }

        [Header("XR Twin settings")]
        [SerializeField]
        private XRApplication m_application;

        [SerializeField]
        private GameObject m_pyramidGameObject;

        [SerializeField]
        private GameObject m_planeGameObject;

        [SerializeField]
        private Material m_transparentTriplanar;

        [SerializeField]
        private Material m_standardTriplanar;

        private ModelManager m_manager;

        WarningManager m_warningManager;

        private bool m_enableCommands;

        private void Start()
        {
            m_application.RegisterHandler(this);

            m_manager = m_application.DataModel.Managers.Models;
            m_manager.TransparentTriplanar = m_transparentTriplanar;
            m_manager.StandardTriplanar = m_standardTriplanar;
            m_warningManager = new WarningManager(m_application);

            // The model manager calls back here to build the GameObject for each new primitive
            // entity. This must be set before any primitive is created.
            m_manager.ScenePartCreator = p_entity => { return CreateScenePart(p_entity); };

            m_primitiveMeshes = new Dictionary<ModelManager.PrimitiveType, Mesh>();
            // Builds and caches one ground-pivoted mesh per enum value up front, so later scene
            // parts share the cached mesh instead of rebuilding it.
            foreach (var type in System.Enum.GetValues(typeof(ModelManager.PrimitiveType)))
            {
                CreatePrimitiveMesh((ModelManager.PrimitiveType)type);
            }

            m_enableCommands = false;

            // The command is only available in design mode. It starts disabled and follows the
            // mode machine's enter and exit events.
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;
        }

        private void OnDestroy()
        {
            m_application.UnregisterHandler(this);
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;
        }

        public bool Validate(MenuItemValidationArgs p_args)
        {
            return m_enableCommands;
        }

        public void Execute(string p_cmd)
        {
            // Each execution opens a new dialog and subscribes to it again. Accept and
            // double-click both lead to the same creation path.
            var dialog = m_application.WindowManager.CreateDialogWindow(PRIMITIVES_CMD);
            dialog.HeaderText = "Primitive library";
            var library = dialog.Content.GetComponent<PrimitivesDialog>();
            library.CreatePrimitive += OnCreatePrimitive;
            library.DoubleClicked += OnCreatePrimitive;
        }

        private void OnDesignEntered()
        {
            m_enableCommands = true;
        }

        private void OnDesignExited()
        {
            m_enableCommands = false;
        }

        private void OnCreatePrimitive(ModelManager.PrimitiveType p_primitiveType)
        {
            // The data model can refuse a new model entity. In that case a warning with its error
            // and tips is shown and nothing is created.
            ResultHolder result = m_application.DataModel.CanAddEntityOfType(EntityType.MODEL);
            if (result.Result)
            {
                // Creation is wrapped in a begin/end operation pair on the manager. The early
                // return skips the warning.
                m_manager.BeginOperation(EntityOperation.CREATION);
                m_manager.CreatePrimitive(p_primitiveType, true, true);
                m_manager.EndOperation();
                return;
            }

            m_warningManager.OpenWarningDialog(
                m_application.IconLibrary.FetchDialog("warning").icon,
                "Working Tree error",
                result.Error,
                result.Tips);
        }

        /// <summary>
        /// Method to create the primitive scene part
        /// </summary>
        /// <param name="p_entity"></param>
        /// <returns></returns>
        private GameObject CreateScenePart(Entity p_entity)
        {
            GameObject primitive = new();

            // Uses the manager's current primitiveType rather than anything on the entity, so that
            // field must be set before the creator callback runs.
            Mesh mesh = CreatePrimitiveMesh(m_manager.primitiveType);

            primitive.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer meshRenderer = primitive.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = m_standardTriplanar;

            // A freshly constructed GameObject has no collider, so in practice the else branch
            // adds the MeshCollider. The first branch swaps any non-mesh collider for one that
            // matches the shared mesh.
            if (primitive.TryGetComponent(out Collider a_collider))
            {
                if (a_collider.GetType() != typeof(MeshCollider))
                {
                    Destroy(a_collider);
                    primitive.AddComponent<MeshCollider>().sharedMesh = mesh;
                }
            }
            else
            {
                primitive.AddComponent<MeshCollider>().sharedMesh = mesh;
            }

            primitive.name = GetName(m_manager.primitiveType);

            // The entity takes the GameObject's display name, for example "Cube".
            p_entity.Name = primitive.name;

            return primitive;
        }

        private Mesh CreatePrimitiveMesh(ModelManager.PrimitiveType p_type)
        {
            // Cache hit. Every scene part of a type shares this one mesh instance, so editing its
            // vertices affects them all.
            if (m_primitiveMeshes.ContainsKey(p_type)) return m_primitiveMeshes[p_type];

            GameObject primitive = InstantiatePrimitive(p_type);
            // Reading .mesh gives an instance copy that is owned here. The temporary GameObject is
            // destroyed, but the mesh is kept in the cache.
            Mesh primitiveMesh = primitive.GetComponent<MeshFilter>().mesh;

            Destroy(primitive);
            // Runs once per type only, because the result is cached. Running it again would shift
            // the vertices a second time.
            MovePivotToGround(primitiveMesh, p_type);
            m_primitiveMeshes[p_type] = primitiveMesh;

            return primitiveMesh;
        }

        private GameObject InstantiatePrimitive(ModelManager.PrimitiveType p_type)
        {
            if (UseUnityPrimitive(p_type))
            {
                // Maps the enum by name, ignoring case, to Unity's PrimitiveType. For example,
                // CUBE parses to Cube.
                if (!System.Enum.TryParse(p_type.ToString(), true, out PrimitiveType primitiveType))
                {
                    return null;
                }
                return GameObject.CreatePrimitive(primitiveType);
            }

            switch (p_type)
            {
                case ModelManager.PrimitiveType.PLANE:
                    return Instantiate(m_planeGameObject);

                case ModelManager.PrimitiveType.PYRAMID:
                    return Instantiate(m_pyramidGameObject);
                default:
                    return null;
            }
        }

        /// <summary>
        /// This method allow us to move the primitive's pivot in the ground.
        /// This same method is used in CAD imports to keep the consistency
        /// </summary>
        /// <param name="p_primitive"></param>
        /// <param name="p_primitiveType"></param>
        private void MovePivotToGround(Mesh p_primitive, ModelManager.PrimitiveType p_primitiveType)
        {
            // We set the offset for each primitive type.
            float vertexHorizontalOffset = 0; // No need to move pivot
            // The offset is half the mesh height, so the lowest vertex lands on y = 0. For
            // example, a cube spanning -0.5..0.5 moves to 0..1. Plane and pyramid keep an
            // offset of 0.
            if (p_primitiveType == ModelManager.PrimitiveType.CUBE) vertexHorizontalOffset = 0.5f; // Unity cube is between -0.5 and 0.5
            if (p_primitiveType == ModelManager.PrimitiveType.CAPSULE) vertexHorizontalOffset = 1f; // Unity Capsule is between -1 and 1
            if (p_primitiveType == ModelManager.PrimitiveType.CYLINDER) vertexHorizontalOffset = 1; // Unity Cylinder is between -1 and 1
            if (p_primitiveType == ModelManager.PrimitiveType.SPHERE) vertexHorizontalOffset = 0.5f; // Unity Sphere is between -0.5 and 0.5

            // we move the vertices
            Vector3[] vertices = p_primitive.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Only Y is shifted. X and Z stay centred on the pivot.
                vertices[i] += new Vector3(0, vertexHorizontalOffset, 0);
            }
            p_primitive.vertices = vertices;
            // Bounds are not refreshed automatically when vertices change, so culling and
            // colliders would use the old box without this call.
            p_primitive.RecalculateBounds();
        }

        /// <summary>
        /// Use this method to check if a primitive can be obtained from unity.
        /// PRIMITIVE_DEFINITION or custom primitives are not correct types of unity primitives
        /// </summary>
        /// <param name="p_primitiveType">obtains the type to check</param>
        /// <returns>true if it's a correct type, false otherwise</returns>
        public static bool UseUnityPrimitive(ModelManager.PrimitiveType p_primitiveType)
        {
            // Only types that parse to a built-in Unity primitive return true. Plane and pyramid
            // use the serialized prefabs.
            return p_primitiveType switch
            {
                ModelManager.PrimitiveType.CUBE or ModelManager.PrimitiveType.SPHERE or ModelManager.PrimitiveType.CAPSULE or ModelManager.PrimitiveType.CYLINDER => true,
                ModelManager.PrimitiveType.PLANE or ModelManager.PrimitiveType.PYRAMID => false,
                _ => false,
            };
        }

        /// <summary>
        /// Use this method to get the primitive name, if the type is custom 
        /// the result will be "primitive"
        /// </summary>
        /// <param name="p_primitiveType">obtains the type to get the name</param>
        /// <returns>the name of the primitive, otherwise "primitive"</returns>
        public static string GetName(ModelManager.PrimitiveType p_primitiveType)
        {
            return p_primitiveType switch
            {
                ModelManager.PrimitiveType.CUBE => "Cube",
                ModelManager.PrimitiveType.SPHERE => "Sphere",
                ModelManager.PrimitiveType.CAPSULE => "Capsule",
                ModelManager.PrimitiveType.CYLINDER => "Cylinder",
                ModelManager.PrimitiveType.PLANE => "Plane",
                ModelManager.PrimitiveType.PYRAMID => "Pyramid",
                _ => "Primitive",
            };
        }
    }
}
