// Stands in for Unity's built-in primitive meshes (GameObject.CreatePrimitive): cube, sphere, capsule,
// cylinder (revolved profiles), plane and quad, with Unity's sizes; faces wound so normals point out.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 u, Vector3 w)
            {
                int i = v.Count;
                v.Add(c - u - w); v.Add(c + u - w); v.Add(c - u + w); v.Add(c + u + w);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1));
                t.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 });
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        Vector3 w = Vector3.Cross(n, u);
                        Quad(n * 0.5f, u * 0.5f, -w * 0.5f);
                    }
                    break;
                case PrimitiveType.Quad: Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f); break;
                // Unity's built-in plane has the same 10 by 10 extent but is split into a 10 by 10
                // grid of 121 vertices, while this stub builds it as a single quad of four
                // vertices.
                case PrimitiveType.Plane: Quad(Vector3.zero, Vector3.forward * 5f, Vector3.right * 5f); break;
                default:
                    var profile = new List<Vector2>();
                    const int seg = 24, rings = 12;
                    if (type == PrimitiveType.Cylinder) { profile.Add(new Vector2(0, -1)); profile.Add(new Vector2(0.5f, -1)); profile.Add(new Vector2(0.5f, 1)); profile.Add(new Vector2(0, 1)); }
                    else
                    {
                        float half = type == PrimitiveType.Capsule ? 0.5f : 0f;
                        for (int r = 0; r <= rings; r++)
                        {
                            float a = -Mathf.PI / 2f + Mathf.PI * r / rings;
                            profile.Add(new Vector2(0.5f * Mathf.Cos(a), 0.5f * Mathf.Sin(a) + (r < rings / 2 ? -half : r > rings / 2 ? half : 0f)));
                            if (half > 0f && r == rings / 2) profile.Add(new Vector2(0.5f, half));
                        }
                        if (half > 0f) profile[rings / 2] = new Vector2(0.5f, -half);
                    }
                    for (int p = 0; p < profile.Count; p++)
                        for (int s = 0; s <= seg; s++)
                        {
                            float a = 2f * Mathf.PI * s / seg;
                            v.Add(new Vector3(profile[p].x * Mathf.Cos(a), profile[p].y, profile[p].x * Mathf.Sin(a)));
                            uv.Add(new Vector2((float)s / seg, (float)p / (profile.Count - 1)));
                        }
                    for (int p = 0; p + 1 < profile.Count; p++)
                        for (int s = 0; s < seg; s++)
                        {
                            int a = p * (seg + 1) + s, b = a + seg + 1;
                            t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                        }
                    break;
            }
            for (int i = 0; i < t.Count; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                Vector3 outward = type == PrimitiveType.Quad ? Vector3.back : type == PrimitiveType.Plane ? Vector3.up : (a + b + c) / 3f;
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) { int k = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = k; }
            }
            var m = new Mesh { name = type.ToString() };
            // Only positions, one UV channel, normals and bounds are set here, so these primitives
            // have no tangents, unlike Unity's built-in primitive meshes, which come with
            // tangents.
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
