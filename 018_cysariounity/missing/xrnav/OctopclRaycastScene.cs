// cysario's point-cloud raycast scene, missing from the first commit: the point clouds whose
// colliders are registered here can be hit by a ray (XRTwin's OctopclRaycastEngine asks it), a
// point counting as hit when it lies within half the resolution of the ray.
using System.Collections.Generic;
using UnityEngine;

namespace cysario.unity
{
    public class OctopclRaycastScene : MonoBehaviour
    {
        /// <summary>One hit point of a cloud: its object, world position, the facing normal and the distance along the ray.</summary>
        public struct HitInfo
        {
            public Transform transform;
            public Vector3 point;
            public Vector3 normal;
            public float distance;
        }

        /// <summary>The spacing of the points: a point within half of it from a ray is hit.</summary>
        public float resolution = 0.1f;

        private readonly List<OctopclTreeCollider> m_colliders = new List<OctopclTreeCollider>();

        public void addCollider(OctopclTreeCollider p_collider)
        {
            if (p_collider != null && !m_colliders.Contains(p_collider))
                m_colliders.Add(p_collider);
        }

        public void removeCollider(OctopclTreeCollider p_collider) => m_colliders.Remove(p_collider);

        public void cleanColliders() => m_colliders.Clear();

        /// <summary>
        /// The mean distance from up to 100 sampled points to their nearest neighbour, over every
        /// registered cloud; 0 when no cloud holds two points.
        /// </summary>
        public float estimateResolution()
        {
            List<Vector3> l_points = new List<Vector3>();
            foreach (OctopclTreeCollider l_collider in m_colliders)
                l_points.AddRange(WorldPoints(l_collider));
            if (l_points.Count < 2)
                return 0f;
            int l_step = Mathf.Max(1, l_points.Count / 100);
            float l_sum = 0f;
            int l_samples = 0;
            for (int l_i = 0; l_i < l_points.Count; l_i += l_step)
            {
                float l_nearest = float.MaxValue;
                for (int l_j = 0; l_j < l_points.Count; l_j++)
                    if (l_j != l_i)
                        l_nearest = Mathf.Min(l_nearest, (l_points[l_j] - l_points[l_i]).sqrMagnitude);
                l_sum += Mathf.Sqrt(l_nearest);
                l_samples++;
            }
            return l_sum / l_samples;
        }

        /// <summary>
        /// The nearest hit point of each registered cloud along the ray, up to p_maxDistance.
        /// p_uid is the asking engine's id of this scene.
        /// </summary>
        public List<HitInfo> Raycast(int p_uid, Vector3 p_origin, Vector3 p_direction, float p_maxDistance)
        {
            List<HitInfo> l_hits = new List<HitInfo>();
            Vector3 l_direction = p_direction.normalized;
            float l_radius = resolution * 0.5f;
            foreach (OctopclTreeCollider l_collider in m_colliders)
            {
                if (l_collider == null || !l_collider.isActiveAndEnabled)
                    continue;
                HitInfo? l_nearest = null;
                foreach (Vector3 l_point in WorldPoints(l_collider))
                {
                    float l_along = Vector3.Dot(l_point - p_origin, l_direction);
                    if (l_along < 0f || l_along > p_maxDistance || (l_nearest.HasValue && l_along >= l_nearest.Value.distance))
                        continue;
                    if ((p_origin + l_direction * l_along - l_point).magnitude <= l_radius)
                        l_nearest = new HitInfo { transform = l_collider.transform, point = l_point, normal = -l_direction, distance = l_along };
                }
                if (l_nearest.HasValue)
                    l_hits.Add(l_nearest.Value);
            }
            return l_hits;
        }

        private static IEnumerable<Vector3> WorldPoints(OctopclTreeCollider p_collider)
        {
            OctopclTreeServer l_tree = p_collider.GetComponent<OctopclTreeServer>();
            if (l_tree == null)
                yield break;
            foreach (Vector3 l_point in l_tree.points)
                yield return p_collider.transform.TransformPoint(l_point);
        }
    }
}
