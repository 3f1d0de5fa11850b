// Stands in for UnityEngine's physics module (Collider types, Rigidbody, Physics queries, RaycastHit,
// LayerMask): colliders hold their shape settings and bounds; Physics.Raycast and RaycastAll test
// those bounds (PhysicsRaycast.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get => Native<bool>(true); set => SetNative(value); }
        public bool isTrigger { get => Native<bool>(default(bool)); set => SetNative(value); }
        protected virtual Bounds LocalBounds => default;
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds; Matrix4x4 m = transform.localToWorldMatrix; Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get => Native<Vector3>(default(Vector3)); set => SetNative(value); }
        public Vector3 size { get => Native<Vector3>(Vector3.one); set => SetNative(value); }
        protected override Bounds LocalBounds => new Bounds(center, size);
    }
    public partial class SphereCollider : Collider
    {
        public Vector3 center { get => Native<Vector3>(default(Vector3)); set => SetNative(value); }
        public float radius { get => Native<float>(0.5f); set => SetNative(value); }
        protected override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get => Native<Vector3>(default(Vector3)); set => SetNative(value); }
        public float radius { get => Native<float>(0.5f); set => SetNative(value); }
        public float height { get => Native<float>(2f); set => SetNative(value); }
        public int direction { get => Native<int>(1); set => SetNative(value); }
        protected override Bounds LocalBounds { get { var s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); } }
    }
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get => Native<Mesh>(default(Mesh)); set => SetNative(value); }
        public bool convex { get => Native<bool>(default(bool)); set => SetNative(value); }
        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public partial class Rigidbody : Component
    {
        public float mass { get => Native<float>(1f); set => SetNative(value); }
        public float angularDrag { get => Native<float>(0.05f); set => SetNative(value); }
        public bool isKinematic { get => Native<bool>(default(bool)); set => SetNative(value); }
        public bool useGravity { get => Native<bool>(true); set => SetNative(value); }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// The transform here is always the hit collider's own, while Unity gives the transform of
        /// the collider's attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider?.transform;
        public int triangleIndex { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Cast(ray.origin, ray.direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Hits(ray.origin, ray.direction, maxDistance, layerMask, q).ToArray();
        /// <summary>
        /// This stub does nothing, while Unity pre-bakes the mesh's collision data here.
        /// </summary>
        public static void BakeMesh(int meshID, bool convex) { }
    }

    public partial struct LayerMask
    {
        /// <summary>
        /// Only these built-in layer names are known. A layer named in the project's own settings
        /// gives "" from LayerToName and -1 from NameToLayer here, while Unity reports those names.
        /// </summary>
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" } };
        int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => s_Names.TryGetValue(layer, out var n) ? n : "";
        public static int NameToLayer(string layerName) { foreach (var kv in s_Names) if (kv.Value == layerName) return kv.Key; return -1; }
    }
}
