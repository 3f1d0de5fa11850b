using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using EvteTix.GeoCore;

namespace EvteTix.Algorithms
{
    /// <summary>
    /// Result of instance detection.
    /// </summary>
    public sealed class InstanceGroup
    {
        /// <summary>
        /// The representative mesh for this group.
        /// </summary>
        public required GeoMesh PrototypeMesh;

        /// <summary>
        /// All nodes that reference this mesh.
        /// </summary>
        public required List<GeoNode> Nodes;

        /// <summary>
        /// Per-node transform to apply when collapsing to a single prototype mesh.
        /// Index corresponds to <see cref="Nodes"/>; the i-th node's actual world transform
        /// equals <c>NodeMeshTransforms[i] * TRS(node)</c> when this is non-null.
        /// Null means all nodes share the prototype's exact mesh (TRS alone is correct).
        /// </summary>
        public List<Matrix4x4> NodeMeshTransforms;
    }

    /// <summary>
    /// Result of an instancing pass.
    /// </summary>
    public sealed class InstancingResult
    {
        /// <summary>
        /// Groups of nodes that share the same mesh.
        /// </summary>
        public required List<InstanceGroup> Groups;

        /// <summary>
        /// Number of mesh-bearing nodes before instancing.
        /// </summary>
        public required int OriginalMeshCount;

        /// <summary>
        /// Number of unique meshes after merging duplicates.
        /// </summary>
        public required int UniqueMeshCount;
    }

    /// <summary>
    /// Detects instances (nodes sharing the same mesh data) and consolidates them.
    /// </summary>
    public static class InstanceDetector
    {
        // --- Heuristics ---
        // Instancing is an optimization. The cost of a hash miss (we fail to merge two
        // meshes that could have been merged) is larger output or a draw call that
        // could have been instanced, not a break in correctness.
        //
        // Exact matching relies on bit-identical mesh data. Rigid-transform mode, enabled
        // explicitly via options, additionally matches meshes that differ by rotation,
        // translation and uniform scale within a tolerance.

        /// <summary>
        /// Detects instances among nodes based on mesh content hashes.
        /// Nodes whose meshes hash to the same value form a group.
        /// </summary>
        /// <param name="nodes">One-dimensional list of all nodes (flat). Use <see cref="GeoNodeTree.GetAllNodesFlat"/>.</param>
        /// <returns>Instancing result containing groups and statistics.</returns>
        public static InstancingResult DetectInstances(IReadOnlyList<GeoNode> nodes) =>
            DetectInstances(nodes, null);

