// Stands in for UnityEngine.Physics.Raycast: the ray is tested against the world bounds of the
// enabled colliders of active objects (boxes exactly when not rotated, other shapes by their
// box); as in Unity, colliders the ray starts inside are not hit. The nearest hit within
// maxDistance on the mask's layers is returned (RaycastAll: every such hit). The normal is that of
// the box face entered; no triangle is known (triangleIndex -1).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = Hits(origin, direction, maxDistance, layerMask, q).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }
        static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            if (direction == Vector3.zero) yield break;
            var ray = new Ray(origin, direction);
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) continue;
                Bounds b = c.bounds;
                if (b.Contains(origin)) continue;
                if (b.IntersectRay(ray, out float d) && d <= maxDistance)
                {
                    // Entry face: the axis whose slab the ray enters last.
                    int k = -1; float t = float.NegativeInfinity; Vector3 n = Vector3.zero;
                    for (int i = 0; i < 3; i++)
                        if (Math.Abs(ray.direction[i]) >= 1E-12f) { float ti = ((ray.direction[i] > 0f ? b.min[i] : b.max[i]) - origin[i]) / ray.direction[i]; if (ti > t) { t = ti; k = i; } }
                    n[k] = ray.direction[k] > 0f ? -1f : 1f;
                    yield return new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d), normal = n, triangleIndex = -1 };
                }
            }
        }
    }
}
