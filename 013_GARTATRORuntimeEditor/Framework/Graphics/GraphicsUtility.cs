using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Meshes and sizing for screen-constant editor graphics (measure lines and cones).</summary>
    public static class GraphicsUtility
    {
        /// <summary>Fraction of the view height one unit of a screen-constant graphic covers.</summary>
        private const float SCREEN_FRACTION = 0.05f;

        /// <summary>
        /// Scale that gives a unit-sized graphic at p_position the same on-screen size wherever it
        /// is: SCREEN_FRACTION of the visible height at that depth (the orthographic height for an
        /// orthographic camera).
        /// </summary>
        public static float GetScreenScale(Vector3 p_position, Camera p_camera)
        {
            float viewHeight;
            if (p_camera.orthographic)
            {
                viewHeight = 2f * p_camera.orthographicSize;
            }
            else
            {
                Transform camera = p_camera.transform;
                float depth = Vector3.Dot(p_position - camera.position, camera.forward);
                viewHeight = 2f * Mathf.Abs(depth) * Mathf.Tan(p_camera.fieldOfView * Mathf.Deg2Rad / 2f);
            }
            return viewHeight * SCREEN_FRACTION;
        }

        /// <summary>
        /// A cone along +Y with its apex at the origin and a base of radius p_scale / 2 at
        /// y = -p_scale, coloured p_color (12 sides, closed base).
        /// </summary>
        public static Mesh CreateCone(Color p_color, float p_scale)
        {
            const int SIDES = 12;
            var vertices = new List<Vector3> { Vector3.zero, new Vector3(0f, -p_scale, 0f) };
            for (int i = 0; i < SIDES; i++)
            {
                float angle = 2f * Mathf.PI * i / SIDES;
                vertices.Add(new Vector3(Mathf.Cos(angle) * p_scale / 2f, -p_scale, Mathf.Sin(angle) * p_scale / 2f));
            }
            var triangles = new List<int>();
            for (int i = 0; i < SIDES; i++)
            {
                int a = 2 + i, b = 2 + (i + 1) % SIDES;
                triangles.AddRange(new[] { 0, b, a });
                triangles.AddRange(new[] { 1, a, b });
            }
            var colors = new Color[vertices.Count];
            for (int i = 0; i < colors.Length; i++)
                colors[i] = p_color;
            var mesh = new Mesh { name = "Cone" };
            mesh.SetVertices(vertices);
            mesh.colors = colors;
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>A line mesh from the origin to (1, 0, 0).</summary>
        public static Mesh CreateLineMesh()
        {
            var mesh = new Mesh { name = "Line" };
            mesh.vertices = new[] { Vector3.zero, Vector3.right };
            mesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);
            return mesh;
        }

        public static void DrawMesh(CommandBuffer p_buffer, Mesh p_mesh, Matrix4x4 p_matrix, Material p_material, MaterialPropertyBlock p_properties)
        {
            p_buffer.DrawMesh(p_mesh, p_matrix, p_material, 0, 0, p_properties);
        }
    }
}