        /// <summary>
        /// Detects instances among nodes with configurable grouping criteria.
        /// </summary>
        /// <param name="nodes">One-dimensional list of all nodes (flat). Use <see cref="GeoNodeTree.GetAllNodesFlat"/>.</param>
        /// <param name="options">Configuration options. If null, default options are used (group by material, no scale grouping).</param>
        /// <returns>Instancing result containing groups and statistics.</returns>
        public static InstancingResult DetectInstances(
            IReadOnlyList<GeoNode> nodes,
            InstanceDetectorOptions options)
        {
            // --- Collect mesh-bearing nodes ---
            bool l_groupByMaterial = options?.GroupByMaterial ?? true;
            // When options is null, scale grouping is off, so nodes with the same mesh and
            // different scales share one group.
            bool l_groupByScale = options?.GroupByScale ?? false;
            // Scale sub-grouping reuses the rigid-transform tolerance, so a default 1e-4 puts
            // scales 1.00005 and 1.0 in the same bucket.
            float l_scaleTolerance = options?.RigidTransformTolerance ?? 1e-4f; // reuse tolerance for scale matching

            // flatIndex is the position in the input list, recorded before nodes without a mesh
            // are skipped.
            var l_meshNodes = new List<(int flatIndex, GeoNode node, GeoMesh mesh)>();
            for (int l_i = 0; l_i < nodes.Count; l_i++)
            {
                if (nodes[l_i].Mesh != null)
                {
                    l_meshNodes.Add((l_i, nodes[l_i], nodes[l_i].Mesh));
                }
            }

            // Counts mesh-bearing nodes rather than distinct meshes, so two nodes sharing one mesh
            // object count as two.
            int l_originalMeshCount = l_meshNodes.Count;

            // --- Compute hashes (parallel for large scenes) ---
            var l_hashes = new ulong[l_originalMeshCount];

            // Each iteration writes only its own slot of l_hashes, so the parallel loop needs no
            // locking.
            if (l_originalMeshCount >= s_parallelThreshold)
            {
                Parallel.For(0, l_originalMeshCount, s_parallelOptions, l_i =>
                {
                    // With GroupByMaterial the hash includes the material; otherwise only geometry
                    // is hashed, and a prototype may carry a material that differs from the one
                    // some of its nodes had.
                    l_hashes[l_i] = l_groupByMaterial
                        ? MeshHasher.ComputeHash(l_meshNodes[l_i].mesh)
                        : MeshHasher.ComputeGeometryHash(l_meshNodes[l_i].mesh);
                });
            }
            else
            {
                // Same hashing as the parallel branch, used for fewer than 64 mesh-bearing nodes.
                for (int l_i = 0; l_i < l_originalMeshCount; l_i++)
                {
                    l_hashes[l_i] = l_groupByMaterial
                        ? MeshHasher.ComputeHash(l_meshNodes[l_i].mesh)
                        : MeshHasher.ComputeGeometryHash(l_meshNodes[l_i].mesh);
                }
            }

            // --- Group by hash ---
            // Hash collisions are theoretically possible but considered negligible
            // for typical scene sizes; no further verification is done.
            var l_hashGroups = new Dictionary<ulong, List<(GeoNode node, GeoMesh mesh)>>();

            for (int l_i = 0; l_i < l_originalMeshCount; l_i++)
            {
                ulong l_hash = l_hashes[l_i];
                // Buckets are filled in input order, so the first node of each bucket is the
                // earliest in the flat list.
                if (!l_hashGroups.TryGetValue(l_hash, out var l_group))
                {
                    l_group = new List<(GeoNode node, GeoMesh mesh)>();
                    l_hashGroups[l_hash] = l_group;
                }
                l_group.Add((l_meshNodes[l_i].node, l_meshNodes[l_i].mesh));
            }

            // --- Build groups (with optional scale subgrouping) ---
            List<MeshRepresentative> l_representatives = BuildRepresentatives(
                l_hashGroups, l_groupByScale, l_scaleTolerance);

            // --- Optionally extend exact-match groups with rigid-transform equivalence ---
            // When UseRigidTransform is enabled, detect meshes that differ only by a
            // rigid transform (rotation + translation, optionally uniform scale;
            // reflections excluded).
            // Runs after exact bucketing so the common exact case is always found first.
            var l_groups = new List<InstanceGroup>();
            // Starts as the number of representatives, which with scale grouping can exceed the
            // number of distinct hashes.
            int l_uniqueMeshCount = l_representatives.Count;

            // The explicit true comparison means a null options object always takes the
            // exact-match branch.
            if (options?.UseRigidTransform == true)
            {
                // Each representative absorbed into another by a rigid match removes one unique
                // mesh from the count.
                l_uniqueMeshCount -= BuildGroupsWithRigid(
                    l_representatives,
                    options.RigidTransformTolerance,
                    l_groups,
                    l_groupByMaterial,
                    l_groupByScale);
            }
            else
            {
                foreach (var l_rep in l_representatives)
                {
                    // A representative with a single node has nothing to share, so it yields no
                    // group, but it still counts in l_uniqueMeshCount.
                    if (l_rep.Nodes.Count < 2)
                        continue;

                    l_groups.Add(new InstanceGroup
                    {
                        PrototypeMesh = l_rep.Mesh,
                        Nodes = l_rep.Nodes,
                    });
                }
            }

            return new InstancingResult
            {
                Groups = l_groups,
                OriginalMeshCount = l_originalMeshCount,
                UniqueMeshCount = l_uniqueMeshCount,
            };
        }

