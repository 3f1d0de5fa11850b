// XRTwin's own code, missing from the first commit: the cache of triangle converters of the
// combined (optimised) meshes, one per combined entity, so a raycast hit on a combined mesh can be
// traced back to the original part's triangle.
using System.Collections.Generic;
using cysario.unity.combinedmesh;
using XRTwin.Data;

namespace XRTwin
{
    public class CombinedTriangleConverterService
    {
        private readonly Dictionary<int, OptimizedCombinedMeshTriangleConverter> m_converters = new Dictionary<int, OptimizedCombinedMeshTriangleConverter>();

        public OptimizedCombinedMeshTriangleConverter this[int p_entityId] => m_converters[p_entityId];

        public bool HasConverter(int p_entityId) => m_converters.ContainsKey(p_entityId);

        /// <summary>Builds the converter of the entity's combined mesh (its OptimizedCombinedMesh component).</summary>
        public void CreateConverter(SceneEntity p_entity)
        {
            m_converters[p_entity.Id] = new OptimizedCombinedMeshTriangleConverter(p_entity.ScenePart.GetComponent<OptimizedCombinedMesh>());
        }
    }
}
