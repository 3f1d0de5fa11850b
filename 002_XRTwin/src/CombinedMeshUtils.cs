/*
 * Finds subtrees of an entity hierarchy whose meshes can be merged, and prepares merged results.
 * SeekCombinable and SeekCombinable_BruteForce each walk breadth-first from the root or its
 * children and return subtree roots chosen or filtered by CanCombine. CanCombine accepts a subtree
 * only if it holds only NODE and MODEL entities, has at least MIN_MODEL_REQUIRED models, is not
 * already combined, has no web-service feature below it and fits the device buffer limit.
 * DistributeScenePart later walks a combined subtree, binds each entity to its node's GameObject
 * through a uid map and batches scene-part updates per entity manager. SanitizeMesh and
 * BuildScenePartToEntity are standalone helpers.
 */
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor.ModelView;
using UnityEngine;
using UnityEngine.Rendering;
using RalmeTor.Core;
using XRTwin.Data;

namespace XRTwin
{
    public static class CombinedMeshUtils
    {
        /// <summary>
        /// A candidate subtree must hold at least this many MODEL entities, counting the subtree
        /// root; CanCombine does the counting.
        /// </summary>
        public const int MIN_MODEL_REQUIRED = 2;

        /// <summary>
        /// Works in two passes. A breadth-first walk first marks each entity that is neither NODE
        /// nor MODEL as non-combinable, along with all its ancestors below p_root, and it collects
        /// every NODE or MODEL leaf. Each leaf then climbs its parents until the next parent is
        /// marked or is p_root, and the entity it reaches becomes a candidate. The HashSet merges
        /// leaves that reach the same candidate, and no climb goes higher than a direct child of
        /// p_root.
        /// </summary>
        public static List<Entity> SeekCombinable(Entity p_root, bool p_excludeRoot = true)
        {
            HashSet<Entity> l_nonCombinables = new HashSet<Entity>();
            List<Entity> l_combinables = new List<Entity>();
            Queue<Entity> l_searchQueue = new Queue<Entity>();

            if (p_excludeRoot)
            {
                foreach (Entity l_child in p_root.Children)
                    l_searchQueue.Enqueue(l_child);
            }
            else
                l_searchQueue.Enqueue(p_root);

            while (l_searchQueue.Count > 0)
            {
                Entity l_current = l_searchQueue.Dequeue();

                bool l_localCombinable = IsLocalCombinable(l_current);

                if (!l_localCombinable)
                {
                    l_nonCombinables.Add(l_current);
                    // When p_excludeRoot is false the failing entity can be p_root itself, which
                    // has no ancestors below the root to mark.
                    if (l_current != p_root)
                    {
                        for (Entity l_ancestor = l_current.Parent; l_ancestor != p_root; l_ancestor = l_ancestor.Parent)
                            l_nonCombinables.Add(l_ancestor);
                    }
                }

                // Children are queued even below a non-combinable entity, so combinable groups
                // deeper inside it are still found; only leaves start a climb.
                if (l_current.HasChildren)
                {
                    foreach (Entity l_child in l_current.Children)
                        l_searchQueue.Enqueue(l_child);
                }
                else if (l_localCombinable)
                    l_combinables.Add(l_current);
            }

            // Example: root R has child A holding models M1 and M2, and child B holding model M3
            // and an entity X of another type. X marks B, so M1 and M2 climb to A while M3 stops
            // at itself, giving {A, M3}. CanCombine then drops M3, which has only one model.
            HashSet<Entity> l_roots = new HashSet<Entity>();

            foreach (Entity l_combinable in l_combinables)
            {
                Entity l_currentRoot = l_combinable;
                Entity l_currentParent = l_currentRoot.Parent;

                while (!l_nonCombinables.Contains(l_currentParent) && l_currentParent != p_root)
                {
                    l_currentRoot = l_currentParent;
                    l_currentParent = l_currentRoot.Parent;
                }

                l_roots.Add(l_currentRoot);
            }

            // Climbing already keeps non-NODE/MODEL entities out of each candidate's subtree, so
            // this filter decides on model count, the combined flag, web-service features and
            // buffer size.
            return l_roots.Where((Entity p_entity) => { return CanCombine(p_entity as SceneEntity); }).ToList();
        }