        /// <summary>
        /// Applies instancing to the scene hierarchy by merging duplicate meshes.
        /// Handles per-node transforms: when rigid-transform instancing maps a mesh
        /// onto its prototype with a different pose, the residual transform is
        /// combined with the node's local transform:
        /// - Leaf nodes with uniform scale get the residual composed into their TRS.
        /// - Other nodes (with children or non-uniform scale) get the mesh moved to a new child node
        ///   carrying the residual, preserving bearer transform semantics.
        /// </summary>
        /// <param name="result">Instancing result from <see cref="DetectInstances(IReadOnlyList{GeoNode})"/>.</param>
        public static void ApplyInstancing(InstancingResult result)
        {
            foreach (var l_group in result.Groups)
            {
                // A null transform list marks an exact group: every node takes the prototype mesh
                // and keeps its TRS unchanged.
                if (l_group.NodeMeshTransforms == null)
                {
                    foreach (var l_node in l_group.Nodes)
                        l_node.Mesh = l_group.PrototypeMesh;
                    continue;
                }

                for (int l_i = 0; l_i < l_group.Nodes.Count; l_i++)
                {
                    var l_node = l_group.Nodes[l_i];
                    Matrix4x4 l_residual = l_group.NodeMeshTransforms[l_i];

                    // Exact Identity equality only; a residual that is within float noise of
                    // identity still goes through decomposition below.
                    if (l_residual == Matrix4x4.Identity)
                    {
                        l_node.Mesh = l_group.PrototypeMesh;
                        continue;
                    }

                    // A node with children cannot absorb the residual, because changing its TRS
                    // would move every descendant; a node with non-uniform scale cannot absorb it
                    // without shear.
                    if (l_node.Children.Count > 0
                        || l_node.Scale.X != l_node.Scale.Y || l_node.Scale.Y != l_node.Scale.Z)
                    {
                        // Bearer node: cannot change own transform without affecting
                        // descendants. Move mesh to a child node carrying the residual.
                        var l_meshChild = new GeoNode
                        {
                            Name = l_node.Name != null ? l_node.Name + "_instance" : null,
                            Mesh = l_group.PrototypeMesh,
                        };
                        // The residual is decomposed into the child's TRS; the child takes the
                        // node's mesh, and the node becomes mesh-less.
                        Matrix4x4.Decompose(l_residual,
                            out Vector3 l_resSc, out Quaternion l_resRot, out Vector3 l_resTrans);
                        l_meshChild.Scale = l_resSc;
                        l_meshChild.Rotation = l_resRot;
                        l_meshChild.Translation = l_resTrans;

                        // The mesh is cleared before the child is added so that the geometry is
                        // not drawn twice.
                        l_node.Mesh = null;
                        l_node.Children.Add(l_meshChild);
                        continue;
                    }

                    // Leaf node: compose residual into node TRS.
                    Matrix4x4 l_old = Matrix4x4.CreateScale(l_node.Scale)
                                    * Matrix4x4.CreateFromQuaternion(l_node.Rotation)
                                    * Matrix4x4.CreateTranslation(l_node.Translation);
                    // System.Numerics uses row vectors, so residual * old applies the residual
                    // first, in mesh space, and then the node's TRS.
                    Matrix4x4 l_new = l_residual * l_old;
                    // Decompose keeps only scale, rotation and translation; with the node's
                    // uniform scale l_new has no shear.
                    Matrix4x4.Decompose(l_new,
                        out Vector3 l_newSc, out Quaternion l_newRot, out Vector3 l_newTrans);
                    l_node.Scale = l_newSc;
                    l_node.Rotation = l_newRot;
                    l_node.Translation = l_newTrans;
                    l_node.Mesh = l_group.PrototypeMesh;
                }
            }
        }

