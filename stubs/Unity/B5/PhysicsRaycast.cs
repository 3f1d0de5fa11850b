// Stands in for UnityEngine.Physics.Raycast: the ray is tested against the world bounds of the
// enabled colliders of active objects (boxes exactly when not rotated, other shapes by their
// box); as in Unity, colliders the ray starts inside are not hit. The nearest hit within
// maxDistance on the mask's layers is returned.
namespace UnityEngine
{
    public static partial class Physics
    {
        static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            if (direction == Vector3.zero) return false;
            var ray = new Ray(origin, direction);
            bool hit = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) continue;
                if (c.bounds.Contains(origin)) continue;
                if (c.bounds.IntersectRay(ray, out float d) && d <= maxDistance && (!hit || d < hitInfo.distance))
                {
                    hit = true;
                    hitInfo = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) };
                }
            }
            return hit;
        }
    }
}
