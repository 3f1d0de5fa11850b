/*
 * Merges pointer raycasts from pluggable engines into one hit type. RaycastController keeps
 * engines in the order they were added and asks only the active ones. It returns either the
 * nearest hit or all hits sorted by distance. UnityRaycastEngine adapts Unity physics queries,
 * turning each RaycastHit into a UniversalRaycastHit with the ray's origin and direction attached.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>One hit of any raycast engine (Unity physics, point clouds, ...).</summary>
    public struct UniversalRaycastHit
    {
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Transform transform;
        public Collider collider;
        public int triangleIndex;
        /// <summary>
        /// This field is nullable, so an engine without barycentric data can leave it null.
        /// </summary>
        public Vector3? barycentricCoordinate;
    }

    /// <summary>Something the editor can cast pointer rays into; inactive engines are skipped.</summary>
    public interface IRaycastEngine
    {
        /// <summary>
        /// The controller checks IsActive before every query, so engines do not filter on it
        /// themselves.
        /// </summary>
        bool IsActive { get; }
        void SetActive(bool p_active);
        bool Raycast(Vector3 p_origin, Vector3 p_direction, out UniversalRaycastHit p_hit, float p_maxDistance = float.PositiveInfinity);
        List<UniversalRaycastHit> RaycastAll(Vector3 p_origin, Vector3 p_direction, float p_maxDistance = float.PositiveInfinity);
    }

    /// <summary>Casts a ray into every active engine and merges their hits by distance.</summary>
    public class RaycastController
    {
        /// <summary>
        /// The order of addition decides ties: the earlier engine wins equal distances in Raycast
        /// and comes first in RaycastAll.
        /// </summary>
        private readonly List<IRaycastEngine> m_engines = new List<IRaycastEngine>();

        public IReadOnlyList<IRaycastEngine> Engines => m_engines;

        public void AddEngine(IRaycastEngine p_engine) => m_engines.Add(p_engine);

        /// <summary>The nearest hit over the active engines; false (hit with origin and direction only) when none.</summary>
        public bool Raycast(Ray p_ray, out UniversalRaycastHit p_hit, float p_maxDistance = float.PositiveInfinity)
        {
            // Until an engine hits, distance is 0, so the !found test below is what lets the first
            // hit be taken.
            p_hit = new UniversalRaycastHit { origin = p_ray.origin, direction = p_ray.direction };
            bool found = false;
            foreach (IRaycastEngine engine in m_engines.Where(e => e.IsActive))
            {
                // Example: engine A hits at 5 and engine B at 3, so B's hit is returned. If B also
                // hit at 5, A's hit would stay, because the comparison is strict.
                if (engine.Raycast(p_ray.origin, p_ray.direction, out UniversalRaycastHit hit, p_maxDistance)
                    && (!found || hit.distance < p_hit.distance))
                {
                    p_hit = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>All hits of the active engines, nearest first.</summary>
        public UniversalRaycastHit[] RaycastAll(Ray p_ray, float p_maxDistance = float.PositiveInfinity)
        {
            // OrderBy is stable, so equal distances keep engine order and then each engine's own
            // order. The sort is needed because Physics.RaycastAll returns hits in no guaranteed
            // order.
            return m_engines.Where(e => e.IsActive)
                .SelectMany(e => e.RaycastAll(p_ray.origin, p_ray.direction, p_maxDistance))
                .OrderBy(h => h.distance)
                .ToArray();
        }
    }

    /// <summary>Raycast engine over Unity's physics colliders, filtered by layer mask.</summary>
    public class UnityRaycastEngine : IRaycastEngine
    {
        /// <summary>
        /// These default to Unity's default raycast layers and the global trigger setting until
        /// SetRaycastEngine changes them.
        /// </summary>
        private int m_layerMask = Physics.DefaultRaycastLayers;
        private QueryTriggerInteraction m_queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;

        public bool IsActive { get; private set; } = true;

        public void SetActive(bool p_active) => IsActive = p_active;

        /// <summary>
        /// Both filters are replaced at once. Leaving out the second argument resets triggers to
        /// the global setting.
        /// </summary>
        public void SetRaycastEngine(int p_layerMask, QueryTriggerInteraction p_queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            m_layerMask = p_layerMask;
            m_queryTriggerInteraction = p_queryTriggerInteraction;
        }

        public bool Raycast(Vector3 p_origin, Vector3 p_direction, out UniversalRaycastHit p_hit, float p_maxDistance = float.PositiveInfinity)
        {
            // A miss still returns the origin and direction, matching what the controller fills
            // in.
            p_hit = new UniversalRaycastHit { origin = p_origin, direction = p_direction };
            if (!Physics.Raycast(p_origin, p_direction, out RaycastHit hit, p_maxDistance, m_layerMask, m_queryTriggerInteraction))
                return false;
            p_hit = ToHit(p_origin, p_direction, hit);
            return true;
        }

        public List<UniversalRaycastHit> RaycastAll(Vector3 p_origin, Vector3 p_direction, float p_maxDistance = float.PositiveInfinity)
        {
            return Physics.RaycastAll(new Ray(p_origin, p_direction), p_maxDistance, m_layerMask, m_queryTriggerInteraction)
                .Select(h => ToHit(p_origin, p_direction, h))
                .ToList();
        }

        /// <summary>
        /// Unity's triangleIndex is copied as it is; Unity reports it as -1 when the collider is
        /// not a MeshCollider.
        /// </summary>
        private static UniversalRaycastHit ToHit(Vector3 p_origin, Vector3 p_direction, RaycastHit p_hit) => new UniversalRaycastHit
        {
            origin = p_origin,
            direction = p_direction,
            point = p_hit.point,
            normal = p_hit.normal,
            distance = p_hit.distance,
            transform = p_hit.transform,
            collider = p_hit.collider,
            triangleIndex = p_hit.triangleIndex,
            barycentricCoordinate = p_hit.barycentricCoordinate
        };
    }
}