        // ==================== INTERNAL ====================

        private static readonly ParallelOptions s_parallelOptions = new()
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount,
        };

        /// <summary>
        /// Holds one mesh and every node that will share it. Nodes[0] is the node whose mesh became
        /// Mesh.
        /// </summary>
        private sealed class MeshRepresentative
        {
            public required GeoMesh Mesh;
            public required List<GeoNode> Nodes;
        }

        /// <summary>
        /// Below this mesh count, parallel hashing overhead exceeds the benefit,
        /// so hashing runs sequentially.
        /// </summary>
        private const int s_parallelThreshold = 64;

        /// <summary>
        /// Builds mesh representatives from hash-grouped buckets.
        /// Each representative owns the group of nodes whose meshes share a hash.
        /// When <paramref name="p_groupByScale"/> is true, the bucket is
        /// further split into sub-buckets by node scale within <paramref name="p_scaleTolerance"/>.
        /// </summary>
        private static List<MeshRepresentative> BuildRepresentatives(
            Dictionary<ulong, List<(GeoNode node, GeoMesh mesh)>> p_hashGroups,
            bool p_groupByScale,
            float p_scaleTolerance)
        {
            // The capacity is a lower bound; scale splitting can add more entries than there are
            // hash buckets.
            var l_representatives = new List<MeshRepresentative>(p_hashGroups.Count);

            foreach (var l_hashGroup in p_hashGroups.Values)
            {
                // Without scale grouping the first node's mesh becomes the prototype for the whole
                // bucket.
                if (!p_groupByScale)
                {
                    // No scale split — single representative per hash bucket.
                    l_representatives.Add(new MeshRepresentative
                    {
                        Mesh = l_hashGroup[0].mesh,
                        Nodes = l_hashGroup.ConvertAll(p => p.node),
                    });
                    continue;
                }

                // Subgroup by scale: list of (scale, nodes, mesh) per matching-scale bucket.
                var l_scaleBuckets = new List<(Vector3 scale, List<GeoNode> nodes, GeoMesh mesh)>();
                foreach (var l_entry in l_hashGroup)
                {
                    GeoNode l_node = l_entry.node;
                    GeoMesh l_mesh = l_entry.mesh;

                    bool l_placed = false;
                    // Greedy first-fit: each node is compared against the bucket's first scale
                    // only, so scale drift can chain across buckets, for example 1.0, 1.00008,
                    // 1.00016 landing in two buckets.
                    for (int l_j = 0; l_j < l_scaleBuckets.Count; l_j++)
                    {
                        if (ScalesMatch(l_scaleBuckets[l_j].scale, l_node.Scale, p_scaleTolerance))
                        {
                            l_scaleBuckets[l_j].nodes.Add(l_node);
                            l_placed = true;
                            break;
                        }
                    }

                    if (!l_placed)
                    {
                        // The bucket keeps its founding node's scale and mesh for all later
                        // comparisons.
                        l_scaleBuckets.Add((l_node.Scale, new List<GeoNode> { l_node }, l_mesh));
                    }
                }

                foreach (var l_bucket in l_scaleBuckets)
                {
                    var l_nodes = l_bucket.nodes;
                    GeoMesh l_mesh = l_bucket.mesh; // Mesh of the first node placed in this scale bucket.
                    l_representatives.Add(new MeshRepresentative
                    {
                        Mesh = l_mesh,
                        Nodes = l_nodes,
                    });
                }
            }

            return l_representatives;
        }