        /// <summary>
        /// On each branch, the highest entity that passes CanCombine is taken and its descendants
        /// are skipped; a failing entity has its children examined instead. Every test walks the
        /// whole subtree again, so deep hierarchies cost more here than in SeekCombinable.
        /// </summary>
        public static List<Entity> SeekCombinable_BruteForce(Entity p_root, bool p_excludeRoot = true)
        {
            Queue<Entity> l_searchQueue = new Queue<Entity>();

            if (p_excludeRoot)
            {
                foreach (Entity l_child in p_root.Children)
                    l_searchQueue.Enqueue(l_child);
            }
            else
                l_searchQueue.Enqueue(p_root);

            List<Entity> l_combinables = new List<Entity>();

            while (l_searchQueue.Count > 0)
            {
                Entity l_current = l_searchQueue.Dequeue();
                if (CanCombine(l_current as SceneEntity))
                    l_combinables.Add(l_current);
                else
                {
                    foreach (Entity l_child in l_current.Children)
                        l_searchQueue.Enqueue(l_child);
                }
            }

            return l_combinables;
        }

        /// <summary>
        /// Walks the subtree breadth-first, p_entity included, and stops at the first entity that
        /// is neither NODE nor MODEL; the model count matters only when that never happens.
        /// </summary>
        public static bool CanCombine(SceneEntity p_entity)
        {
            bool l_hierarchyValid = true;
            int l_modelCount = 0;
            Queue<Entity> l_searchQueue = new Queue<Entity>();

            l_searchQueue.Enqueue(p_entity);

            while (l_searchQueue.Count > 0)
            {
                Entity l_current = l_searchQueue.Dequeue();

                if (!IsLocalCombinable(l_current))
                {
                    l_hierarchyValid = false;
                    break;
                }
                else if (l_current.EntityType == EntityType.MODEL)
                    l_modelCount++;

                foreach (Entity l_child in l_current.Children)
                    l_searchQueue.Enqueue(l_child);
            }


            // Example: a NODE with two MODEL children counts 2 and passes, while a lone MODEL
            // counts 1 and fails.
            bool l_hasEnoughModels = l_modelCount >= CombinedMeshUtils.MIN_MODEL_REQUIRED;
            bool l_isCombined = p_entity.IsCombined;
            bool l_containsWsf = HierarchyRuleFactory.HasDescendantWithFeature(p_entity, WebserviceController.WSFeatures);

            // Because && short-circuits, the size check runs last and only when the earlier
            // conditions hold; it gathers every MeshFilter below the entity.
            return l_hierarchyValid & l_hasEnoughModels && !l_isCombined && !l_containsWsf && !IsExceedingSize(p_entity);
        }

        /// <summary>
        /// Estimates buffer sizes at 12 bytes per vertex and sizeof(int) bytes per index across all
        /// submeshes, and compares each total with SystemInfo.maxGraphicsBufferSize. The sums use
        /// long so that large scenes do not overflow. GetComponentsInChildren skips inactive
        /// objects by default, so only active MeshFilters count. Example: 3,000,000 vertices give
        /// 36,000,000 bytes, which exceed the limit only on a device reporting less.
        /// </summary>
        public static bool IsExceedingSize(SceneEntity p_entity)
        {
            MeshFilter[] l_meshFilters = p_entity.ScenePart.GetComponentsInChildren<MeshFilter>();

            long l_vertexBufferSize = 0;
            long l_indexBufferSize = 0;

            foreach(MeshFilter l_meshFilter in l_meshFilters)
            {
                l_vertexBufferSize += l_meshFilter.sharedMesh.vertexCount;

                for (int i = 0; i < l_meshFilter.sharedMesh.subMeshCount; i++)
                    l_indexBufferSize += l_meshFilter.sharedMesh.GetIndexCount(i);
            }

            return l_vertexBufferSize * 12 > SystemInfo.maxGraphicsBufferSize || l_indexBufferSize * sizeof(int) > SystemInfo.maxGraphicsBufferSize;
        }

        /// <summary>
        /// Drops empty submeshes and keeps the materials aligned with the submeshes that remain.
        /// Only the first min(material count, submesh count) submeshes are considered, so surplus
        /// submeshes or materials also go. Example: index counts [6, 0, 12] with materials [A, B,
        /// C, D] keep submeshes 0 and 2 with materials A and C. The edit changes sharedMesh and
        /// sharedMaterials, so every user of those assets sees it, and the method returns true in
        /// every case.
        /// </summary>
        public static bool SanitizeMesh(MeshFilter p_meshFilter, MeshRenderer p_meshRenderer)
        {
            int l_subMeshCount = p_meshFilter.sharedMesh.subMeshCount;
            int l_materialCount = Mathf.Min(p_meshRenderer.sharedMaterials.Length, l_subMeshCount);
            int l_newSubMeshCount = 0;
            List<SubMeshDescriptor> l_filteredSubMeshes = new List<SubMeshDescriptor>();
            List<Material> l_newMaterials = new List<Material>();

            for (int i = 0; i < l_materialCount; i++)
            {
                SubMeshDescriptor l_subMesh = p_meshFilter.sharedMesh.GetSubMesh(i);
                if (l_subMesh.indexCount > 0)
                {
                    l_filteredSubMeshes.Add(l_subMesh);
                    l_newSubMeshCount++;
                    l_newMaterials.Add(p_meshRenderer.sharedMaterials[i]);
                }
            }

            // Bounds are left alone because removing submeshes does not change the vertex buffer.
            p_meshFilter.sharedMesh.SetSubMeshes(l_filteredSubMeshes, MeshUpdateFlags.DontRecalculateBounds);
            p_meshRenderer.sharedMaterials = l_newMaterials.ToArray();

            return true;
        }

