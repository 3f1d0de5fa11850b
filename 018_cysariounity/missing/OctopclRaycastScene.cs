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

        public void addCollider(OctopclTreeCollider collider)
        {
            if (collider != null && !m_colliders.Contains(collider))
                m_colliders.Add(collider);
        }

        public void removeCollider(OctopclTreeCollider collider) => m_colliders.Remove(collider);

        public void cleanColliders() => m_colliders.Clear();

        /// <summary>
        /// The mean distance from up to 100 sampled points to their nearest neighbour, over every
        /// registered cloud; 0 when no cloud holds two points.
        /// </summary>
        public float estimateResolution()
        {
            List<Vector3> points = new List<Vector3>();
            foreach (OctopclTreeCollider collider in m_colliders)
                points.AddRange(WorldPoints(collider));
            if (points.Count < 2)
                return 0f;
            int step = Mathf.Max(1, points.Count / 100);
            float sum = 0f;
            int samples = 0;
            for (int i = 0; i < points.Count; i += step)
            {
                float nearest = float.MaxValue;
                for (int j = 0; j < points.Count; j++)
                    if (j != i)
                        nearest = Mathf.Min(nearest, (points[j] - points[i]).sqrMagnitude);
                sum += Mathf.Sqrt(nearest);
                samples++;
            }
            return sum / samples;
        }

        /// <summary>
        /// The nearest hit point of each registered cloud along the ray, up to maxDistance.
        /// uid is the asking engine's id of this scene.
        /// </summary>
        public List<HitInfo> Raycast(int uid, Vector3 origin, Vector3 direction, float maxDistance)
        {
            List<HitInfo> hits = new List<HitInfo>();
            Vector3 unitDirection = direction.normalized;
            float radius = resolution * 0.5f;
            foreach (OctopclTreeCollider collider in m_colliders)
            {
                if (collider == null || !collider.isActiveAndEnabled)
                    continue;
                HitInfo? nearest = null;
                foreach (Vector3 point in WorldPoints(collider))
                {
                    float along = Vector3.Dot(point - origin, unitDirection);
                    if (along < 0f || along > maxDistance || (nearest.HasValue && along >= nearest.Value.distance))
                        continue;
                    if ((origin + unitDirection * along - point).magnitude <= radius)
                        nearest = new HitInfo { transform = collider.transform, point = point, normal = -unitDirection, distance = along };
                }
                if (nearest.HasValue)
                    hits.Add(nearest.Value);
            }
            return hits;
        }

        private static IEnumerable<Vector3> WorldPoints(OctopclTreeCollider collider)
        {
            OctopclTreeServer tree = collider.GetComponent<OctopclTreeServer>();
            if (tree == null)
                yield break;
            foreach (Vector3 point in tree.points)
                yield return collider.transform.TransformPoint(point);
        }
    }
}