        /// <summary>
        /// Returns true if scales are equal within tolerance. Used by sub-grouping.
        /// </summary>
        private static bool ScalesMatch(Vector3 p_a, Vector3 p_b, float p_tolerance)
        {
            // Strict less-than on each axis, so a difference exactly equal to the tolerance does
            // not match.
            return MathF.Abs(p_a.X - p_b.X) < p_tolerance
                && MathF.Abs(p_a.Y - p_b.Y) < p_tolerance
                && MathF.Abs(p_a.Z - p_b.Z) < p_tolerance;
        }

        /// <summary>
        /// Groups mesh representatives whose meshes are related by a rigid transform
        /// (with optional uniform scale). When <paramref name="p_groupByMaterial"/> is true,
        /// material must match between pairs that can be joined; otherwise materials are
        /// ignored.
        /// </summary>
        /// <param name="p_reps">Representatives produced by <see cref="BuildRepresentatives"/>.</param>
        /// <param name="p_tolerance">Maximum per-vertex residual allowed for a rigid match; also used for scale comparison.</param>
        /// <param name="p_outGroups">Receives the multi-node exact groups not consumed by rigid matching, followed by the rigid groups.</param>
        /// <param name="p_groupByMaterial">Whether to honor material equality during grouping.</param>
        /// <param name="p_groupByScale">Whether to honor scale equality during grouping.</param>
        /// <returns>The number of representatives merged into another representative's group.</returns>
        private static int BuildGroupsWithRigid(
            List<MeshRepresentative> p_reps,
            float p_tolerance,
            List<InstanceGroup> p_outGroups,
            bool p_groupByMaterial,
            bool p_groupByScale)
        {
            // A consumed representative has been placed into a rigid group and must not join
            // another group or be emitted as an exact group.
            var l_consumed = new bool[p_reps.Count];
            int l_instanceMeshRemoved = 0;

            // Bucket representatives by (positionCount, triangleCount) — necessary condition
            // for any pair to be related by a rigid mapping.
            // Within each bucket, check pairs for a valid rigid transform.
            var l_countBuckets = new Dictionary<(int positions, int triangles), List<int>>();

            for (int i = 0; i < p_reps.Count; i++)
            {
                var l_mesh = p_reps[i].Mesh;
                // A mesh without positions cannot be aligned, and only the first primitive is
                // compared; such meshes never enter a bucket but can still be emitted as an exact
                // group below.
                if (l_mesh.Positions == null || l_mesh.Primitives.Count != 1)
                    continue;

                int l_posCount = l_mesh.Positions.Count;
                // Integer division drops any trailing indices that do not form a whole triangle.
                int l_triangles = l_mesh.Indices != null ? l_mesh.Indices.Length / 3 : 0;
                var l_key = (l_posCount, l_triangles);

                if (!l_countBuckets.TryGetValue(l_key, out var l_bucket))
                {
                    l_bucket = new List<int>();
                    l_countBuckets[l_key] = l_bucket;
                }
                l_bucket.Add(i);
            }

            // Pairwise detection: source → target as an instance of target
            // Greedy matching: first qualifying pair claims the target.
            var l_rigidTransforms = new List<InstanceGroup>();

            foreach (var l_bucket in l_countBuckets.Values)
            {
                // A bucket with a single representative has no partner to match.
                if (l_bucket.Count < 2)
                    continue;

                for (int l_si = 0; l_si < l_bucket.Count; l_si++)
                {
                    int l_sourceIdx = l_bucket[l_si];
                    // A source already absorbed as an earlier target cannot start a new group.
                    if (l_consumed[l_sourceIdx])
                        continue;

                    var l_sourceRep = p_reps[l_sourceIdx];
                    List<GeoNode> l_mergedNodes = null;
                    List<Matrix4x4> l_mergedTransforms = null;

                    // Try to match with remaining unmatched meshes
                    for (int l_ti = l_si + 1; l_ti < l_bucket.Count; l_ti++)
                    {
                        int l_targetIdx = l_bucket[l_ti];
                        if (l_consumed[l_targetIdx])
                            continue;

                        var l_targetRep = p_reps[l_targetIdx];

                        // Skip pairs whose materials differ when material
                        // matters — preserves data fidelity for what the user
                        // explicitly asked to preserve.
                        if (p_groupByMaterial && !MaterialsEqual(l_sourceRep.Mesh.Material, l_targetRep.Mesh.Material))
                            continue;

                        // Skip pairs whose representative scales differ when
                        // GroupByScale is on — preserves data fidelity for the
                        // user's scale-grouping intention.
                        if (p_groupByScale && !ScalesMatch(l_sourceRep.Nodes[0].Scale, l_targetRep.Nodes[0].Scale, p_tolerance))
                            continue;

                        // The argument order is deliberate: the target mesh is passed as the
                        // solver's source, so the returned transform maps target vertices into
                        // source (prototype) space.
                        if (!TryComputeRigidTransform(
                                l_targetRep.Mesh, l_sourceRep.Mesh,
                                p_tolerance,
                                out Matrix4x4 l_meshTransform,
                                out float l_geometricScale))
                            continue;

                        // GroupByScale rejection: when a match would require a
                        // uniform scale ≠ 1, reject this pair. Keeps the grouping
                        // decision driven by the original scale difference alone.
                        if (p_groupByScale && MathF.Abs(l_geometricScale - 1f) > p_tolerance)
                            continue;

                        // Initialize merged group lazily on first match
                        if (l_mergedNodes == null)
                        {
                            // The source's own nodes come first, each with an identity residual,
                            // because the source mesh itself is the prototype.
                            l_mergedNodes = new List<GeoNode>(l_sourceRep.Nodes);
                            l_mergedTransforms = new List<Matrix4x4>(l_sourceRep.Nodes.Count);
                            for (int i = 0; i < l_sourceRep.Nodes.Count; i++)
                                l_mergedTransforms.Add(Matrix4x4.Identity);
                            // The source is marked consumed only after its first real match, so an
                            // unmatched source can still be emitted as an exact group.
                            l_consumed[l_sourceIdx] = true;
                        }

                        foreach (var l_targetNode in l_targetRep.Nodes)
                        {
                            l_mergedNodes.Add(l_targetNode);
                            // Every node of the target representative gets the same mesh
                            // transform, since they all share the target's mesh.
                            l_mergedTransforms.Add(l_meshTransform);
                        }

                        l_consumed[l_targetIdx] = true;
                        // One increment per absorbed representative, not per node.
                        l_instanceMeshRemoved++;
                    }

                    if (l_mergedNodes != null)
                    {
                        l_rigidTransforms.Add(new InstanceGroup
                        {
                            PrototypeMesh = l_sourceRep.Mesh,
                            Nodes = l_mergedNodes,
                            NodeMeshTransforms = l_mergedTransforms,
                        });
                    }
                }
            }

            // Append remaining multi-node exact groups, then the rigid groups
            for (int i = 0; i < p_reps.Count; i++)
            {
                // Single-node representatives that stayed unmatched produce no group.
                if (!l_consumed[i] && p_reps[i].Nodes.Count >= 2)
                {
                    p_outGroups.Add(new InstanceGroup
                    {
                        PrototypeMesh = p_reps[i].Mesh,
                        Nodes = p_reps[i].Nodes,
                    });
                }
            }

            // Exact groups precede rigid groups in the output; consumers that depend on group
            // order see this layout.
            p_outGroups.AddRange(l_rigidTransforms);
            return l_instanceMeshRemoved;
        }

