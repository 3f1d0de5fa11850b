/*
 * Checks that RaycastController merges hits from several IRaycastEngine instances. TargetsEngine
 * is a fake engine: on any ray it reports fixed targets at fixed distances, filtered by the
 * maximum distance, and it can be switched off through SetActive. The tests check that the nearest
 * hit across active engines wins, that inactive engines are skipped, that RaycastAll comes back
 * sorted, and what a miss returns.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class RaycastTests
    {
        /// <summary>An engine holding fixed targets at given distances along any ray.</summary>
        private class TargetsEngine : IRaycastEngine
        {
            /// <summary>
            /// The ray is ignored; each target's distance alone decides whether and where it is
            /// hit.
            /// </summary>
            private readonly (Transform target, float distance)[] m_targets;
            public TargetsEngine(params (Transform, float)[] p_targets) { m_targets = p_targets; }
            public bool IsActive { get; private set; } = true;
            public void SetActive(bool p_active) => IsActive = p_active;

            public bool Raycast(Vector3 p_origin, Vector3 p_direction, out UniversalRaycastHit p_hit, float p_maxDistance = float.PositiveInfinity)
            {
                List<UniversalRaycastHit> hits = RaycastAll(p_origin, p_direction, p_maxDistance);
                // Sorting and taking the first gives the nearest hit, or a default hit with a null
                // transform when there are none.
                p_hit = hits.OrderBy(h => h.distance).FirstOrDefault();
                return hits.Count > 0;
            }

            /// <summary>
            /// Targets beyond p_maxDistance are dropped, so with a maximum of 5, (far, 9) goes and
            /// (near, 4) stays. The list keeps declaration order and is not sorted.
            /// </summary>
            public List<UniversalRaycastHit> RaycastAll(Vector3 p_origin, Vector3 p_direction, float p_maxDistance = float.PositiveInfinity) =>
                m_targets.Where(t => t.distance <= p_maxDistance)
                    .Select(t => new UniversalRaycastHit { origin = p_origin, direction = p_direction, transform = t.target, distance = t.distance })
                    .ToList();
        }

        [Fact]
        public void ControllerReturnsTheNearestHitOfTheActiveEngines()
        {
            var near = new GameObject("near").transform;
            var far = new GameObject("far").transform;
            var nearer = new GameObject("nearer").transform;
            var controller = new RaycastController();
            var pointCloud = new TargetsEngine((nearer, 1f));
            // This engine lists far before near, so the sorting checked below must come from the
            // controller.
            controller.AddEngine(new TargetsEngine((far, 9f), (near, 4f)));
            controller.AddEngine(pointCloud);
            var ray = new Ray(Vector3.zero, Vector3.forward);

            Assert.True(controller.Raycast(ray, out UniversalRaycastHit hit));
            // nearer at 1 beats near at 4 even though it comes from the engine added second.
            Assert.Same(nearer, hit.transform);

            // Once deactivated, the engine is skipped, so near at 4 becomes the closest hit.
            pointCloud.SetActive(false);
            Assert.True(controller.Raycast(ray, out hit));
            Assert.Same(near, hit.transform);
            // near comes before far despite the engine's own order, so RaycastAll sorts by
            // distance.
            Assert.Equal(new[] { near, far }, controller.RaycastAll(ray).Select(h => h.transform));
        }

        [Fact]
        public void MissReturnsFalseWithTheRayInTheHit()
        {
            var controller = new RaycastController();
            controller.AddEngine(new TargetsEngine());
            var ray = new Ray(Vector3.one, Vector3.up);

            Assert.False(controller.Raycast(ray, out UniversalRaycastHit hit));
            // Even on a miss, the hit carries the ray's origin while its transform stays null.
            Assert.Equal(Vector3.one, hit.origin);
            Assert.Null(hit.transform);
        }
    }
}
