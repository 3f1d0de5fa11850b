/*
 * Rebuilds a Unity hierarchy so that every mesh is either passed through VertexWelder.Weld or
 * expanded so that each index gets its own vertex. Both public entry points convert the root
 * GameObject to a GeoNode tree plus a material map. They then walk that tree recursively,
 * replacing each node's mesh, and build a new GameObject from the modified tree using the same
 * material map. The count returned through the out parameter is the number of nodes that carried a
 * mesh, whether or not that mesh changed.
 */
using System;
using UnityEngine;
using EvteTix.GeoCore;
using EvteTix.MeshOptimization;
using static EvteTix.GeoCore.GeoAttributeExtensions;

namespace EvteTix.Unity
{
    public static class SceneWeldUtils
    {
        public static GameObject WeldGameObject(GameObject p_root, out int p_meshCount)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot weld null GameObject");
            }

            // The material map from this conversion is kept and handed back to GeoNodeConverter so
            // that the rebuilt objects keep their materials.
            var geoNode = GameObjectConverter.GameObjectToGeoNode(
                p_root,
                out var materialMap);

            // Reset before the walk because the recursive helper only ever increments it.
            p_meshCount = 0;
            ApplyWeld(geoNode, ref p_meshCount);

            Debug.Log($"[EvteTix] Weld: processed {p_meshCount} meshes");

            return GeoNodeConverter.GeoNodeToGameObject(geoNode, materialMap);
        }

        public static GameObject UnweldGameObject(GameObject p_root, out int p_meshCount)
        {
            if (p_root == null)
            {
                throw new ConversionException(
                    "Root GameObject is null",
                    "Cannot unweld null GameObject");
            }

            var geoNode = GameObjectConverter.GameObjectToGeoNode(
                p_root,
                out var materialMap);

            p_meshCount = 0;
            ApplyUnweld(geoNode, ref p_meshCount);

            Debug.Log($"[EvteTix] Unweld: processed {p_meshCount} meshes");

            return GeoNodeConverter.GeoNodeToGameObject(geoNode, materialMap);
        }

        /// <summary>
        /// Depth-first, with each parent handled before its children; the mesh is replaced in place
        /// on the node, and the recursion depth equals the hierarchy depth.
        /// </summary>
        private static void ApplyWeld(GeoNode p_node, ref int p_count)
        {
            if (p_node.Mesh != null)
            {
                p_node.Mesh = VertexWelder.Weld(p_node.Mesh);
                p_count++;
            }
            foreach (var child in p_node.Children)
                ApplyWeld(child, ref p_count);
        }

        private static void ApplyUnweld(GeoNode p_node, ref int p_count)
        {
            if (p_node.Mesh != null)
            {
                p_node.Mesh = UnweldGeoMesh(p_node.Mesh);
                p_count++;
            }
            foreach (var child in p_node.Children)
                ApplyUnweld(child, ref p_count);
        }

        private static GeoMesh UnweldGeoMesh(GeoMesh p_mesh)
        {
            // A mesh without positions or indices comes back as the same instance, yet the caller
            // still counts it as processed.
            if (p_mesh.Positions == null || p_mesh.Indices == null || p_mesh.Indices.Length == 0)
                return p_mesh;

            // Each index becomes one output vertex, so indices [0,1,2,2,1,3] give six vertices, or
            // 18 floats at arity 3, and the shared vertices 1 and 2 are each stored twice.
            int expandedCount = p_mesh.Indices.Length;

            var newPositions = new float[expandedCount * p_mesh.Positions.Arity];
            ExpandAttribute(p_mesh.Positions.AsSpan(), p_mesh.Positions.Arity, p_mesh.Indices, newPositions);

            float[] newNormals = null;
            if (p_mesh.Normals != null)
            {
                newNormals = new float[expandedCount * p_mesh.Normals.Arity];
                ExpandAttribute(p_mesh.Normals.AsSpan(), p_mesh.Normals.Arity, p_mesh.Indices, newNormals);
            }

            float[] newTexCoords0 = null;
            if (p_mesh.TexCoords0 != null)
            {
                newTexCoords0 = new float[expandedCount * p_mesh.TexCoords0.Arity];
                ExpandAttribute(p_mesh.TexCoords0.AsSpan(), p_mesh.TexCoords0.Arity, p_mesh.Indices, newTexCoords0);
            }

            float[] newTexCoords1 = null;
            if (p_mesh.TexCoords1 != null)
            {
                newTexCoords1 = new float[expandedCount * p_mesh.TexCoords1.Arity];
                ExpandAttribute(p_mesh.TexCoords1.AsSpan(), p_mesh.TexCoords1.Arity, p_mesh.Indices, newTexCoords1);
            }

            float[] newTangents = null;
            if (p_mesh.Tangents != null)
            {
                newTangents = new float[expandedCount * p_mesh.Tangents.Arity];
                ExpandAttribute(p_mesh.Tangents.AsSpan(), p_mesh.Tangents.Arity, p_mesh.Indices, newTangents);
            }

            // After expansion the index buffer is simply 0..n-1, which keeps the original triangle
            // order; material and mode are copied over unchanged.
            var newIndices = new int[expandedCount];
            for (int i = 0; i < expandedCount; i++)
                newIndices[i] = i;

            return new GeoMesh
            {
                Positions  = new GeoAttribute<float>(newPositions, p_mesh.Positions.Arity),
                Normals    = newNormals    != null ? new GeoAttribute<float>(newNormals,    p_mesh.Normals.Arity)    : null,
                TexCoords0 = newTexCoords0 != null ? new GeoAttribute<float>(newTexCoords0, p_mesh.TexCoords0.Arity) : null,
                TexCoords1 = newTexCoords1 != null ? new GeoAttribute<float>(newTexCoords1, p_mesh.TexCoords1.Arity) : null,
                Tangents   = newTangents   != null ? new GeoAttribute<float>(newTangents,   p_mesh.Tangents.Arity)   : null,
                Indices    = newIndices,
                Material   = p_mesh.Material,
                Mode       = p_mesh.Mode
            };
        }

        /// <summary>
        /// Gathers the arity-wide record at each index into consecutive slots of p_dst: with arity
        /// 2 and index 5, source floats 10 and 11 land at 2i and 2i+1. Any index at or past the
        /// source vertex count throws, and p_dst must hold at least the index count times the arity
        /// in floats.
        /// </summary>
        private static void ExpandAttribute(
            ReadOnlySpan<float> p_src,
            int p_arity,
            int[] p_indices,
            float[] p_dst)
        {
            for (int i = 0; i < p_indices.Length; i++)
            {
                int srcBase = p_indices[i] * p_arity;
                int dstBase = i * p_arity;
                for (int k = 0; k < p_arity; k++)
                    p_dst[dstBase + k] = p_src[srcBase + k];
            }
        }
    }
}