        /// <summary>
        /// Keys each entity by its ScenePart's instance id so that a GameObject can be traced back
        /// to its entity. Entities without a ScenePart are skipped, and if two entities share one
        /// ScenePart, Dictionary.Add throws ArgumentException.
        /// </summary>
        public static Dictionary<int, SceneEntity> BuildScenePartToEntity(IEnumerable<SceneEntity> p_entities)
        {
            Dictionary<int, SceneEntity> l_scenPartToEntityMap = new Dictionary<int, SceneEntity>();
            foreach (SceneEntity l_entity in p_entities)
            {
                if (l_entity.ScenePart != null)
                    l_scenPartToEntityMap.Add(l_entity.ScenePart.GetInstanceID(), l_entity);
            }

            return l_scenPartToEntityMap;
        }

        /// <summary>
        /// Walks the subtree depth-first from p_entity and rebinds each entity to its node's
        /// GameObject. The entity Id gives a node uid through the behaviour's ENTITY_TO_NODE map,
        /// and p_uidToGo turns the uid into a GameObject; a missing key in either throws
        /// KeyNotFoundException. Entities are grouped by manager so that each manager gets one
        /// UpdateSceneParts call after the walk.
        /// </summary>
        public static void DistributeScenePart(SceneEntity p_entity, Dictionary<int, GameObject> p_uidToGo, CombinedBehaviour p_behaviour, HashSet<IEntityManager> p_managers)
        {
            Stack<SceneEntity> l_stack = new Stack<SceneEntity>();
            Dictionary<IEntityManager, List<Entity>> l_toUpdateByManager = new Dictionary<IEntityManager, List<Entity>>();
            l_stack.Push(p_entity);
            var l_entityToCombinedMap = p_behaviour.BuildMap(CombinedBehaviour.CombinedMapType.ENTITY_TO_NODE);

            while (l_stack.Count > 0)
            {
                SceneEntity l_current = l_stack.Pop();
                int l_nodeUid = l_entityToCombinedMap[l_current.Id];
                GameObject l_currentGo = p_uidToGo[l_nodeUid];
                IEntityManager l_entityManager = l_current.Manager;

                // p_managers is shared across calls, so a manager already begun elsewhere is not
                // begun again. Its entities still get their own list in l_toUpdateByManager for
                // this call.
                if (!p_managers.Contains(l_entityManager))
                {
                    l_entityManager.BeginOperation(EntityOperation.UPDATE_GAME_OBJECT);
                    p_managers.Add(l_entityManager);
                }

                if (!l_toUpdateByManager.ContainsKey(l_entityManager))
                    l_toUpdateByManager.Add(l_entityManager, new List<Entity>());

                // The collider checks come after the bind, so they read ScenePart as BindScenePart
                // leaves it.
                l_current.BindScenePart(l_currentGo, false);

                // A MODEL without any Collider gets a MeshCollider. The next check is separate, so
                // a model under a rigidbody can receive an XdeMeshCollider as well.
                if (l_current.EntityType == EntityType.MODEL && l_current.ScenePart && l_current.ScenePart.GetComponent<Collider>() == null)
                    l_current.ScenePart.AddComponent<MeshCollider>();

                if (l_current.EntityType == EntityType.MODEL && l_current.ScenePart && l_current.HasRigidbodyInParents())
                    l_current.ScenePart.AddComponent<XdeMeshCollider>();

                l_toUpdateByManager[l_entityManager].Add(l_current);

                // Every child must be a SceneEntity, since the foreach casts each one and throws
                // InvalidCastException otherwise.
                foreach (SceneEntity l_child in l_current.Children)
                    l_stack.Push(l_child);
            }

            // Updates go out only after the whole subtree is bound, one call per manager with all
            // of that manager's entities from this walk.
            foreach (var l_managerPair in l_toUpdateByManager)
                l_managerPair.Key.UpdateSceneParts(l_managerPair.Value);
        }

        /// <summary>
        /// Only NODE and MODEL entities may sit inside a combinable subtree.
        /// </summary>
        private static bool IsLocalCombinable(Entity p_entity)
        {
            return p_entity.EntityType == EntityType.NODE || p_entity.EntityType == EntityType.MODEL;
        }
    }
}