        /// <summary>
        /// Compares two materials for equality. Returns true if both are null or
        /// they are equal via <see cref="GeoMaterial.Equals(object)"/>.
        /// </summary>
        private static bool MaterialsEqual(GeoMaterial p_a, GeoMaterial p_b)
        {
            // Covers the case where both materials are null and the case of a shared reference.
            if (ReferenceEquals(p_a, p_b)) return true;
            if (p_a is null || p_b is null) return false;
            return p_a.Equals(p_b);
        }

        /// <summary>
        /// Checks whether two meshes are related by a rigid transform, possibly
        /// with uniform scaling (scale is absorbed by intentional instancing).
        /// Negative scale (reflection) is rejected.
        /// Translation is extracted from centroid difference.
        /// Triangle indices, texture coordinates and colours must be equal, and normals and
        /// tangents must match once rotated, since the target takes the source's mesh.
        /// </summary>
        private static bool TryComputeRigidTransform(
            GeoMesh p_source,
            GeoMesh p_target,
            float p_tolerance,
            out Matrix4x4 p_meshTransform,
            out float p_geometricScale)
        {
            p_meshTransform = Matrix4x4.Identity;
            p_geometricScale = 1f;
            if (!SameData(p_source.Indices, p_target.Indices) || !SameData(p_source.TexCoords0, p_target.TexCoords0)
                || !SameData(p_source.TexCoords1, p_target.TexCoords1) || !SameData(p_source.Colors0, p_target.Colors0))
                return false;

            // Step 0: Procrustes rotation (proper only; reject reflections)
            Matrix4x4 l_rot = KabschSolver.ComputeRotation(p_source, p_target);

            // Step 1: compute centroids and scale
            // Uniform scale is intentional instancing, not a break in instancing eligibility
            ReadOnlySpan<Vector3> l_srcPositions = p_source.Positions!.AsVector3Span();
            ReadOnlySpan<Vector3> l_tgtPositions = p_target.Positions!.AsVector3Span();

            Vector3 l_srcCentroid = Vector3.Zero;
            Vector3 l_tgtCentroid = Vector3.Zero;
            int l_count = l_srcPositions.Length;

            for (int i = 0; i < l_count; i++)
            {
                l_srcCentroid += l_srcPositions[i];
                l_tgtCentroid += l_tgtPositions[i];
            }

            // l_count is at least 1 here, so this division is defined.
            float l_inv = 1.0f / l_count;
            l_srcCentroid *= l_inv;
            l_tgtCentroid *= l_inv;

            float l_srcScaleSq = 0.0f;
            float l_tgtScaleSq = 0.0f;

            for (int i = 0; i < l_count; i++)
            {
                l_srcScaleSq += (l_srcPositions[i] - l_srcCentroid).LengthSquared();
                l_tgtScaleSq += (l_tgtPositions[i] - l_tgtCentroid).LengthSquared();
            }

            // geometricScale: the scalar s such that (Rot applied to source, then s*(target - tgtCentroid))
            // matches positions optimally. Reported via out parameter so grouping policy can act on it.
            float l_geometricScale = l_tgtScaleSq > 0f ? MathF.Sqrt(l_srcScaleSq / l_tgtScaleSq) : 1f;
            p_geometricScale = l_geometricScale;

            // Step 2: verify each position maps correctly
            // rot(pos - srcCentroid) ~= scale * (pos - tgtCentroid)
            float l_toleranceSq = p_tolerance * p_tolerance;

            // The tolerance applies to each vertex separately, not to the average, so a single
            // outlier vertex rejects the whole pair.
            for (int i = 0; i < l_count; i++)
            {
                Vector3 l_srcRel = l_srcPositions[i] - l_srcCentroid;
                Vector3 l_tgtRel = l_tgtPositions[i] - l_tgtCentroid;

                Vector3 l_rotated = Vector3.Transform(l_srcRel, l_rot);
                Vector3 l_scaled = l_geometricScale * l_tgtRel;

                Vector3 l_diff = l_rotated - l_scaled;
                if (l_diff.LengthSquared() > l_toleranceSq)
                {
                    p_meshTransform = Matrix4x4.Identity;
                    return false;
                }
            }

            // Normals and tangents turn with the mesh, so they are compared after the rotation.
            if (!RotatedMatch(p_source.Normals, p_target.Normals, l_rot, l_toleranceSq)
                || !RotatedMatch(p_source.Tangents, p_target.Tangents, l_rot, l_toleranceSq))
                return false;

            // Step 3: compose mesh-space transform mapping target into source space.
            if (!Matrix4x4.Invert(l_rot, out Matrix4x4 l_rotInv))
            {
                p_meshTransform = Matrix4x4.Identity;
                return false;
            }

            // Row-vector order: centre the target, rotate back, scale, then move to the source
            // centroid. This gives the target-to-prototype mesh transform used as the residual.
            p_meshTransform = Matrix4x4.CreateTranslation(-l_tgtCentroid)
                            * l_rotInv
                            * Matrix4x4.CreateScale(l_geometricScale)
                            * Matrix4x4.CreateTranslation(l_srcCentroid);
            return true;
        }

