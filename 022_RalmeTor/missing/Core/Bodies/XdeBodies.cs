using UnityEngine;

namespace RalmeTor.Core
{
    /// <summary>Anything the engine collides: a rigid body or a skeleton.</summary>
    public abstract partial class XdeBody : XdeBehaviour
    {
    }

    /// <summary>An articulated body (a hand or a human) whose segments collide as one body.</summary>
    public abstract partial class XdeSkeleton : XdeBody
    {
    }

    /// <summary>Marks a GameObject whose transform is shared with the engine and recorded with the
    /// scene; as a position device, its transform can drive a manipulator (TrackerManager).</summary>
    [AddComponentMenu("XDE/Core/Xde Transform")]
    public class XdeTransform : XdeNetwork.XdePositionDevice
    {
    }

    /// <summary>The name the engine and the scripts know this GameObject by, in place of its Unity name.</summary>
    [AddComponentMenu("XDE/Core/Xde Alias")]
    public class XdeAlias : MonoBehaviour
    {
        public string alias = "";
    }

    /// <summary>
    /// The collision shape of the mesh on this GameObject, part of the rigid body above it. The
    /// flags say how the mesh is cleaned before the engine uses it; dilation grows it (metres).
    /// </summary>
    [AddComponentMenu("XDE/Core/Xde Mesh Collider")]
    public partial class XdeMeshCollider : MonoBehaviour
    {
        public Mesh mesh;
        public double dilation;
        public bool removeDuplicatedTriangles = true;
        public bool removeDuplicatedVertices = true;
        public bool removeFlatTriangles = true;
        public bool removeIsolatedVertices = true;
        public bool removeZeroLengthEdges = true;
        public bool watertightOptimization;

        /// <summary>The rigid body this shape belongs to.</summary>
        public XdeRigidBody Body => GetComponentInParent<XdeRigidBody>();

        /// <summary>Takes the mesh of the GameObject's MeshFilter.</summary>
        public void Reset()
        {
            var filter = GetComponent<MeshFilter>();
            mesh = filter != null ? filter.sharedMesh : null;
        }
    }

    /// <summary>Sends meshCollider's mesh to the engine again when it changes while the simulation runs.</summary>
    [AddComponentMenu("XDE/Core/Xde Mesh Collider Updater")]
    public class XdeMeshColliderUpdater : MonoBehaviour
    {
        public XdeMeshCollider meshCollider;
        /// <summary>Update without waiting for the engine to have taken the mesh.</summary>
        public bool asyncMode;
    }
}

namespace RalmeTor.Core.Analytic
{
    /// <summary>A sphere collision shape of radius (metres) centered on its GameObject, part of the rigid body above it.</summary>
    [AddComponentMenu("XDE/Core/Xde Sphere Collider")]
    public class XdeSphereCollider : MonoBehaviour
    {
        public float radius = 0.5f;

        public XdeRigidBody Body => GetComponentInParent<XdeRigidBody>();
    }
}
