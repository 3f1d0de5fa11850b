/*
 * Adds a MeshCollider to objects whose mesh is made of triangles. The mesh comes either from a
 * MeshFilter array or from the ScenePart of scene entities. Both entry points go through
 * AddMeshCollider, which skips null filters, objects that already have a MeshCollider, and meshes
 * whose first submesh is not triangles. It warns instead of adding a collider when the mesh has no
 * vertices.
 */
using System.Collections.Generic;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin.Utilities
{
    public class InteractionUtils
    {
        /// <summary>
        /// Create mesh collider
        /// </summary>
        /// <param name="p_meshes">Mesh filters used to get the mesh</param>
        public static void CreateMeshCollider(MeshFilter[] p_meshes)
        {
            foreach (MeshFilter mesh in p_meshes)
            {
                AddMeshCollider(mesh);
            }
        }

        public static void CreateMeshCollider(IEnumerable<SceneEntity> p_entities)
        {
            foreach (var l_entity in p_entities)
            {
                // Entities without a ScenePart, or whose part has no MeshFilter, are silently
                // skipped.
                if (l_entity.ScenePart)
                {
                    MeshFilter l_facetMesh = l_entity.ScenePart.GetComponent<MeshFilter>();
                    if (l_facetMesh)
                    {
                        AddMeshCollider(l_facetMesh);
                    }
                }
            }
        }

        private static void AddMeshCollider(MeshFilter p_meshFilter)
        {
            // Only submesh 0's topology is checked, so line-only meshes get no collider.
            if (p_meshFilter != null &&
                p_meshFilter.GetComponent<MeshCollider>() == null && // HullMesh now has Meshcollider
                p_meshFilter.sharedMesh.GetTopology(0) == MeshTopology.Triangles) // Don't perform Raycasting on the lines
            {
                // An empty triangle mesh gets a warning and no collider.
                if (p_meshFilter.sharedMesh.vertexCount == 0)
                {
                    Debug.LogWarning("Mesh " + p_meshFilter.sharedMesh.name + " has no vertice. Consider removing its MeshFilter or MeshRenderer.");
                    return;
                }

                p_meshFilter.gameObject.AddComponent<MeshCollider>();
            }
        }
    }
}
