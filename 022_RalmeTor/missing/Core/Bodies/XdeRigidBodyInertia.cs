using System.Threading.Tasks;
using UnityEngine;
using cysario.unity.math;
using RalmeTor.Core.Analytic;

namespace RalmeTor.Core
{
    public partial class XdeRigidBody
    {
        /// <summary>
        /// Computes centerOfGravity and momentsOfInertia (about the center of gravity, along the
        /// body's axes) from the body's collision shapes, taken as one solid of uniform density
        /// weighing mass. Shapes of other rigid bodies below this one are not counted. Leaves the
        /// fields as they are when the shapes have no volume. The body's frame is taken without its
        /// scale (metres), as the engine takes its pose.
        /// </summary>
        public Task ComputeDynamicParametersAsync()
        {
            var toBody = Displacement.FromTransformWorld(transform).inverse;
            double volume = 0;
            var first = new double[3];
            var second = new double[3, 3];

            foreach (var collider in GetComponentsInChildren<XdeMeshCollider>())
            {
                if (collider.mesh == null || collider.Body != this)
                    continue;
                Vector3[] vertices = collider.mesh.vertices;
                int[] triangles = collider.mesh.triangles;
                var p = new Vector3[3];
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    for (int k = 0; k < 3; k++)
                        p[k] = toBody * collider.transform.TransformPoint(vertices[triangles[t + k]]);
                    // Signed tetrahedron (origin, p0, p1, p2); closed meshes sum to their volume integrals.
                    double v = Vector3.Dot(p[0], Vector3.Cross(p[1], p[2])) / 6.0;
                    Vector3 s = p[0] + p[1] + p[2];
                    volume += v;
                    for (int i = 0; i < 3; i++)
                    {
                        first[i] += v * s[i] / 4.0;
                        for (int j = 0; j < 3; j++)
                            second[i, j] += v / 20.0 * (p[0][i] * p[0][j] + p[1][i] * p[1][j] + p[2][i] * p[2][j] + s[i] * s[j]);
                    }
                }
            }

            foreach (var sphere in GetComponentsInChildren<XdeSphereCollider>())
            {
                if (sphere.Body != this)
                    continue;
                Vector3 c = toBody * sphere.transform.position;
                Vector3 scale = sphere.transform.lossyScale;
                double r = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                double v = 4.0 / 3.0 * System.Math.PI * r * r * r;
                volume += v;
                for (int i = 0; i < 3; i++)
                {
                    first[i] += v * c[i];
                    for (int j = 0; j < 3; j++)
                        second[i, j] += v * (c[i] * c[j] + (i == j ? r * r / 5.0 : 0));
                }
            }

            if (volume <= 0)
                return Task.CompletedTask;

            var cog = new double[3];
            for (int i = 0; i < 3; i++)
                cog[i] = first[i] / volume;
            // Second moments per unit mass about the center of gravity, then I = trace(C) - C.
            var covariance = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    covariance[i, j] = second[i, j] / volume - cog[i] * cog[j];
            double trace = covariance[0, 0] + covariance[1, 1] + covariance[2, 2];

            centerOfGravity = new Vector3((float)cog[0], (float)cog[1], (float)cog[2]);
            momentsOfInertia = new Vector3(
                (float)(mass * (trace - covariance[0, 0])),
                (float)(mass * (trace - covariance[1, 1])),
                (float)(mass * (trace - covariance[2, 2])));
            return Task.CompletedTask;
        }
    }
}
