using UnityEngine;

namespace GARTATRO.Tools
{
    public static class ApplyTransform
    {
        /// <summary>
        /// Expresses the mesh in another frame: p_matrix maps the mesh's current space to the new
        /// one. Vertices are moved as points, normals by the inverse transpose and tangents as
        /// directions (their handedness kept); the bounds follow the moved vertices. The mesh asset
        /// itself is changed.
        /// </summary>
        public static void ChangeMeshReferential(Mesh p_mesh, Matrix4x4 p_matrix)
        {
            Vector3[] vertices = p_mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = p_matrix.MultiplyPoint3x4(vertices[i]);
            p_mesh.vertices = vertices;

            Matrix4x4 normalMatrix = p_matrix.inverse.transpose;
            Vector3[] normals = p_mesh.normals;
            for (int i = 0; i < normals.Length; i++)
                normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
            p_mesh.normals = normals;

            Vector4[] tangents = p_mesh.tangents;
            for (int i = 0; i < tangents.Length; i++)
            {
                Vector3 t = p_matrix.MultiplyVector(tangents[i]).normalized;
                tangents[i] = new Vector4(t.x, t.y, t.z, tangents[i].w);
            }
            p_mesh.tangents = tangents;

            p_mesh.RecalculateBounds();
        }
    }
}
