/*
 * Maps a triangle index reported by a raycast on the optimized combined mesh back to the matching
 * triangle index in the source mesh. The constructor fills two arrays indexed by submesh id: where
 * each submesh's first triangle sits in its material branch of the combined mesh, and where it
 * sits in the original node's mesh. Conversion moves an index from the first start to the second.
 */
using System;

namespace cysario.unity.combinedmesh
{
    public class OptimizedCombinedMeshTriangleConverter
    {
        private OptimizedCombinedMesh _comb;
        private int[] _comb_submesh_offsets;
        private int[] _original_submesh_offsets;

        
        /// <summary>
        /// Initializes the converter to convert triangle ids found by the raycast on the combined mesh.
        /// </summary>
        public OptimizedCombinedMeshTriangleConverter(OptimizedCombinedMesh comb)
        {
            _comb = comb;
            
            var nodes = _comb.Nodes;
            var submeshes = _comb.SubMeshes;

            _comb_submesh_offsets = new int[submeshes.Count];
            _original_submesh_offsets = new int[submeshes.Count];
            
            // One fewer than the root node's child count; each index below names a material
            // branch.
            var branch_count = nodes[0].childrenIds.Count - 1;

            for (int i = 0; i < branch_count; i++)
            {
                var node_id = _comb.GetMaterialBranchNode(i).childrenIds[0];

                // Restarts for each branch, so offsets count from the branch start, in pre-order
                // traversal order, at three indices per triangle.
                var triangle_count = 0;
                OptimizedCombinedMesh.PreOrderTraversal(nodes, node_id, node =>
                {
                    foreach (var submesh_id in node.subMeshIds)
                    {
                        var submesh = submeshes[submesh_id];
                        _comb_submesh_offsets[submesh.id] = triangle_count;
                        triangle_count += submesh.indexCount / 3;
                    }
                });
            }
            
            var counter = new int[branch_count];

            void ResetCounter() => Array.Clear(counter, 0, counter.Length);
            var it = new OptimizedCombinedMesh.Iterator(_comb);
            CombinedMesh.Node[] node_path;
            while ((node_path = it.Next()) != null)
            {
                var node_ids = node_path[0].subMeshIds;
                if (node_ids.Count == 0)
                {
                    continue;
                }
                // Cleared for each path. The first entry's submesh ids are read as material ids,
                // and each repeat of a material takes the next submesh of leaf node_path[1 +
                // material_id].
                ResetCounter();
                var submesh_offset = 0;
                foreach (var material_id in node_ids)
                {
                    var leaf = node_path[1 + material_id];
                    var leaf_submesh_idx = counter[material_id]++;
                    var leaf_submesh = submeshes[leaf.subMeshIds[leaf_submesh_idx]];
                    _original_submesh_offsets[leaf_submesh.id] = submesh_offset;
                    submesh_offset += leaf_submesh.indexCount / 3;
                }
            }
        }

        /// <summary>
        /// Converts the triangle id found by the raycast on the combined mesh to triangle id on the original mesh.
        /// The submesh id and node uid are identical in both meshes.
        /// </summary>
        /// <returns>The triangle id on the original mesh.</returns>
        public int ConvertTriangleToOriginal(int node_id, int submesh_id, int primitive_id)
        {
            if (_comb == null)
            {
                throw new Exception("OptimizedCombinedMeshTriangleConverter not initialized.");
            }
            // Example: triangle 125 in a submesh that starts at 120 in the combined branch and at
            // 40 in the original mesh gives 125 - 120 + 40 = 45.
            return primitive_id - _comb_submesh_offsets[submesh_id] 
                                + _original_submesh_offsets[submesh_id];
        }
    }
}