        private static bool SameData(int[] p_a, int[] p_b) =>
            p_a == null ? p_b == null : p_b != null && Dedup.IndicesEqual(p_a, p_b);

        private static bool SameData(GeoAttribute<float> p_a, GeoAttribute<float> p_b) =>
            p_a == null ? p_b == null : p_b != null && Dedup.AttributesEqual(p_a, p_b);

        /// <summary>
        /// True when both attributes are absent, or when each element's xyz of <paramref name="p_a"/>,
        /// rotated by <paramref name="p_rot"/>, lies within the tolerance of <paramref name="p_b"/>'s,
        /// and any further component (a tangent's handedness) is equal.
        /// </summary>
        private static bool RotatedMatch(GeoAttribute<float> p_a, GeoAttribute<float> p_b, Matrix4x4 p_rot, float p_toleranceSq)
        {
            if (p_a == null || p_b == null) return p_a == p_b;
            if (p_a.Count != p_b.Count || p_a.Arity != p_b.Arity || p_a.Arity < 3) return false;
            ReadOnlySpan<float> l_a = p_a.AsSpan(), l_b = p_b.AsSpan();
            for (int i = 0; i < l_a.Length; i += p_a.Arity)
            {
                Vector3 l_rotated = Vector3.TransformNormal(new Vector3(l_a[i], l_a[i + 1], l_a[i + 2]), p_rot);
                if ((l_rotated - new Vector3(l_b[i], l_b[i + 1], l_b[i + 2])).LengthSquared() > p_toleranceSq) return false;
                for (int c = 3; c < p_a.Arity; c++)
                    if (l_a[i + c] != l_b[i + c]) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Configuration options for instance detection and grouping.
    /// </summary>
    public sealed class InstanceDetectorOptions
    {
        /// <summary>
        /// Whether to group meshes by material. Default: true.
        /// When false, meshes with identical geometry but different materials
        /// are treated as the same mesh.
        /// </summary>
        public bool GroupByMaterial { get; set; } = true;

        /// <summary>
        /// Whether to group nodes by their scale transforms. Default: false.
        /// When true, nodes with the same mesh but different scales are split into
        /// separate groups, preserving their unique scale properties.
        /// </summary>
        public bool GroupByScale { get; set; }

        /// <summary>
        /// Whether to unify meshes related by a rigid transform (rotation +
        /// translation), with optional uniform scaling. Matched meshes are replaced
        /// with the first member of their group.
        /// </summary>
        /// <remarks>
        /// Default: false - only exact matches are grouped.
        /// </remarks>
        public bool UseRigidTransform { get; set; } = false;

        /// <summary>
        /// Maximum allowed per-vertex residual (world units) between two meshes
        /// for them to be unified by <see cref="UseRigidTransform"/>. Also used as the
        /// tolerance for scale matching. Default: 1e-4.
        /// </summary>
        public float RigidTransformTolerance { get; set; } = 1e-4f;
    }
}
