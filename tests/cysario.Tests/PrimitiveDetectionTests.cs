using System;
using System.Linq;
using cysario.unity;
using UnityEngine;
using Xunit;

// Extract finds and replaces the scene's "planes" and "cylinders" roots, which other tests look for.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cysario.Tests
{
    /// <summary>Point-cloud primitive detection (018) on a local tree.</summary>
    public class PrimitiveDetectionTests
    {
        [Fact]
        public void AFloorAndAPoleGiveOnePlaneAndOneCylinderAndScatteredPointsNone()
        {
            // A 4 m x 4 m floor at y = 0, a pole of radius 0.25 m and height 2 m standing on it at
            // x = z = 1, each point off by up to 1 cm, and 50 stray points.
            var random = new System.Random(7);
            Func<float, float> noise = size => (float)(random.NextDouble() * 2 - 1) * size;
            var cloud = new GameObject("cloud");
            var tree = cloud.AddComponent<OctopclTree>();
            for (int i = 0; i < 2500; i++)
                tree.points.Add(new Vector3(noise(2), noise(0.01f), noise(2)));
            for (int i = 0; i < 1200; i++)
            {
                float angle = noise(Mathf.PI), radius = 0.25f + noise(0.01f);
                tree.points.Add(new Vector3(1 + radius * Mathf.Cos(angle), 1 + noise(1), 1 + radius * Mathf.Sin(angle)));
            }
            for (int i = 0; i < 50; i++)
                tree.points.Add(new Vector3(noise(2), 1 + noise(1), noise(2)));
            var detection = cloud.AddComponent<OctopclPrimitiveDetection>();
            detection.pointcloud = tree;
            detection.primitive_to_detect = OctopclPrimitiveDetection.PRIMITIVE_TYPE.PlaneAndCylinder;

            detection.Extract();

            Transform planes = GameObject.Find("planes").transform, cylinders = GameObject.Find("cylinders").transform;
            Assert.Equal(1, planes.childCount);
            Assert.Equal(1, cylinders.childCount);
            Mesh plane = planes.GetChild(0).GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = plane.vertices;
            int[] t = plane.triangles;
            Assert.All(v, p => Assert.InRange(p.y, -0.02f, 0.02f));
            float area = Enumerable.Range(0, t.Length / 3).Sum(k => Vector3.Cross(v[t[3 * k + 1]] - v[t[3 * k]], v[t[3 * k + 2]] - v[t[3 * k]]).magnitude / 2);
            Assert.InRange(area, 15.2f, 16.1f);
            Vector3[] tube = cylinders.GetChild(0).GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.All(tube, p => Assert.InRange(new Vector2(p.x - 1, p.z - 1).magnitude, 0.23f, 0.27f));
            Assert.InRange(tube.Min(p => p.y), 0f, 0.3f);
            Assert.InRange(tube.Max(p => p.y), 1.9f, 2.05f);

            // The same number of points scattered through the same space: the earlier roots go and no
            // primitive is found.
            tree.points = tree.points.Select(p => new Vector3(noise(2), 1 + noise(1), noise(2))).ToList();
            detection.Extract();

            Assert.Null(GameObject.Find("planes"));
            Assert.Null(GameObject.Find("cylinders"));
        }

        [Fact]
        public void AFlatRimOfMoreThan65535CornersGivesAPlaneMeshWithAllOfThem()
        {
            // Points on whole units (exact as floats) round the rim of a flat disc, each a corner of its
            // outline: the sums of the coprime steps of length up to 186, taken in order of direction.
            var steps = (from a in Enumerable.Range(-186, 373) from b in Enumerable.Range(-186, 373)
                         where a * a + b * b <= 186 * 186 && Gcd(a, b) == 1 orderby Math.Atan2(b, a) select new Vector3(a, 0, b)).ToList();
            var tree = new GameObject("rim").AddComponent<OctopclTree>();
            Vector3 corner = Vector3.zero;
            foreach (Vector3 step in steps) tree.points.Add(corner += step);
            var detection = tree.gameObject.AddComponent<OctopclPrimitiveDetection>();
            detection.pointcloud = tree;

            detection.Extract();

            Assert.True(steps.Count > 65535);
            Assert.Equal(steps.Count, GameObject.Find("planes").transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh.vertexCount);
        }

        static int Gcd(int a, int b) => b == 0 ? Math.Abs(a) : Gcd(b, a % b);
    }
}
