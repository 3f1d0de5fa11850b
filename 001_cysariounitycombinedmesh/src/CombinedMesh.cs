/*
 * Bakes the MeshFilters under a GameObject into one Mesh that holds only positions and normals. It
 * also keeps a flattened copy of the hierarchy: Nodes addressed by list index, whose SubMesh
 * entries point at vertex and index ranges of that mesh. Create runs _Create, which walks the
 * hierarchy to build Nodes, lays the source meshes end to end with running offsets, groups runs of
 * equal materials into submeshes and fills the buffers through the parallel CombineMeshDataJob; a
 * result with 32768 or more submeshes is split again with Expand. Expand uses CloneBranch and
 * ExpandMeshDataJob to cut the current mesh into one piece per root child, plus one for the root's
 * own submesh, and ExpandAll repeats that until every piece is a leaf. Combine merges objects that
 * already carry this component, plus plain MeshFilters, into one new object and destroys the
 * source. The builders fill _nodes, _subMeshes and mesh together; ComputeNodeExtras needs all
 * three and caches its result in _extras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace cysario.unity.combinedmesh
{
    using math = Unity.Mathematics.math; // else `math` is the namespace cysario.unity.math of this assembly
    /// <summary>
    /// Component that owns a combined mesh and records how the mesh's vertex and index ranges map
    /// back to the nodes of the source hierarchy; objects made by the static builders and by Expand
    /// have every serialized field filled before they are returned.
    /// </summary>
    public class CombinedMesh : MonoBehaviour
    {
        /// <summary>
        /// Location of one source mesh inside the combined buffers; in the lists built by _Create
        /// and _Combine, successive entries follow each other with no gap, because each start is
        /// the sum of the counts before it.
        /// </summary>
        [System.Serializable]
        public struct SubMesh
        {
            public int id; // Identifier within its parent mesh
            public int vertexStart; // Location in the vertex arrays of the parent mesh
            public int indexStart; // Location in the index arrays of the parent mesh
            public int vertexCount; // Length in the vertex arrays of the parent mesh
            public int indexCount; // Length in the index arrays of the parent mesh

            /// <summary>
            /// baseVertex stays 0 because the combine job already adds vertexStart to every index
            /// it writes, so the stored indices address the combined vertex buffer directly.
            /// </summary>
            public static implicit operator SubMeshDescriptor(SubMesh sub) => new SubMeshDescriptor
            {
                topology = MeshTopology.Triangles,
                indexStart = sub.indexStart,
                indexCount = sub.indexCount,
                baseVertex = 0,
                firstVertex = sub.vertexStart,
                vertexCount = sub.vertexCount,
            };

            /// <summary>
            /// A descriptor has no id field, so the resulting SubMesh has id 0.
            /// </summary>
            public static implicit operator SubMesh(SubMeshDescriptor sub) => new SubMesh
            {
                indexStart = sub.indexStart,
                indexCount = sub.indexCount,
                vertexStart = sub.firstVertex,
                vertexCount = sub.vertexCount,
            };

        }

        /// <summary>
        /// One entry of the flattened hierarchy: id equals the node's position in the owning list,
        /// parentId is -1 for the root, and childrenIds and subMeshIds hold indices into the
        /// owner's node and SubMesh lists.
        /// </summary>
        [System.Serializable]
        public class Node
        {
            public int id;
            public int parentId;
            public List<int> childrenIds;
            public string name;
            public List<int> subMeshIds;

            public int uid = -1;

            /// <summary>
            /// Translation, rotation and scale of a node relative to its parent node, kept as
            /// separate parts so they serialize as plain fields.
            /// </summary>
            [System.Serializable]
            public struct Transform
            {
                public static Transform Identity => new Transform()
                {
                    translation = Vector3.zero,
                    rotation = Quaternion.identity,
                    scale = Vector3.one,
                };

                public Vector3 translation;
                public Quaternion rotation;
                public Vector3 scale;

                /// <summary>
                /// Recomposes the parts in the usual order: scale first, then rotation, then
                /// translation.
                /// </summary>
                public Matrix4x4 matrix => Matrix4x4.TRS(translation, rotation, scale);

                /// <summary>
                /// Splits a matrix into parts: translation is the fourth column, and rotation and
                /// lossyScale come from Unity's decomposition; shear in the matrix cannot be held
                /// by three parts and is dropped.
                /// </summary>
                public Transform(Matrix4x4 matrix)
                {
                    translation = matrix.GetColumn(3);
                    rotation = matrix.rotation;
                    scale = matrix.lossyScale;
                }

                /// <summary>
                /// Copies the parent-relative values of a scene Transform, not its world position.
                /// </summary>
                public Transform(UnityEngine.Transform transform)
                {
                    translation = transform.localPosition;
                    rotation = transform.localRotation;
                    scale = transform.localScale;
                }
            }

            public Transform transform;

            /// <summary>
            /// Reading recomposes a matrix on every access, and writing goes through the
            /// decomposing constructor, so builders can store products of world matrices here.
            /// </summary>
            public Matrix4x4 localMatrix
            {
                get => transform.matrix;
                set => transform = new Transform(value);
            }
        }

        /// <summary>
        /// Index of the root in _nodes; it is -1 until a builder sets it to 0.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        protected int _rootId = -1;

        /// <summary>
        /// Flattened hierarchy; each node's id equals its index here, and ComputeNodeExtras,
        /// CloneBranch and the builders rely on that when they index by id.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        protected List<Node> _nodes;

        /// <summary>
        /// Ranges inside mesh, indexed by the ids stored in Node.subMeshIds.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        protected List<SubMesh> _subMeshes;

        /// <summary>
        /// The combined mesh, with its vertices expressed in the space of this object's transform.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        public Mesh mesh;

        /// <summary>
        /// Cache filled by ComputeNodeExtras. It is not serialized, so it is rebuilt after a
        /// reload, and it is not cleared when Nodes or mesh change.
        /// </summary>
        protected NodeExtra[] _extras;

        /// <summary>
        /// A piece made of a single node with no children cannot be split further; an empty node
        /// list gives false without any indexing.
        /// </summary>
        protected bool isLeaf()
        {
            return _nodes.Count == 1 && _nodes[0].childrenIds.Count == 0;
        }

        // Hierarchy
        public int RootId
        {
            get => _rootId;
            set => _rootId = value;
        }

        public List<Node> Nodes
        {
            get => _nodes;
            set => _nodes = value;
        }

        public List<SubMesh> SubMeshes
        {
            get => _subMeshes;
            set => _subMeshes = value;
        }

        /// <summary>
        /// Computes the array on first use and later returns the cached array itself, not a copy.
        /// </summary>
        public NodeExtra[] NodeExtras()
        {
            if (_extras == null)
            {
                return ComputeNodeExtras();
            }
            return _extras;
        }

        // Hierarchie queries
        public List<Node> Leaves()
        {
            List<Node> leaves = new List<Node>();
            foreach (var node in Nodes)
            {
                if (node.childrenIds.Count == 0)
                {
                    leaves.Add(node);
                }
            }
            return leaves;
        }

        /// <summary>
        /// Returns the nodes that carry at least one submesh; submeshCount adds up the length of
        /// every node's subMeshIds, so an id listed by two nodes counts twice.
        /// </summary>
        public virtual List<Node> NodeMeshes(out int submeshCount)
        {
            List<Node> nodes = new List<Node>();
            submeshCount = 0;
            foreach (var node in Nodes)
            {
                if (node.subMeshIds.Count > 0)
                {
                    nodes.Add(node);
                }
                submeshCount += node.subMeshIds.Count;

            }
            return nodes;
        }

        /// <summary>
        /// Copies every vertex of mesh into a temporary array to measure one range, with the result
        /// in the mesh's own space; ComputeBounds always reads the vertex at vertexStart.
        /// </summary>
        public Bounds SubMeshBounds(int subMeshId)
        {
            var subMesh = _subMeshes[subMeshId];
            Bounds bounds;
            using (var meshDataArray = Mesh.AcquireReadOnlyMeshData(mesh))
            {
                Mesh.MeshData meshData = meshDataArray[0];
                // The array is allocated and disposed inside the using block, so each call costs a
                // full vertex copy.
                NativeArray<Vector3> vertices = new NativeArray<Vector3>(mesh.vertexCount, Allocator.Persistent);
                meshData.GetVertices(vertices);
                bounds = ComputeBounds(vertices, subMesh.vertexStart, subMesh.vertexCount);
                vertices.Dispose();
            }
            return bounds;
        }

        /// <summary>
        /// Derived per-node data, indexed by node id: depth below the root, the vertex range
        /// covering the node and its descendants, and their bounds in mesh space.
        /// </summary>
        public struct NodeExtra
        {
            public int id;
            public int depth;
            public int vertexStart;
            public int vertexCount;
            public Bounds bounds;
        }

        /// <summary>
        /// Runs two passes from the root. The first is a depth-first walk that sets ids and depths.
        /// The second is a post-order walk that sets vertex ranges and bounds leaves first, so a
        /// parent only merges children that are already done. Nodes that cannot be reached from the
        /// root keep zeroed entries. The result replaces _extras and is returned.
        /// </summary>
        public virtual NodeExtra[] ComputeNodeExtras()
        {
            // First compute nodes depth
            _extras = new NodeExtra[_nodes.Count];
            
            Node root = _nodes[_rootId];
            _extras[root.id].id = root.id;
            _extras[root.id].depth = 0;

            // Each child's depth comes from its parent's depth, which was set before the parent
            // was pushed.
            var nodeStack = new Stack<Node>();
            nodeStack.Push(root);

            while (nodeStack.Count > 0)
            {
                var node = nodeStack.Pop();
                foreach (var childId in node.childrenIds)
                {
                    var child = _nodes[childId];
                    _extras[childId].id = child.id;
                    _extras[childId].depth = _extras[node.id].depth + 1;
                    nodeStack.Push(child);
                }
            }

            // computed marks nodes whose range and bounds are final; a parent waits until all of
            // its children are marked.
            var computed = Enumerable.Repeat(false, _extras.Length).ToArray();

            // The read-only mesh data stays acquired until the end of the method and is disposed
            // after the vertex copy.
            var meshDataArray = Mesh.AcquireReadOnlyMeshData(mesh);
            Mesh.MeshData meshData = meshDataArray[0];

            var vertices = new NativeArray<Vector3>(mesh.vertexCount, Allocator.Persistent);
            meshData.GetVertices(vertices);

            int adjCount = 0;

            // Compute bounds of leaves
            var stack = new Stack<int>();
            stack.Push(_rootId);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                var node = _nodes[id];
                // A leaf with no submesh is still marked done, with a zero range and default
                // Bounds (zero size at the origin), which its parent later encapsulates.
                if (node.childrenIds.Count == 0)
                {
                    if (node.subMeshIds.Count > 0)
                    {
                        // A leaf's range starts at its lowest submesh start and spans the sum of
                        // the submesh counts, which matches the submeshes only when they lie back
                        // to back; for example, submeshes at 10 with 5 vertices and at 15 with 3
                        // give start 10 and count 8.
                        int min = int.MaxValue;
                        int elems = 0;
                        foreach (var subMeshId in node.subMeshIds)
                        {
                            var subMesh = _subMeshes[subMeshId];
                            min = Mathf.Min(min, subMesh.vertexStart);
                            elems += subMesh.vertexCount;
                        }
                        _extras[id].vertexStart = min;
                        _extras[id].vertexCount = elems;
                        _extras[id].bounds = ComputeBounds(vertices, min, elems);
                    }
                    computed[id] = true;
                }
                else
                {
                    // isAdjacent stays true only when every child is already done.
                    bool isAdjacent = true;
                    foreach (var childId in node.childrenIds)
                    {
                        isAdjacent &= computed[childId];
                    }
                    if (isAdjacent)
                    {
                        // int.MaxValue lets the first Min take the first real start; max is the
                        // highest vertex index seen, inclusive.
                        _extras[id].vertexStart = int.MaxValue;
                        int max = 0;
                        if (node.subMeshIds.Count > 0)
                        {
                            foreach (var subMeshId in node.subMeshIds)
                            {
                                var subMesh = _subMeshes[subMeshId];
                                _extras[id].vertexStart = Mathf.Min(_extras[id].vertexStart,
                                    subMesh.vertexStart);
                                max = Mathf.Max(max,
                                    subMesh.vertexStart + subMesh.vertexCount - 1);
                            }
                        }
                        // Pulls the start down to the smallest child start and sets max from the
                        // end of the child being visited.
                        foreach (var childId in node.childrenIds)
                        {
                            _extras[id].vertexStart = Math.Min(_extras[id].vertexStart,
                            _extras[childId].vertexStart);
                            max = Math.Max(_extras[id].vertexStart + _extras[id].vertexCount - 1,
                            _extras[childId].vertexStart + _extras[childId].vertexCount - 1);
                        }

                        // Turns the inclusive end back into a count: start 10 and max 24 give 24 -
                        // 10 + 1 = 15 vertices.
                        _extras[id].vertexCount = max - _extras[id].vertexStart + 1;

                        // Bounds come from the children only; this branch is reached only for
                        // nodes with at least one child, so index 0 exists.
                        _extras[id].bounds = _extras[node.childrenIds[0]].bounds;
                        for (int i = 1; i < node.childrenIds.Count; i++)
                        {
                            _extras[id].bounds.Encapsulate(_extras[node.childrenIds[i]].bounds);
                        }

                        computed[id] = true;
                        adjCount++;
                    }
                    else
                    {
                        // Pushes the node back before its children so it is popped again after
                        // them; if a child is itself still waiting, the same pattern repeats one
                        // level down.
                        stack.Push(id);
                        foreach (var childId in node.childrenIds)
                        {
                            stack.Push(childId);
                        }
                    }
                }
            }

            // Both native resources are released here, after the last use of vertices.
            vertices.Dispose();
            meshDataArray.Dispose();
            return _extras;
        }

        /// <summary>
        /// Starts from a zero-size box on the first vertex and grows it over the rest, so a default
        /// box at the origin never leaks in; for (0,0,0) and (2,4,0) the result has center (1,2,0)
        /// and extents (1,2,0).
        /// </summary>
        protected Bounds ComputeBounds(NativeArray<Vector3> vertices, int vertexStart, int vertexCount)
        {
            Bounds bounds = new Bounds();
            bounds.center = vertices[vertexStart];
            bounds.extents = new Vector3(0, 0, 0);
            for (int i = 1; i < vertexCount; i++)
            {
                bounds.Encapsulate(vertices[vertexStart + i]);
            }
            return bounds;
        }

        /// <summary>
        /// Builds a combined copy of go beside it, leaves go in place, and returns the new object,
        /// or null when go has no MeshFilter in its hierarchy. A mesh with 32768 or more submeshes
        /// is split by Expand, level after level.
        /// </summary>
        public static GameObject Create(GameObject go)
        {
            GameObject instance = _Create(go);
            if (instance == null)
            {
                return null;
            }

            CombinedMesh cm = instance.GetComponent<CombinedMesh>();
            if (cm.mesh.subMeshCount < 32768)
            {
                return instance;
            }

            // Expand if needed
            var stack = new List<GameObject>();
            // Each round expands the objects kept from the previous round, and only pieces still
            // at or above the limit go into the next round; pieces under the limit stay as Expand
            // left them.
            stack.Add(instance);
            while (stack.Count > 0)
            {
                var childrenStack = new List<GameObject>();
                foreach (var go1 in stack)
                {
                    foreach (var go2 in go1.GetComponent<CombinedMesh>().Expand())
                    {
                        if (go2.GetComponent<CombinedMesh>().mesh.subMeshCount >= 32768)
                        {
                            childrenStack.Add(go2);
                        }
                    }
                }
                stack = childrenStack;
            }

            return instance;
        }

        /// <summary>
        /// Builds the new object in four steps: collect usable MeshFilters, mirror the hierarchy
        /// into Nodes, give each mesh a back-to-back SubMesh range and material groups, then run
        /// CombineMeshDataJob to fill one Mesh and set its submeshes, bounds and materials. A
        /// MeshFilter's index in the filtered array is at the same time its SubMesh id, its job
        /// index and its position in the mesh list the job reads.
        /// </summary>
        private static GameObject _Create(GameObject go)
        {
            // Get children meshes
            var meshFilters = go.GetComponentsInChildren<MeshFilter>();
            // Null tells Create there is nothing to combine; meshes with zero vertices are dropped
            // right after, so none of them gets a SubMesh.
            if (meshFilters.Length == 0)
            {
                return null;
            }
            var meshFiltersList = new List<MeshFilter>(meshFilters.Length);
            for (int i = 0; i < meshFilters.Length; i++)
            {
                if (meshFilters[i].sharedMesh.vertexCount > 0)
                {
                    meshFiltersList.Add(meshFilters[i]);
                }
            }
            meshFilters = meshFiltersList.ToArray();

            // Create instance that will gather baked meshes
            var instance = new GameObject(go.name, typeof(MeshFilter), typeof(MeshRenderer), typeof(CombinedMesh));
            var cm = instance.GetComponent<CombinedMesh>();

            // The new object takes go's parent and local transform, so its space matches go's,
            // which is the space the job writes vertices in.
            if (go.transform.parent)
            {
                instance.transform.parent = go.transform.parent;
            }

            instance.transform.localPosition = go.transform.localPosition;
            instance.transform.localRotation = go.transform.localRotation;
            instance.transform.localScale = go.transform.localScale;

            // The root is at index 0 because it is the first node the walk below adds.
            cm._nodes = new List<Node>();
            cm._rootId = 0;

            // Create Node hierarchy from existing GameObject
            // Root node
            var root = new Node();
            root.parentId = -1;
            if (go.transform.parent)
            {
                // The inverse of the parent's world matrix times go's world matrix gives go's
                // transform relative to its parent, which the instance copies too.
                root.localMatrix = go.transform.parent.localToWorldMatrix.inverse * go.transform.localToWorldMatrix;
            }
            else
            {
                root.localMatrix = Matrix4x4.identity;
            }
            root.childrenIds = new List<int>();

            // Maps a GameObject's instance id to the index of its MeshFilter in the filtered
            // array, so a node can find its SubMesh id.
            var meshIdByInstanceId = new Dictionary<int, int>(meshFilters.Length);
            for (int i = 0; i < meshFilters.Length; i++)
            {
                meshIdByInstanceId[meshFilters[i].gameObject.GetInstanceID()] = i;
            }

            // Depth-first walk with an explicit stack; children are pushed last to first so they
            // are popped in sibling order and ids are handed out in pre-order.
            var goStack = new Stack<Tuple<Node, GameObject>>();
            goStack.Push(new Tuple<Node, GameObject>(root, go));

            while (goStack.Count > 0)
            {
                var nodego = goStack.Pop();
                var node = nodego.Item1;
                var goc = nodego.Item2;

                // The id is taken from the list size before the code knows the node is kept; if
                // the node is dropped, the next popped node reuses that id, so ids stay equal to
                // list positions.
                node.id = cm._nodes.Count;
                node.name = goc.name;
                int subMeshId = -1;
                if (meshIdByInstanceId.TryGetValue(goc.GetInstanceID(), out subMeshId))
                {
                    node.subMeshIds = new List<int>() { subMeshId };
                }
                else
                {
                    node.subMeshIds = new List<int>();
                }

                // A GameObject is kept only if its own MeshFilter or a descendant's is in the map,
                // and it has either children or a mesh of its own; a dropped object's children are
                // never pushed, so whole branches without relevant meshes vanish.
                var mfs = goc.GetComponentsInChildren<MeshFilter>();
                if (mfs.Length > 0)
                {
                    bool hasRelevantMesh = false;
                    foreach (var mf in mfs)
                    {
                        int id = -1;
                        if (meshIdByInstanceId.TryGetValue(mf.gameObject.GetInstanceID(), out id))
                        {
                            hasRelevantMesh = true;
                            break;
                        }
                    }
                    if (hasRelevantMesh)
                    {
                        if (goc.transform.childCount != 0 || node.subMeshIds.Count != 0)
                        {
                            // Only the root has parentId -1 here; every other node registers with
                            // its parent, which was added earlier because parents are popped
                            // first.
                            if (node.parentId != -1)
                            {
                                cm._nodes[node.parentId].childrenIds.Add(node.id);
                            }
                            cm._nodes.Add(node);

                            // Replaces the root's list as well; children fill it later, when they
                            // are popped.
                            node.childrenIds = new List<int>(goc.transform.childCount);
                                                       
                            for (int i = goc.transform.childCount - 1; i>=0; i--)
                            {
                                GameObject child = goc.transform.GetChild(i).gameObject;
                                // The child's matrix relative to this GameObject is computed from
                                // the two world matrices.
                                Node childNode = new Node()
                                {
                                    parentId = node.id,
                                    localMatrix = goc.transform.localToWorldMatrix.inverse * child.transform.localToWorldMatrix,
                                };
                                goStack.Push(new Tuple<Node, GameObject>(childNode, child));
                            }
                        }
                    }
                }
            }

            // Create SubMesh information
            var meshes = new List<Mesh>(meshFilters.Length);
            // Lays the source meshes end to end, each SubMesh starting where the previous one
            // ended. For meshes with 4 and 6 vertices and 6 and 12 indices, the second starts at
            // vertex 4 and index 6, and the totals become 10 vertices and 18 indices.
            cm._subMeshes = new List<SubMesh>(meshFilters.Length);
            var goMaterials = new List<MeshMaterial>();
            int vertexStart = 0;
            int indexStart = 0;

            for (int i = 0; i < meshFilters.Length; i++)
            {
                var mesh = meshFilters[i];
                var go_ = mesh.gameObject;
                var sharedMesh = mesh.sharedMesh;

                meshes.Add(sharedMesh);

                var subMesh = new SubMesh()
                {
                    id = i,
                    vertexStart = vertexStart,
                    indexStart = indexStart,
                    vertexCount = sharedMesh.vertexCount,
                    indexCount = 0,
                };
                
                // The index ranges of a source mesh are summed, since the job copies its whole
                // index buffer as one block.
                for (int j = 0; j < sharedMesh.subMeshCount; j++)
                {
                    subMesh.indexCount += (int)sharedMesh.GetIndexCount(j);
                }

                // Check unicity of materials, group if needed
                var materials = GetMaterials(go_);
                // A material group can merge only with the group just before it: a material equal
                // to the last group's extends that group to end at mesh i, submesh j. For mesh 0
                // with [A] and mesh 1 with [A, B], this gives A from (0,0) to (1,0) and B at
                // (1,1).
                for (int j = 0; j < materials.Length; j++)
                {
                    if (goMaterials.Any() && goMaterials.Last().material.GetInstanceID()== materials[j].GetInstanceID())
                    {
                        var goMesh = goMaterials.Last();
                        goMaterials[goMaterials.Count - 1] = new MeshMaterial()
                        {
                            material = goMesh.material,
                            meshBegin = goMesh.meshBegin,
                            meshEnd = i,
                            subMeshBegin = goMesh.subMeshBegin,
                            subMeshEnd = j,
                        };

                    }
                    else
                    {
                        goMaterials.Add(new MeshMaterial()
                        {
                            material = materials[j],
                            meshBegin = i,
                            meshEnd = i,
                            subMeshBegin = j,
                            subMeshEnd = j,
                        });
                    }
                }

                // The running offsets advance only after the SubMesh has taken their current
                // values.
                vertexStart += subMesh.vertexCount;
                indexStart += subMesh.indexCount;
                cm._subMeshes.Add(subMesh);
            }

            // Create job input
            var cmMeshJob = new CombineMeshDataJob();
            // One slot per source mesh; CreateInputArrays leaves memory uninitialized, so every
            // slot is written before scheduling.
            cmMeshJob.CreateInputArrays(cm._subMeshes.Count);
            for (int i = 0; i < cm._subMeshes.Count; i++)
            {
                var subMesh = cm._subMeshes[i];
                cmMeshJob.vertexStart[i] = subMesh.vertexStart;
                cmMeshJob.indexStart[i] = subMesh.indexStart;
                // Maps a source mesh from its own space into go's local space, which is also the
                // new object's space.
                cmMeshJob.xform[i] = go.transform.localToWorldMatrix.inverse * meshFilters[i].gameObject.transform.localToWorldMatrix;
                // Infinite start values make sure the first min and max taken in the job replace
                // them.
                cmMeshJob.bounds[i] = new float3x2(new float3(float.PositiveInfinity), new float3(float.NegativeInfinity));
            }
            // Mesh data is read in the order of the meshes list, which matches the job indices.
            cmMeshJob.meshData = Mesh.AcquireReadOnlyMeshData(meshes);

            // Create and allocate output mesh
            var meshDataArray = Mesh.AllocateWritableMeshData(1);
            // A single writable mesh receives all sources, and its buffers are sized from the
            // final running totals.
            cmMeshJob.outputMesh = meshDataArray[0];
            // 32-bit indices let the combined buffer address more than 65535 vertices.
            cmMeshJob.outputMesh.SetIndexBufferParams(indexStart, IndexFormat.UInt32);
            // Positions go to stream 0 and normals to stream 1, the two streams the job writes; no
            // other vertex attribute of the sources is carried over.
            cmMeshJob.outputMesh.SetVertexBufferParams(vertexStart, new VertexAttributeDescriptor[]
                {
                    new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
                    new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1)
                });
            int innerLoopBatchCount = 4;
            // One Execute per source mesh, in batches of four; the calls write disjoint vertex and
            // index ranges because the starts are prefix sums.
            var handle = cmMeshJob.Schedule(cm._subMeshes.Count, innerLoopBatchCount);

            // Complete blocks until every mesh is written, since the bounds array is read right
            // after.
            handle.Complete();

            // Create full mesh (possibly with multiple submeshes)
            var outputMesh = new Mesh();
            outputMesh.name = go.name;

            // Compute total bounds
            float3x2 bounds = new float3x2(
                new float3(float.PositiveInfinity), new float3(float.NegativeInfinity));
            // The union of the per-mesh boxes is used for the whole mesh.
            for (int i = 0; i < cm._subMeshes.Count; i++)
            {
                var b = cmMeshJob.bounds[i];
                bounds.c0 = math.min(bounds.c0, b.c0);
                bounds.c1 = math.max(bounds.c1, b.c1);
            }

            // Set up submeshes
            cmMeshJob.outputMesh.subMeshCount = goMaterials.Count;

            // Running start positions for the output submeshes; each group starts where the
            // previous one ended, because groups are built in source order.
            int firstVertex = 0;
            int nbVertices = 0;
            int subMeshIndexStart = 0;
            int subMeshIndexCount = 0;
            // Walks each material group from its first (mesh, submesh) pair to its last, adding up
            // the index and vertex counts of the source submeshes. For a group from (0,0) to (1,0)
            // where mesh 0 has one submesh: (0,0) is counted, the step moves past mesh 0's last
            // submesh to (1,0), merges mesh 1's bounds and counts it, and the loop ends.
            for (int i = 0; i < goMaterials.Count; i++)
            {
                var subMeshData = goMaterials[i];
                int meshBegin = subMeshData.meshBegin;
                int subMeshBegin = subMeshData.subMeshBegin;
                var mesh_ = cmMeshJob.meshData[meshBegin].GetSubMesh(subMeshBegin);
                subMeshIndexCount += mesh_.indexCount;
                nbVertices += mesh_.vertexCount;

                // Bounds are kept per source mesh, so a group gets the box of every mesh it
                // touches, not just of its own submeshes.
                var subBounds = cmMeshJob.bounds[meshBegin];

                while (meshBegin != subMeshData.meshEnd || subMeshBegin != subMeshData.subMeshEnd)
                {
                    subMeshBegin++;
                    if (subMeshBegin == cmMeshJob.meshData[meshBegin].subMeshCount)
                    {
                        meshBegin++;
                        if (meshBegin == meshes.Count)
                        {
                            // Safety check in case subMeshData derived from a defensive copy
                            // (which would falsify the terminals indices)
                            break;
                        }
                        subMeshBegin = 0;
                        // Merge bounds
                        var nextBounds = cmMeshJob.bounds[meshBegin];
                        subBounds.c0 = math.min(subBounds.c0, nextBounds.c0);
                        subBounds.c1 = math.max(subBounds.c1, nextBounds.c1);
                    }
                    mesh_ = cmMeshJob.meshData[meshBegin].GetSubMesh(subMeshBegin);
                    subMeshIndexCount += mesh_.indexCount;
                    nbVertices += mesh_.vertexCount;
                }
                var subMesh = new SubMeshDescriptor(subMeshIndexStart, subMeshIndexCount, MeshTopology.Triangles);
                subMesh.firstVertex = firstVertex;
                subMesh.vertexCount = nbVertices;
                // Bounds takes a center and a size: the midpoint of min and max, and their
                // difference.
                subMesh.bounds = new Bounds((subBounds.c0 + subBounds.c1)*0.5f, subBounds.c1 - subBounds.c0);

                // The flags keep the bounds given here and skip the index check and the
                // bone-bounds reset.
                cmMeshJob.outputMesh.SetSubMesh(i, subMesh,
                    MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds);

                subMeshIndexStart += subMeshIndexCount;
                firstVertex += nbVertices;
                subMeshIndexCount = 0;
                nbVertices = 0;
            }

            // Writes the buffers into outputMesh and disposes meshDataArray, which must not be
            // used afterwards.
            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, new Mesh[1] { outputMesh },
                    MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds);

            // Set after applying, because the flags above stop the mesh from computing its own
            // bounds.
            outputMesh.bounds = new Bounds((bounds.c0 + bounds.c1) * 0.5f, bounds.c1 - bounds.c0);

            // vertexStart, indexStart and xform are freed by the job system on completion; these
            // two are disposed by hand, bounds only after its last read above.
            cmMeshJob.meshData.Dispose();
            cmMeshJob.bounds.Dispose();

            cm.mesh = outputMesh;
            var meshFilter2 = instance.GetComponent<MeshFilter>();
            var meshRenderer = instance.GetComponent<MeshRenderer>();
            meshFilter2.sharedMesh = outputMesh;
            // Renderer materials follow group order, so submesh i draws with the material of group
            // i; hideFlags are set on the shared material objects themselves.
            var materials2 = new Material[goMaterials.Count];
            for (int i = 0; i < goMaterials.Count; i++)
            {
                materials2[i] = goMaterials[i].material;
                materials2[i].hideFlags = HideFlags.HideInInspector;
            }
            meshRenderer.sharedMaterials = materials2;

            return instance;
        }

        /// <summary>
        /// Returns the renderer's first shared material, or null when the object has no
        /// MeshRenderer.
        /// </summary>
        private static Material GetMaterial(GameObject go)
        {
            var meshRenderer = go.GetComponent<MeshRenderer>();
            if (!meshRenderer)
            {
                return null;
            }
            return meshRenderer.sharedMaterial;
        }

        // Multi material support (ignore submesh shenanigans)
        private static Material[] GetMaterials(GameObject go)
        {
            // With no MeshRenderer the result is an empty array, which _Combine treats as a mesh
            // to skip.
            var meshRenderer = go.GetComponent<MeshRenderer>();
            if (!meshRenderer)
            {
                return new Material[0];
            }
            return meshRenderer.sharedMaterials;
        }

        /// <summary>
        /// Splits this object's mesh into pieces: one for the root node's own submesh, kept on this
        /// GameObject, and one new child GameObject per child branch of the root. Each piece gets
        /// its own component, nodes renumbered from 0, SubMesh ranges rebased to 0, and a mesh cut
        /// from the current one by ExpandMeshDataJob; a piece's materials are those of the current
        /// submeshes whose index ranges overlap it. The renderer is removed first and the current
        /// component last, and the list of piece objects is returned, empty for a leaf.
        /// </summary>
        public virtual List<GameObject> Expand()
        {
            if (isLeaf())
            {
                return new List<GameObject>();
            }

            var root = _nodes[_rootId];
            var combinedMesh = gameObject.GetComponent<CombinedMesh>();
            var meshRenderer = gameObject.GetComponent<MeshRenderer>();
            // Renderer settings are saved before the renderer is destroyed below, so they can be
            // copied onto every piece.
            var materials = meshRenderer.sharedMaterials;
            var shadowCasting = meshRenderer.shadowCastingMode;
            var receiveShadows = meshRenderer.receiveShadows;

            // Detach mesh
            GameObject.DestroyImmediate(gameObject.GetComponent<MeshFilter>());
            // Both components are removed at once so the root piece can get fresh ones further
            // down.
            GameObject.DestroyImmediate(gameObject.GetComponent<MeshRenderer>());

            // Count elementary meshes to create
            int meshCount = ((root.subMeshIds.Count > 0) ? 1 : 0) + root.childrenIds.Count;

            // Setup combined meshes
            var combinedMeshes = new List<CombinedMesh>(meshCount);
            // One piece for the root's own submesh when it has one, plus one per root child: a
            // root with a submesh and three children gives four.
            var instances = new List<GameObject>(meshCount);
            var cmMeshJob = new ExpandMeshDataJob();
            // Slots follow piece order: the root piece first when present, then the children in
            // childrenIds order.
            cmMeshJob.CreateOutputArrays(meshCount);

            // Only the first of the root's submesh ids is used for the root piece.
            if (root.subMeshIds.Count > 0)
            {
                var subMesh = _subMeshes[root.subMeshIds[0]];
                // A second component is added beside the current one, which is destroyed at the
                // end.
                CombinedMesh k = gameObject.AddComponent<CombinedMesh>();
                k._rootId = 0;
                k._nodes = new List<Node>(1);
                k._nodes.Add(new Node()
                {
                    id = 0,
                    parentId = -1,
                    childrenIds = new List<int>(),
                    name = root.name,
                    subMeshIds = new List<int>() { 0 },
                    localMatrix = root.localMatrix,                    
                });

                k._subMeshes = new List<SubMesh>(1);
                // The piece holds a single range starting at 0, since its buffers contain only
                // this submesh.
                k._subMeshes.Add(new SubMesh()
                {
                    id = 0,
                    indexStart = 0,
                    indexCount = subMesh.indexCount,
                    vertexStart = 0,
                    vertexCount = subMesh.vertexCount,
                });

                int id = combinedMeshes.Count;
                cmMeshJob.vertexStart[id] = subMesh.vertexStart;
                cmMeshJob.vertexCount[id] = subMesh.vertexCount;
                cmMeshJob.indexStart[id] = subMesh.indexStart;
                cmMeshJob.indexCount[id] = subMesh.indexCount;
                // Identity, because the root piece stays on this object, whose space the vertices
                // are already in.
                cmMeshJob.xform[id] = Matrix4x4.identity;
                cmMeshJob.bounds[id] = new float3x2(new float3(float.PositiveInfinity), new float3(float.NegativeInfinity));

                combinedMeshes.Add(k);
                instances.Add(gameObject);
            }

            for (int i = 0; i < root.childrenIds.Count; i++)
            {
                // CloneBranch returns the branch's nodes renumbered from 0 and the span of SubMesh
                // ids they use.
                var ret = CloneBranch(root.childrenIds[i]);
                var nodes = ret.Item1;
                var interval = ret.Item2;


                // The piece object sits under this one, placed by the branch root's local matrix,
                // which is relative to the root node and so to this object.
                var instance = new GameObject(nodes[0].name, typeof(MeshFilter), typeof(MeshRenderer), typeof(CombinedMesh));
                instance.transform.parent = gameObject.transform;            
                instance.transform.localPosition = nodes[0].localMatrix.GetColumn(3);
                instance.transform.localRotation = nodes[0].localMatrix.rotation;
                instance.transform.localScale = nodes[0].localMatrix.lossyScale;

                var cm = instance.GetComponent<CombinedMesh>();
                cm._rootId = 0;
                cm._nodes = nodes;

                // With interval start 3 and count 2, where submesh 3 starts at vertex 100 with 20
                // vertices and submesh 4 has 30, the piece takes vertices 100 to 149 and its own
                // SubMeshes start at 0 and 20; a branch with no submesh gets empty ranges at 0.
                int indexStart = (interval.start != -1) ? _subMeshes[interval.start].indexStart : 0;
                int indexCount = 0;
                int vertexStart = (interval.start != -1) ? _subMeshes[interval.start].vertexStart : 0;
                int vertexCount = 0;

                // Summing counts over consecutive ids assumes the branch's submeshes sit back to
                // back in the buffers.
                for (int j = 0; j < interval.count; j++)
                {
                    indexCount += _subMeshes[interval.start + j].indexCount;
                    vertexCount += _subMeshes[interval.start + j].vertexCount;
                }

                cm._subMeshes = new List<SubMesh>(interval.count);

                for (int j = 0; j < interval.count; j++)
                {
                    var subMesh = _subMeshes[interval.start + j];

                    cm._subMeshes.Add(new SubMesh()
                    {
                        id = cm._subMeshes.Count,
                        indexStart = subMesh.indexStart - indexStart,
                        indexCount = subMesh.indexCount,
                        vertexStart = subMesh.vertexStart - vertexStart,
                        vertexCount = subMesh.vertexCount,
                    });
                }

                int id = combinedMeshes.Count;
                cmMeshJob.vertexStart[id] = vertexStart;
                cmMeshJob.vertexCount[id] = vertexCount;
                cmMeshJob.indexStart[id] = indexStart;
                cmMeshJob.indexCount[id] = indexCount;
                // The inverse of the branch root's matrix moves vertices from this object's space
                // into the new child's space.
                cmMeshJob.xform[id] = nodes[0].localMatrix.inverse;
                cmMeshJob.bounds[id] = new float3x2(new float3(float.PositiveInfinity), new float3(float.NegativeInfinity));

                combinedMeshes.Add(cm);
                instances.Add(instance);
            }

            // The source is this object's mesh, and one writable mesh is allocated per piece.
            cmMeshJob.meshData = Mesh.AcquireReadOnlyMeshData(mesh);
            cmMeshJob.outputMeshes = Mesh.AllocateWritableMeshData(meshCount);

            for (int id=0; id<meshCount; id++)
            {
                // Buffers match the piece's ranges, with 32-bit indices and the same two-stream
                // layout as the combined mesh.
                cmMeshJob.outputMeshes[id].SetIndexBufferParams(cmMeshJob.indexCount[id], IndexFormat.UInt32);
                cmMeshJob.outputMeshes[id].SetVertexBufferParams(cmMeshJob.vertexCount[id], new VertexAttributeDescriptor[]
                {
                    new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
                    new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1)
                });
            }

            int innerLoopBatchCount = 1;
            // One Execute per piece and one piece per batch; Complete blocks before any result is
            // read.
            var handle = cmMeshJob.Schedule(meshCount, innerLoopBatchCount);
            handle.Complete();

            // Create full mesh (possibly with multiple submeshes)
            var meshes = new List<Mesh>(meshCount);
            var bounds = new List<Bounds>(meshCount);

            // Holds the source mesh data, read here only for its submesh table.
            var outputMesh = cmMeshJob.meshData[0];
            var meshMaterials = new List<List<Material>>(meshCount);
            for (int m=0; m<meshCount; m++)
            {
                var outputMesh_ = cmMeshJob.outputMeshes[m];

                var outputMesh2 = new Mesh();
                outputMesh2.name = combinedMeshes[m]._nodes[0].name;

                var meshMaterial = new List<Material>();

                // Set up submeshes
                int vertexStart = cmMeshJob.vertexStart[m];
                int indexStart = cmMeshJob.indexStart[m];
                int vertexCount = cmMeshJob.vertexCount[m];
                int indexCount = cmMeshJob.indexCount[m];

                // The first pass only gathers the materials of source submeshes whose index range
                // overlaps the piece's, so the submesh count can be set before any SetSubMesh
                // call. Half-open ranges overlap when each starts before the other ends: a source
                // submesh at 0 with 600 indices and a piece at 300 with 150 indices overlap.
                for (int i = 0; i < outputMesh.subMeshCount; i++)
                {
                    var subMesh = outputMesh.GetSubMesh(i);
                    if ((subMesh.indexStart < indexStart + indexCount) && 
                        (subMesh.indexStart + subMesh.indexCount > indexStart))
                    {
                        var subMesh_ = new SubMeshDescriptor(indexStart, indexCount, MeshTopology.Triangles);
                        subMesh_.firstVertex = math.max(subMesh.firstVertex, vertexStart);
                        int end = math.min(subMesh.firstVertex + subMesh.vertexCount, vertexStart + vertexCount);
                        subMesh_.vertexCount = end - subMesh_.firstVertex;
                        subMesh_.indexStart = math.max(subMesh.indexStart, indexStart);
                        end = math.min(subMesh.indexStart + subMesh.indexCount, indexStart + indexCount);
                        subMesh_.indexCount = end - subMesh_.indexStart;

                        // materials holds the renderer materials saved above, one per source
                        // submesh index.
                        meshMaterial.Add(materials[i]);
                    }
                }

                // The count set here equals the number of positions the second pass fills, one per
                // overlapping source submesh.
                outputMesh_.subMeshCount = meshMaterial.Count;
                int i2  = 0;
                // The second pass clips each overlapping source submesh to the piece and shifts it
                // to piece-local positions. A source submesh over vertices 0 to 199 and a piece
                // from vertex 120 with 50 vertices give first vertex 120, end 170 and count 50,
                // then local first vertex 0.
                for (int i = 0; i < outputMesh.subMeshCount; i++)
                {
                    var subMesh = outputMesh.GetSubMesh(i);
                    if ((subMesh.indexStart < indexStart + indexCount) &&
                        (subMesh.indexStart + subMesh.indexCount > indexStart))
                    {
                        var subMesh_ = new SubMeshDescriptor(indexStart, indexCount, MeshTopology.Triangles);
                        subMesh_.firstVertex = math.max(subMesh.firstVertex, vertexStart);
                        int end = math.min(subMesh.firstVertex + subMesh.vertexCount, vertexStart + vertexCount);
                        subMesh_.vertexCount = end - subMesh_.firstVertex;
                        subMesh_.indexStart = math.max(subMesh.indexStart, indexStart);
                        end = math.min(subMesh.indexStart + subMesh.indexCount, indexStart + indexCount);
                        subMesh_.indexCount = end - subMesh_.indexStart;

                        subMesh_.firstVertex -= vertexStart;
                        subMesh_.indexStart -= indexStart;
                        // Every submesh of a piece gets the whole piece's box.
                        var bounds_ = cmMeshJob.bounds[m];
                        subMesh_.bounds = new Bounds((bounds_.c0 + bounds_.c1) * 0.5f, bounds_.c1 - bounds_.c0);
                        outputMesh_.SetSubMesh(i2, subMesh_,
                            MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds);

                        i2++;
                    }
                }

                {
                    var bounds_ = cmMeshJob.bounds[m];
                    bounds.Add(new Bounds((bounds_.c0 + bounds_.c1) * 0.5f, bounds_.c1 - bounds_.c0));

                    meshMaterials.Add(meshMaterial);
                    meshes.Add(outputMesh2);
                    // The Mesh object is still empty here; it gets its data when all pieces are
                    // applied together below.
                    combinedMeshes[m].mesh = outputMesh2;
                }
            }

            // Applies each writable mesh to the matching Mesh in list order and disposes
            // outputMeshes.
            Mesh.ApplyAndDisposeWritableMeshData(cmMeshJob.outputMeshes, meshes,
                        MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds);

            // Bounds are set after applying, since the flags stop Unity from computing them.
            for (int i=0; i<meshes.Count; i++)
            {
                meshes[i].bounds = bounds[i];
            }

            // These arrays are only marked ReadOnly, so they are freed here; xform is freed by the
            // job system.
            cmMeshJob.meshData.Dispose();
            cmMeshJob.bounds.Dispose();
            cmMeshJob.vertexStart.Dispose();
            cmMeshJob.vertexCount.Dispose();
            cmMeshJob.indexStart.Dispose();
            cmMeshJob.indexCount.Dispose();

            // The root piece lost its filter and renderer above and gets them back here; new child
            // objects already have theirs.
            for (int i=0; i<meshCount; i++)
            {
                if (!(instances[i].GetComponent<MeshFilter>()))
                {
                    instances[i].AddComponent<MeshFilter>();
                }
                if (!(instances[i].GetComponent<MeshRenderer>()))
                {
                    instances[i].AddComponent<MeshRenderer>();
                }
                var meshFilter = instances[i].GetComponent<MeshFilter>();
                meshRenderer = instances[i].GetComponent<MeshRenderer>(); // the method's meshRenderer, whose component is gone (a second declaration does not compile)

                meshFilter.sharedMesh = combinedMeshes[i].mesh;
                var meshMaterial = meshMaterials[i];
                foreach (var material in meshMaterial)
                {
                    material.hideFlags = HideFlags.HideInInspector;
                }
                // Each piece draws with the materials of the source submeshes it overlaps, in
                // source order, and takes the saved shadow settings.
                meshRenderer.sharedMaterials = meshMaterial.ToArray();
                meshRenderer.shadowCastingMode = shadowCasting;
                meshRenderer.receiveShadows = receiveShadows;
            }

            // The previous component is removed last, after every piece has its own.
            if (combinedMesh)
            {
                GameObject.DestroyImmediate(combinedMesh);
            }

            return instances;
        }

        /// <summary>
        /// Expands this object and every resulting piece until each one is a leaf. The root piece
        /// comes back as this same object carrying a new single-node component, which isLeaf
        /// accepts, so it is not expanded again.
        /// </summary>
        public virtual void ExpandAll()
        {
            var gos = new Stack<GameObject>();
            gos.Push(gameObject);
            while (gos.Count>0)
            {
                GameObject go = gos.Pop();
                var cm = go.GetComponent<CombinedMesh>();
                if (cm != null && !cm.isLeaf())
                {
                    var gos_ = go.GetComponent<CombinedMesh>().Expand();
                    foreach (var go_ in gos_)
                    {
                        gos.Push(go_);
                    }
                }
            }
        }

        /// <summary>
        /// Merges go and its hierarchy into a new object with _Combine after checking the submesh
        /// limit; go is returned unchanged when nothing below it carries this component or the
        /// limit is reached.
        /// </summary>
        public static GameObject Combine(GameObject go)
        {
            var goMeshes = go.GetComponentsInChildren<CombinedMesh>();

            if (goMeshes.Length == 0)
            {
                return go;
            }

            // Estimates the number of output submeshes by counting material changes along the
            // renderers of all found components: materials A, A, B, A count as 3.
            int goMeshesCount = 0;
            Material material = null;
            foreach (var goMesh in goMeshes)
            {
                var meshRenderer = goMesh.gameObject.GetComponent<MeshRenderer>();
                if (meshRenderer)
                {
                    var materials = goMesh.gameObject.GetComponent<MeshRenderer>().sharedMaterials;
                    foreach (var material_ in materials)
                    {
                        if (material == null)
                        {
                            material = material_;
                            goMeshesCount++;
                        }
                        else if (material_.GetInstanceID() != material.GetInstanceID())
                        {
                            material = material_;
                            goMeshesCount++;
                        }
                    }
                }
            }

            // At or above the limit the merge is refused with a warning, and go stays as it was.
            if (goMeshesCount >= 32768)
            {
                Debug.LogWarning("ERROR CombinedMesh : subMeshCount limited to 32768");
                return go;
            }

            return _Combine(go, true);
        }


        /// <summary>
        /// Walks go's hierarchy in pre-order. It copies each nested component's nodes and SubMeshes
        /// with offsets, turns plain MeshFilters into one-SubMesh nodes when mergeAll is set, and
        /// keeps empty objects that have children as plain nodes. CombineMeshDataJob then packs the
        /// collected meshes back to back, submeshes with equal materials and contiguous indices are
        /// merged, and go is destroyed. The new object is returned in go's place.
        /// </summary>
        private static GameObject _Combine(GameObject go, bool mergeAll = true)
        {
            // Check 
            var goMeshes = go.GetComponentsInChildren<CombinedMesh>();
            if (goMeshes.Length == 0)
            {
                return go;
            }

            // Create instance that will gather baked meshes
            var instance = new GameObject(go.name, typeof(MeshFilter), typeof(MeshRenderer), typeof(CombinedMesh));

            if (go.transform.parent)
            {
                instance.transform.parent = go.transform.parent;
            }

            instance.transform.localPosition = go.transform.localPosition;
            instance.transform.localRotation = go.transform.localRotation;
            instance.transform.localScale = go.transform.localScale;

            var instanceCM = instance.GetComponent<CombinedMesh>();
            instanceCM._rootId = 0;
            instanceCM._nodes = new List<Node>();
            instanceCM._subMeshes = new List<SubMesh>();


            // MeshFilters in the order their meshes will be packed; each nested component adds its
            // own filter, which holds its whole combined mesh.
            var meshFilters = new List<MeshFilter>();

            // Create Node hierarchy from existing GameObject
            // Root node
            var root = new Node();
            root.parentId = -1;

            var goStack = new Stack<Tuple<Node, GameObject>>();
            goStack.Push(new Tuple<Node, GameObject>(root, go));
            while (goStack.Count > 0)
            {
                var nodego = goStack.Pop();
                var node = nodego.Item1;
                var goc = nodego.Item2;

                // As in _Create, the id is the current list size, and it is reused when this
                // object adds no node.
                node.id = instanceCM._nodes.Count;
                node.name = goc.name;
                node.subMeshIds = new List<int>();
                var goc_CM = goc.GetComponent<CombinedMesh>();
                if (goc_CM)
                {
                    // The offsets place the nested component's nodes and ranges after everything
                    // already gathered, and its ranges continue from the end of the last SubMesh.
                    int nodesOffset = instanceCM._nodes.Count;
                    int subMeshesOffset = instanceCM._subMeshes.Count;

                    int vertexStart = instanceCM._subMeshes.Count == 0 ? 0 : 
                        instanceCM._subMeshes.Last().vertexStart + instanceCM._subMeshes.Last().vertexCount;
                    int indexStart = instanceCM._subMeshes.Count == 0 ? 0 : 
                        instanceCM._subMeshes.Last().indexStart + instanceCM._subMeshes.Last().indexCount;

                    foreach (var node_ in goc_CM._nodes)
                    {
                        var node1 = new Node();
                        node1.name = node_.name;
                        node1.id = node_.id + nodesOffset;
                        // The nested root, recognized by parentId -1 or by pointing to itself,
                        // hangs from this object's parent node; other parents shift by the offset,
                        // so parent 2 with offset 5 becomes 7.
                        node1.parentId = (node_.parentId == -1 || node_.parentId == node_.id) ? node.parentId : node_.parentId + nodesOffset;
                        if (node1.parentId != -1)
                        {
                            // Looks up the parent in the list being built, so it relies on parents
                            // coming before their children in the nested list.
                            instanceCM._nodes[node1.parentId].childrenIds.Add(node1.id);

                        }
                        node1.childrenIds = new List<int>();
                        node1.localMatrix = node_.localMatrix;
                        // Only a node's first submesh id is carried over, shifted by the offset.
                        node1.subMeshIds = (node_.subMeshIds.Count == 0) ? new List<int>() : new List<int>() { node_.subMeshIds[0] + subMeshesOffset };

                        instanceCM._nodes.Add(node1);
                    }
                    foreach (var subMesh in goc_CM._subMeshes)
                    {
                        instanceCM._subMeshes.Add(new CombinedMesh.SubMesh()
                        {
                            id = subMesh.id + subMeshesOffset,
                            vertexStart = subMesh.vertexStart + vertexStart,
                            indexStart = subMesh.indexStart + indexStart,
                            vertexCount = subMesh.vertexCount,
                            indexCount = subMesh.indexCount,
                        });
                    }

                    // The nested object's own filter is queued so its whole mesh is copied as one
                    // job entry.
                    if (goc_CM.mesh)
                    {
                        meshFilters.Add(goc.GetComponent<MeshFilter>());
                    }


                }
                else if (!goc_CM && goc.GetComponent<MeshFilter>() && mergeAll)
                {
                    var mesh = goc.GetComponent<MeshFilter>().sharedMesh;
                    if (mesh)
                    {
                        int subMeshesOffset = instanceCM._subMeshes.Count;
                        int vertexStart = instanceCM._subMeshes.Count == 0 ? 0 : 
                            instanceCM._subMeshes.Last().vertexStart + instanceCM._subMeshes.Last().vertexCount;
                        int indexStart = instanceCM._subMeshes.Count == 0 ? 0 : 
                            instanceCM._subMeshes.Last().indexStart + instanceCM._subMeshes.Last().indexCount;

                        int indexCount = 0;
                        // All submesh index counts of the plain mesh add up to the single range it
                        // gets.
                        for (int i = 0; i < mesh.subMeshCount; i++)
                        {
                            indexCount += (int)mesh.GetIndexCount(i);
                        }
                        instanceCM._subMeshes.Add(new CombinedMesh.SubMesh()
                        {
                            id = subMeshesOffset,
                            vertexStart = vertexStart,
                            indexStart = indexStart,
                            vertexCount = mesh.vertexCount,
                            indexCount = indexCount,
                        });

                        meshFilters.Add(goc.GetComponent<MeshFilter>());

                        if (node.parentId != -1)
                        {
                            instanceCM._nodes[node.parentId].childrenIds.Add(node.id);
                        }
                        // Plain nodes keep the GameObject's local TRS.
                        node.localMatrix = Matrix4x4.TRS(goc.transform.localPosition, goc.transform.localRotation, goc.transform.localScale);

                        node.subMeshIds = new List<int>() {subMeshesOffset};
                        node.childrenIds = new List<int>(goc.transform.childCount);

                        instanceCM._nodes.Add(node);
                    }
                }
                else if (goc.transform.childCount > 0)
                {
                    // An object without a mesh but with children becomes an empty node, so the
                    // hierarchy below it stays linked; objects with neither add no node.
                    if (node.parentId != -1)
                    {
                        instanceCM._nodes[node.parentId].childrenIds.Add(node.id);
                    }
                    node.localMatrix = Matrix4x4.TRS(goc.transform.localPosition, goc.transform.localRotation, goc.transform.localScale);
                    node.childrenIds = new List<int>(goc.transform.childCount);
                    instanceCM._nodes.Add(node);
                }

                // The children of every object are pushed, nested components included, in reverse
                // so they are popped in sibling order.
                for (int i=goc.transform.childCount-1; i>=0; i--)
                {
                    var child = goc.transform.GetChild(i).gameObject;
                    var child_node = new Node();
                    child_node.parentId = node.id;
                    goStack.Push(new Tuple<Node, GameObject>(child_node, child));
                }
            }

            // Create job input
            var cmMeshJob = new CombineMeshDataJob();
            // Job inputs are sized from the collected filters, and the starts are recomputed from
            // the meshes themselves as running totals.
            cmMeshJob.CreateInputArrays(meshFilters.Count);
            var meshes = new List<Mesh>(meshFilters.Count);

            int vertexStart_ = 0;
            int indexStart_ = 0;


            for (int i=0; i<meshFilters.Count; i++)
            {
                var meshFilter = meshFilters[i];
                var go_ = meshFilter.gameObject;
                var mesh = meshFilter.sharedMesh;
                meshes.Add(mesh);
                cmMeshJob.vertexStart[i] = vertexStart_;
                cmMeshJob.indexStart[i] = indexStart_;
                // Each mesh is moved into go's local space, which the new object shares.
                cmMeshJob.xform[i] = go.transform.localToWorldMatrix.inverse * go_.transform.localToWorldMatrix;
                vertexStart_ += mesh.vertexCount;

                for (int j = 0; j < mesh.subMeshCount; j++) {
                    indexStart_ += (int) mesh.GetIndexCount(j);
                }

                cmMeshJob.bounds[i] = new float3x2(new float3(float.PositiveInfinity), new float3(float.NegativeInfinity));
            }            

            cmMeshJob.meshData = Mesh.AcquireReadOnlyMeshData(meshes);

            // Create and allocate output mesh
            var meshDataArray = Mesh.AllocateWritableMeshData(1);
            cmMeshJob.outputMesh = meshDataArray[0];
            cmMeshJob.outputMesh.SetIndexBufferParams(indexStart_, IndexFormat.UInt32);
            cmMeshJob.outputMesh.SetVertexBufferParams(vertexStart_, new VertexAttributeDescriptor[]
                {
                    new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
                    new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1)
                });
            int innerLoopBatchCount = 4;
            // One Execute per collected mesh; Complete blocks before the bounds are read.
            var handle = cmMeshJob.Schedule(meshFilters.Count, innerLoopBatchCount);

            handle.Complete();

            // Create full mesh (possibly with multiple submeshes)
            var outputMesh = new Mesh();
            outputMesh.name = go.name;

            // Compute total bounds
            float3x2 bounds = new float3x2(
                new float3(float.PositiveInfinity), new float3(float.NegativeInfinity));
            // The union of the per-mesh boxes is used for the whole mesh.
            for (int i = 0; i < meshFilters.Count; i++)
            {
                var b = cmMeshJob.bounds[i];
                bounds.c0 = math.min(bounds.c0, b.c0);
                bounds.c1 = math.max(bounds.c1, b.c1);
            }

            // Set up submeshes

            // Gather materials and submeshes
            var materials = new List<Material>();
            var descriptors = new List<SubMeshDescriptor>();

            // Running positions in the packed buffers, advanced over every source submesh whether
            // it starts a new group, extends one or is skipped.
            int firstVertex = 0;
            int nbVertices = 0;
            int subMeshIndexStart = 0;
            int subMeshIndexCount = 0;

            // Per mesh
            for (int i = 0; i < meshFilters.Count; i++)
            {
                var mesh = GetMaterials(meshFilters[i].gameObject);
                if (mesh.Length == 0)
                {
                    // A mesh without renderer adds no material group; its ranges are skipped.
                    for (int k = 0; k < cmMeshJob.meshData[i].subMeshCount; k++)
                    {
                        var skipped = cmMeshJob.meshData[i].GetSubMesh(k);
                        subMeshIndexStart += skipped.indexCount;
                        firstVertex += skipped.vertexCount;
                    }
                    continue;
                }

                // For each materials
                int j = 0;
                while (j < cmMeshJob.meshData[i].subMeshCount)
                {
                    // Each source submesh either extends the last group, when it has the same
                    // material and starts exactly where that group ends, or opens a new group. Two
                    // meshes, each with one submesh of 36 indices and material A, give one group
                    // of 72 indices starting at 0.
                    var descriptor = cmMeshJob.meshData[i].GetSubMesh(j);

                    // Source submesh j draws with renderer material j.
                    var material = mesh[j];
                    subMeshIndexCount = descriptor.indexCount;
                    nbVertices = descriptor.vertexCount;

                    // Seek last merged material

                    if (materials.Any() && materials.Last().GetInstanceID() == material.GetInstanceID()
                        && descriptors.Last().indexStart + descriptors.Last().indexCount == subMeshIndexStart)
                    {
                        // Update
                        var lastDescriptor = descriptors.Last();
                        lastDescriptor.indexCount += subMeshIndexCount;
                        lastDescriptor.vertexCount += nbVertices;
                        // The group's box grows by the box of the whole source mesh.
                        var subBounds = cmMeshJob.bounds[i];
                        subBounds.c0 = math.min(lastDescriptor.bounds.min, subBounds.c0);
                        subBounds.c1 = math.max(lastDescriptor.bounds.max, subBounds.c1);
                        lastDescriptor.bounds = new Bounds((subBounds.c0 + subBounds.c1) * 0.5f, subBounds.c1-subBounds.c0);
                        descriptors[descriptors.Count - 1] = lastDescriptor;

                        subMeshIndexStart += subMeshIndexCount;
                        firstVertex += nbVertices;
                        subMeshIndexCount = lastDescriptor.indexCount;
                        nbVertices = lastDescriptor.vertexCount;
                    }
                    else
                    {
                        // Create
                        var subMesh = new SubMeshDescriptor(subMeshIndexStart, subMeshIndexCount, MeshTopology.Triangles);
                        subMesh.firstVertex = firstVertex;
                        subMesh.vertexCount = nbVertices;
                        var subBounds = cmMeshJob.bounds[i];
                        subMesh.bounds = new Bounds((subBounds.c0 + subBounds.c1) * 0.5f, subBounds.c1 - subBounds.c0);
                        materials.Add(mesh[j]);
                        descriptors.Add(subMesh);
                        firstVertex += nbVertices;
                        subMeshIndexStart += subMeshIndexCount;
                        subMeshIndexCount = 0;
                        nbVertices = 0;
 
                    }
                    j++;
                }
            }

            // The count must be set before the descriptors are written.
            cmMeshJob.outputMesh.subMeshCount = descriptors.Count;

            for (int i=0; i<descriptors.Count; i++)
            {
                var subMesh = descriptors[i];

                cmMeshJob.outputMesh.SetSubMesh(i, subMesh,
                    MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds);
                
            }

            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, new Mesh[1] { outputMesh }, 
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds);

            outputMesh.bounds = new Bounds((bounds.c0 + bounds.c1) * 0.5f, bounds.c1 - bounds.c0);

            cmMeshJob.meshData.Dispose();
            cmMeshJob.bounds.Dispose();

            instanceCM.mesh = outputMesh;

            var meshFilter2 = instance.GetComponent<MeshFilter>();
            var meshRenderer = instance.GetComponent<MeshRenderer>();

            meshFilter2.sharedMesh = outputMesh;
            // hideFlags change the shared material objects themselves.
            foreach (var material in materials)
            {
                material.hideFlags = HideFlags.HideInInspector;
            }
            meshRenderer.sharedMaterials = materials.ToArray();

            // The source hierarchy, nested components included, is destroyed, so callers must use
            // the returned object.
            GameObject.DestroyImmediate(go);

            return instance;
        }

        // Remove branches made only of existing CombinedMeshes
        private static void CombineClean(GameObject go)
        {
            // Keeps objects without this component and each of their ancestors up to go, then
            // destroys everything else under go, branch by branch.
            var validTransforms = new HashSet<int>();

            var trs = go.GetComponentsInChildren<Transform>();
            // Gather valid transforms
            foreach (var tr in trs)
            {
                if (go.GetComponents(typeof(Component)).Length <= 1) {
                    break;
                }

                if (!tr.GetComponent<CombinedMesh>())
                {
                    validTransforms.Add(tr.transform.GetInstanceID());
                    
                    var parent = tr.transform.parent;
                    if (parent)
                    {
                        while (parent.gameObject != go)
                        {
                            validTransforms.Add(parent.transform.GetInstanceID());
                            parent = parent.transform.parent;
                        }
                        validTransforms.Add(go.transform.GetInstanceID());
                    }
                    
                }
            }

            // Remove invalid transforms
            var stk = new Stack<GameObject>();
            // Walks down from go; an object outside the set is destroyed with its whole subtree,
            // so its children are never visited.
            stk.Push(go);
            while (stk.Count > 0)
            {
                var go1 = stk.Pop();
                if (validTransforms.Contains(go1.transform.GetInstanceID()))
                {
                    foreach (Transform tr in go1.transform)
                    {
                        stk.Push(tr.gameObject);
                    }
                }
                else
                {
                    GameObject.DestroyImmediate(go1);
                }
            }

        }

        /// <summary>
        /// Span of SubMesh ids used by a branch: start is the smallest id and count is the number
        /// of nodes that carry one.
        /// </summary>
        private struct Interval
        {
            public int id;
            public int start;
            public int count;
        }

        // (Deep) clone node and its children recursively
        private Tuple<List<Node>, Interval> CloneBranch(int id)
        {
            // Copies the subtree rooted at id into a new list, with ids renumbered in pre-order
            // from 0, the clone root's parent set to -1, and each node's first submesh id kept.
            // Those ids are then rebased so the smallest becomes 0; for example 7, 8, 9 become 0,
            // 1, 2.
            var clone = new List<CombinedMesh.Node>();
            var node = _nodes[id];
            var interval = new Interval()
            {
                id = 0,
                start = -1,
                count = 0,
            };
            var cloneNode = new Node();

            cloneNode.parentId = -1;
            var nodeStack = new Stack<Tuple<Node, Node>>();
            nodeStack.Push(new Tuple<Node, Node>(node, cloneNode));
            while (nodeStack.Count>0)
            {
                var nodeCouple = nodeStack.Pop();
                var node_ = nodeCouple.Item1;
                var clone_ = nodeCouple.Item2;

                clone_.id = clone.Count;
                clone_.name = node_.name;
                clone_.subMeshIds = (node_.subMeshIds.Count > 0) ? new List<int>() { node_.subMeshIds[0] } : new List<int>();
                clone_.localMatrix = node_.localMatrix;
                // A parent is added before any of its children is popped, so its childrenIds list
                // already exists by then.
                if (clone_.parentId != -1)
                {
                    clone[clone_.parentId].childrenIds.Add(clone_.id);
                }
                clone.Add(clone_);
                if (node_.subMeshIds.Count > 0)
                {
                    interval.start = (interval.start==-1) ? node_.subMeshIds[0] : Math.Min(interval.start, node_.subMeshIds[0]);
                    interval.count++;
                }
                // Created after the node is in the list but before any child is popped, since the
                // children are pushed only below.
                clone_.childrenIds = new List<int>(node_.childrenIds.Count);
                for (int i=node_.childrenIds.Count-1; i>=0; i--)
                {
                    var child = _nodes[node_.childrenIds[i]];
                    var cloneChild = new Node();
                    cloneChild.parentId = clone_.id;
                    nodeStack.Push(new Tuple<Node, Node>(child, cloneChild));
                }
            }

            // Rebasing makes the ids index the piece's own SubMesh list, which is built from the
            // same span.
            foreach (var node_ in clone)
            {
                if (node_.subMeshIds.Count > 0)
                {
                    node_.subMeshIds[0] -= interval.start;
                }
            }

            return new Tuple<List<Node>, Interval>(clone, interval);
        }

        /// <summary>
        /// Copies one source mesh per Execute into its slice of a shared output mesh: positions and
        /// normals are moved into the target space, and indices are shifted by the slice's vertex
        /// start.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct CombineMeshDataJob : IJobParallelFor
        {
            [ReadOnly]
            public Mesh.MeshDataArray meshData;
            /// <summary>
            /// Written by all Execute calls at once; their ranges do not overlap.
            /// </summary>
            public Mesh.MeshData outputMesh;

            /// <summary>
            /// Freed by the job system once the job completes; bounds is not, because callers read
            /// it afterwards.
            /// </summary>
            [DeallocateOnJobCompletion, ReadOnly]
            public NativeArray<int> vertexStart;
            [DeallocateOnJobCompletion, ReadOnly]
            public NativeArray<int> indexStart;
            [DeallocateOnJobCompletion, ReadOnly]
            public NativeArray<float4x4> xform;
            public NativeArray<float3x2> bounds;

            /// <summary>
            /// Scratch buffers kept in the job struct; the attribute turns off the container safety
            /// checks for these fields.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            private NativeArray<float3> tempVertices;
            [NativeDisableContainerSafetyRestriction]
            private NativeArray<float3> tempNormals;

            /// <summary>
            /// Allocates the per-mesh inputs and the bounds output without clearing them, so
            /// callers write every slot before scheduling.
            /// </summary>
            public void CreateInputArrays(int meshCount)
            {
                vertexStart = new NativeArray<int>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                indexStart = new NativeArray<int>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                xform = new NativeArray<float4x4>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                bounds = new NativeArray<float3x2>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            }

            public void Execute(int index)
            {
                var mesh = meshData[index];
                int vertexCount = mesh.vertexCount;
                var xform_ = xform[index];
                // Normals use the inverse-transpose so they stay perpendicular under non-uniform
                // scale: with x scaled by 2, the normal (1,1,0) of the plane x + y = 0 becomes
                // (0.5,1,0) before normalizing, which matches the stretched plane.
                var normalXform_ = math.transpose(math.inverse(xform_));
                int vertexStart_ = vertexStart[index];

                // The buffers are reallocated only when they are missing or smaller than the
                // current mesh needs.
                if (!tempVertices.IsCreated || tempVertices.Length < vertexCount)
                {
                    if (tempVertices.IsCreated)
                    {
                        tempVertices.Dispose();
                    }
                    tempVertices = new NativeArray<float3>(vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                }
                if (!tempNormals.IsCreated || tempNormals.Length < vertexCount)
                {
                    if (tempNormals.IsCreated)
                    {
                        tempNormals.Dispose();
                    }
                    tempNormals = new NativeArray<float3>(vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                }
                // float3 and Vector3 share the same three-float layout, so the buffers can be
                // filled through a reinterpreted view.
                mesh.GetVertices(tempVertices.Reinterpret<Vector3>());
                mesh.GetNormals(tempNormals.Reinterpret<Vector3>());

         
                var vertices = outputMesh.GetVertexData<Vector3>();
                var normals = outputMesh.GetVertexData<Vector3>(1);

                // The box is grown in a local copy and written back once, since the NativeArray
                // indexer returns a copy of the element.
                var bounds_ = bounds[index];
                for (int i=0; i<vertexCount; i++)
                {
                    var v = tempVertices[i];
                    // w = 1 applies the translation to positions; normals use w = 0 to ignore it.
                    v = math.mul(xform_, new float4(v,1)).xyz;
                    // Vertices land from vertexStart_ onward, in the slice reserved for this mesh.
                    vertices[i + vertexStart_] = v;
                    var n = tempNormals[i];
                    n = math.normalize(math.mul(normalXform_, new float4(n, 0)).xyz);
                    normals[i + vertexStart_] = n;
                    bounds_.c0 = math.min(bounds_.c0, v);
                    bounds_.c1 = math.max(bounds_.c1, v);
                }
                bounds[index] = bounds_;               
                
                // The source's whole index buffer is copied as one block, whose length is the sum
                // of all submesh index counts.
                int indexStart_ = indexStart[index];
                int indexCount = 0;
                for (int i = 0; i < mesh.subMeshCount; i++) {
                    indexCount += mesh.GetSubMesh(i).indexCount;
                }

                var indices = outputMesh.GetIndexData<int>();
                // Source indices may be 16 or 32 bits while output is always 32 bits, and each
                // index is shifted by vertexStart_, so index 5 of a mesh starting at vertex 100
                // becomes 105.
                if (mesh.indexFormat == IndexFormat.UInt16)
                {
                    var tempIndices = mesh.GetIndexData<UInt16>();
                    for (int i=0; i< indexCount; i++)
                    {
                        indices[i + indexStart_] = vertexStart_ + tempIndices[i];
                    }
                }
                else
                {
                    var tempIndices = mesh.GetIndexData<int>();
                    for (int i = 0; i < indexCount; i++)
                    {
                        indices[i + indexStart_] = vertexStart_ + tempIndices[i];
                    }
                }
            }
        }

        /// <summary>
        /// A run of consecutive source submeshes sharing one material, from (meshBegin,
        /// subMeshBegin) to (meshEnd, subMeshEnd) inclusive, counted across mesh boundaries.
        /// </summary>
        public struct MeshMaterial
        {
            public Material material;
            public int meshBegin;
            public int meshEnd;
            public int subMeshBegin;
            public int subMeshEnd;
        }

        /// <summary>
        /// Cuts one piece per Execute out of a single source mesh: it copies a vertex range, moves
        /// it into the piece's space and rebases the matching index range to start at vertex 0.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct ExpandMeshDataJob : IJobParallelFor
        {
            [ReadOnly]
            public Mesh.MeshDataArray meshData;
            /// <summary>
            /// One writable mesh per piece, each written by a single Execute.
            /// </summary>
            public Mesh.MeshDataArray outputMeshes;

            /// <summary>
            /// These are only marked ReadOnly, so Expand disposes them itself after the job.
            /// </summary>
            [ReadOnly]
            public NativeArray<int> vertexStart;
            [ReadOnly]
            public NativeArray<int> vertexCount;
            [ReadOnly]
            public NativeArray<int> indexStart;
            [ReadOnly]
            public NativeArray<int> indexCount;
            /// <summary>
            /// Freed by the job system when the job completes.
            /// </summary>
            [DeallocateOnJobCompletion, ReadOnly]
            public NativeArray<float4x4> xform;
            /// <summary>
            /// Starts at plus and minus infinity for each piece and holds the piece's box after
            /// completion.
            /// </summary>
            public NativeArray<float3x2> bounds;

            [NativeDisableContainerSafetyRestriction]
            private NativeArray<float3> tempVertices;
            [NativeDisableContainerSafetyRestriction]
            private NativeArray<float3> tempNormals;

            /// <summary>
            /// Allocates all per-piece arrays without clearing them; Expand writes every slot for
            /// its meshCount pieces before scheduling.
            /// </summary>
            public void CreateOutputArrays(int meshCount)
            {
                vertexStart = new NativeArray<int>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                vertexCount = new NativeArray<int>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                indexStart = new NativeArray<int>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                indexCount = new NativeArray<int>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                xform = new NativeArray<float4x4>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                bounds = new NativeArray<float3x2>(meshCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            }

            public void Execute(int index)
            {
                // Every piece reads the same source mesh.
                var mesh = meshData[0];
                int _vertexCount = vertexCount[index];
                int _vertexStart = vertexStart[index];
                var xform_ = xform[index];

                // The buffers are sized for the whole source mesh, since the piece's range is read
                // at its original positions.
                if (!tempVertices.IsCreated || tempVertices.Length < mesh.vertexCount)
                {
                    if (tempVertices.IsCreated)
                    {
                        tempVertices.Dispose();
                    }
                    tempVertices = new NativeArray<float3>(mesh.vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                }
                if (!tempNormals.IsCreated || tempNormals.Length < mesh.vertexCount)
                {
                    if (tempNormals.IsCreated)
                    {
                        tempNormals.Dispose();
                    }
                    tempNormals = new NativeArray<float3>(mesh.vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                }


                // All source vertices and normals are read on each Execute, and then only the
                // piece's range is used.
                mesh.GetVertices(tempVertices.Reinterpret<Vector3>());
                mesh.GetNormals(tempNormals.Reinterpret<Vector3>());

                var vertices = outputMeshes[index].GetVertexData<Vector3>();
                var normals = outputMeshes[index].GetVertexData<Vector3>(1);

                var bounds_ = bounds[index];
                // Source vertex i goes to position i - _vertexStart in the piece.
                for (int i = _vertexStart; i < _vertexStart + _vertexCount; i++)
                {
                    var v = tempVertices[i];
                    v = math.mul(xform_, new float4(v, 1)).xyz;
                    vertices[i - _vertexStart] = v;
                    var n = tempNormals[i];
                    // Normals use the same matrix as positions, with w = 0 to drop the
                    // translation, and are then normalized.
                    n = math.normalize(math.mul(xform_, new float4(n, 0)).xyz);
                    normals[i - _vertexStart] = n;
                    bounds_.c0 = math.min(bounds_.c0, v);
                    bounds_.c1 = math.max(bounds_.c1, v);          
                }
                bounds[index] = bounds_;

                int _indexStart = indexStart[index];
                int _indexCount = indexCount[index];

                var indices = outputMeshes[index].GetIndexData<int>();
                // Indices in the piece's range are rebased by the piece's vertex start: index 105
                // with start 100 becomes 5.
                if (mesh.indexFormat == IndexFormat.UInt16)
                {
                    var tempIndices = mesh.GetIndexData<UInt16>();
                    for (int i = _indexStart; i < _indexStart + _indexCount; i++)
                    {
                        indices[i - _indexStart] = tempIndices[i] - _vertexStart;
                    }
                }
                else
                {
                    var tempIndices = mesh.GetIndexData<int>();
                    for (int i = _indexStart; i < _indexStart + _indexCount; i++)
                    {
                        indices[i - _indexStart] = tempIndices[i] - _vertexStart;
                    }
                }
            }
        }
    }
}
