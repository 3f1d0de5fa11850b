/*
 * Builds the combined mesh from a GameObject hierarchy and keeps read-only data for the source
 * meshes, so that a combined-mesh node uid leads back to its original mesh. The constructor
 * records each MeshFilter's list position by GameObject instance id. It then joins those positions
 * with the instance-id-to-node-uid map returned by CombineAll. Dispose releases the acquired mesh
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace cysario.unity.combinedmesh.demo
{
    public class SerializedData : IDisposable
    {
        private OptimizedCombinedMesh _combined;
        private Dictionary<int, int> _uid_mesh_map;
        private Mesh.MeshDataArray _meshes;
        
        public OptimizedCombinedMesh Combined => _combined;
        
        public SerializedData(GameObject target)
        {
            var gameobject_meshes = new Dictionary<int, int>();
            var meshes = new List<Mesh>();
            
            foreach (var mesh_filter in target.GetComponentsInChildren<MeshFilter>())
            {
                gameobject_meshes[mesh_filter.gameObject.GetInstanceID()] = meshes.Count;
                meshes.Add(mesh_filter.sharedMesh);
            };

            Dictionary<int,int> node_gameobject_map = null;
            (_combined, node_gameobject_map) = OptimizedCombinedMesh.CombineAll(target);
                
            _uid_mesh_map = new Dictionary<int, int>(node_gameobject_map.Count);
            foreach (var (instance_id, node_uid) in node_gameobject_map)
            {
                // An instance id with no MeshFilter gets no entry, so OriginalMesh throws
                // KeyNotFoundException for that uid.
                if (gameobject_meshes.ContainsKey(instance_id))
                {
                    _uid_mesh_map[node_uid] = gameobject_meshes[instance_id];
                }
            }

            _meshes = Mesh.AcquireReadOnlyMeshData(meshes);
        }

        public void Dispose()
        {
            _meshes.Dispose();
        }

        public Mesh.MeshData OriginalMesh(int nodeUid)
        {
            return _meshes[_uid_mesh_map[nodeUid]];
        }
    }
}
