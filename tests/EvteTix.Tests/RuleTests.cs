/*
 * Checks rules that several EvteTix algorithms keep, using small hand-built meshes. The cases are
 * closed versus open meshes and their ordered boundary loops; byte-wise welding with signed zeros
 * and unused vertices; mesh intersection with and without a gap; closed meshes rejected by shape
 * detection and cable tracing; plane fitting of very elongated loops; mass properties far from the
 * origin and on bad input; STL import of truncated and empty files; a slice plane that misses; and
 * rigid instance detection against mirror images, differing triangles, attributes or primitives,
 * and non-uniform node scale. Each test builds its own input, and no state is shared between
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using EvteTix.Algorithms;
using EvteTix.CircleFitting;
using EvteTix.GeoCore;
using EvteTix.Intersection;
using EvteTix.IO;
using EvteTix.MassProperties;
using EvteTix.MedialAxis;
using EvteTix.MeshOptimization;
using EvteTix.Slicing;
using EvteTix.Topology;
using Xunit;

namespace EvteTix.Tests
{
    /// <summary>The rules the jobs rest on: closed vs open meshes, degenerate input, tolerances.</summary>
    public class RuleTests
    {
        [Fact]
        public void Closed_and_open_meshes_and_their_boundary_loops()
        {
            GeoMesh l_cube = Meshes.Cube();
            Assert.True(MeshTopologyUtils.IsMeshClosed(l_cube));
            Assert.Empty(MeshBoundaryEdgeFinder.FindAndOrderBoundaryLoops(l_cube));

            // Dropping the first three indices removes one triangle, leaving a hole bounded by a
            // single loop of three vertices.
            GeoMesh l_holed = GeoMesh.FromArrays(l_cube.Positions!.AsSpan().ToArray(), l_cube.Indices!.Skip(3).ToArray());
            Assert.False(MeshTopologyUtils.IsMeshClosed(l_holed));
            Assert.Equal(3, Assert.Single(MeshBoundaryEdgeFinder.FindAndOrderBoundaryLoops(l_holed)).Count);

            // A 3x3 grid has one boundary loop through its 12 rim vertices, each next to the one before.
            GeoMesh l_grid = Meshes.Grid(3);
            Assert.False(MeshTopologyUtils.IsMeshClosed(l_grid));
            var l_loop = Assert.Single(MeshBoundaryEdgeFinder.FindAndOrderBoundaryLoops(l_grid));
            Assert.Equal(12, l_loop.Count);
            var l_pos = l_grid.Positions!.AsVector3Span().ToArray();
            for (int i = 0; i < l_loop.Count; i++)
                Assert.Equal(1f, Vector3.Distance(l_pos[l_loop[i]], l_pos[l_loop[(i + 1) % l_loop.Count]]), 5);
            // The grouped-edge form of the same rim has one group with 24 entries, twice the 12
            // vertices of the ordered loop.
            Assert.Equal(24, Assert.Single(MeshBoundaryEdgeFinder.FindAndGroupBoundaryEdges(l_grid)).Count);
        }

        [Fact]
        public void Weld_keeps_signed_zeros_apart_and_drops_unused_vertices()
        {
            // Four vertices of three floats: the first and third are identical, the second differs
            // only by the sign bit of -0, and the fourth (9,9,9) is never indexed.
            float[] l_floats = { 0f, 1f, 2f, -0f, 1f, 2f, 0f, 1f, 2f, 9f, 9f, 9f };
            byte[] l_bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(l_floats.AsSpan()).ToArray();

            // A stride of 12 bytes means one vertex is three floats, and vertices are compared by
            // their bytes, which is why -0 and 0 do not merge.
            WeldResult l_result = VertexWelder.Weld(l_bytes, 12, new uint[] { 0, 1, 2 });

            Assert.Equal(2, l_result.UniqueVertexCount);            // 0 and 2 merge, -0 stays, 3 unused
            Assert.Equal(new uint[] { 0, 1, 0 }, l_result.Indices);
            // Two unique vertices of 12 bytes each make 24 bytes; the unused fourth vertex is not
            // kept.
            Assert.Equal(24, l_result.Vertices.Length);
        }

        [Fact]
        public void Intersection_counts_touching_and_respects_the_gap()
        {
            var l_touching = new IntersectionEngine(new[] { Meshes.Cube(), Meshes.Cube(1, 0, 0) });
            l_touching.BuildAccelerators();
            Assert.Equal(2, l_touching.GetIntersectingMeshes(0f).Count);

            // The second cube is moved 1.05 in x. It must not count at a gap of 0 but must count
            // at 0.1, so the gap widens what counts as contact.
            var l_apart = new IntersectionEngine(new[] { Meshes.Cube(), Meshes.Cube(1.05f, 0.2f, 0.2f) });
            l_apart.BuildAccelerators();
            Assert.Empty(l_apart.GetIntersectingMeshes(0f));
            Assert.Equal(2, l_apart.GetIntersectingMeshes(0.1f).Count);
        }

        [Fact]
        public void Closed_meshes_give_no_shapes_and_are_not_cables()
        {
            Assert.Empty(ShapeDetection.DetectShapes(Meshes.Cube()));

            // A closed cube must be refused as a cable, and the refusal must carry a reason code
            // other than None.
            MedialAxisResult l_result = new CableMedialAxis(Meshes.Cube()).Trace();
            Assert.False(l_result.IsCable);
            Assert.NotEqual(CableRejectionCode.None, l_result.RejectionCode);
        }

        [Fact]
        public void Plane_fit_of_an_elongated_tilted_loop_finds_its_normal()
        {
            // u is orthogonal to n, since (0,1,-0.3)·(0,0.3,1) = 0, and v = n × u completes the
            // in-plane basis, so every loop point lies in the plane with normal n.
            Vector3 n = Vector3.Normalize(new Vector3(0, 0.3f, 1)), u = Vector3.Normalize(new Vector3(0, 1, -0.3f)), v = Vector3.Cross(n, u);
            foreach (float l_aspect in new[] { 5f, 400f })
            {
                // Sixteen points on an ellipse with semi-axes aspect along u and 1 along v; at
                // aspect 400 the loop is almost a line, yet the fit must still find n.
                var l_loop = Enumerable.Range(0, 16).Select(i => u * l_aspect * (float)Math.Cos(i * Math.PI / 8) + v * (float)Math.Sin(i * Math.PI / 8)).ToList();
                // The absolute dot product accepts a fitted normal of either sign.
                Assert.True(Math.Abs(Vector3.Dot(PlaneFitting.FitPlane(l_loop).Plane.Normal, n)) > 0.9999f, l_aspect.ToString());
            }
        }

        [Fact]
        public void Mass_properties_do_not_depend_on_placement_and_reject_bad_input()
        {
            // A volume of 8 and a centre of (101, -49, 8) fit a cube of edge 2 with its minimum
            // corner at (100, -50, 7), far from the origin; the centre is compared exactly.
            SolidProperties l_far = SolidPropertiesComputer.Compute(Meshes.Cube(100, -50, 7, 2), 8.0);
            Assert.Equal(8.0, l_far.Volume, 4);
            Assert.Equal(new Vector3(101, -49, 8), l_far.CenterOfMass);

            // Nine zero floats give three positions but only two indices, less than one triangle,
            // which must raise ArgumentException; a second argument of 0 must raise
            // ArgumentOutOfRangeException.
            var l_bad = GeoMesh.FromArrays(new float[9], new[] { 0, 1 });
            Assert.Throws<ArgumentException>(() => SolidPropertiesComputer.Compute(l_bad, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => SolidPropertiesComputer.Compute(Meshes.Cube(), 0));
        }

        [Fact]
        public void Stl_import_rejects_truncated_files_and_accepts_empty_ones()
        {
            // Binary STL has an 80-byte header, a 4-byte triangle count and 50 bytes per triangle,
            // so cutting 10 bytes leaves the last triangle incomplete.
            byte[] l_full = Stl.Binary(Meshes.Cube());
            using (var l_cut = new MemoryStream(l_full, 0, l_full.Length - 10))
                Assert.Throws<InvalidDataException>(() => StlImporter.Import(l_cut));

            // 84 zero bytes are a header with a triangle count of 0, which must import as one node
            // whose mesh has no vertices.
            byte[] l_empty = new byte[84];
            using var l_stream = new MemoryStream(l_empty);
            Assert.Equal(0, Assert.Single(StlImporter.Import(l_stream)).Mesh!.VertexCount);
        }

        [Fact]
        public void Slice_plane_that_misses_the_mesh_gives_nothing()
        {
            // A plane through (0, 0, 5) with normal +Z; both the raw segments and the welded graph
            // must be empty.
            MeshSliceResult l_slice = MeshSlicer.Slice(Meshes.Cube(), new Plane3D(Vector3.UnitZ, -5f, new Vector3(0, 0, 5)));

            Assert.Empty(l_slice.Segments);
            Assert.Empty(l_slice.GetWeldedGraph().Vertices);
        }
    
        [Fact]
        public void Rigid_instancing_matches_rotated_copies_but_not_mirror_images()
        {
            Vector3[] l_tetra = { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(0.3f, 1, 0), new Vector3(0.5f, 0.4f, 1.5f) };
            // Four triangles over four vertices with no two edges the same length, so only the
            // identity maps the tetrahedron onto itself.
            int[] l_idx = { 0, 2, 1, 0, 1, 3, 1, 2, 3, 0, 3, 2 };
            GeoMesh Make(Func<Vector3, Vector3> f) =>
                GeoMesh.FromArrays(l_tetra.Select(f).SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(), l_idx);
            var l_rotation = Quaternion.CreateFromYawPitchRoll(0.7f, -0.3f, 1.1f);
            var l_nodes = new System.Collections.Generic.List<GeoNode>
            {
                new GeoNode { Mesh = Make(v => v) },
                new GeoNode { Mesh = Make(v => Vector3.Transform(v, l_rotation) + new Vector3(4, 5, 6)) },
                new GeoNode { Mesh = Make(v => new Vector3(-v.X, v.Y, v.Z)) }
            };

            InstancingResult l_result = InstanceDetector.DetectInstances(l_nodes, new InstanceDetectorOptions { UseRigidTransform = true });

            // Two unique meshes: the original with its rotated and moved copy, and the mirror
            // image alone.
            Assert.Equal(2, l_result.UniqueMeshCount);
            InstanceGroup l_group = l_result.Groups.Single(g => g.Nodes.Count == 2);
            Assert.Contains(l_nodes[1], l_group.Nodes);
            Assert.DoesNotContain(l_nodes[2], l_group.Nodes);
        }

        [Fact]
        public void Rigid_instancing_keeps_apart_copies_whose_triangles_or_attributes_differ()
        {
            Vector3[] l_tetra = { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(0.3f, 1, 0), new Vector3(0.5f, 0.4f, 1.5f) };
            Vector3[] l_normals = { -Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
            int[] l_idx = { 0, 2, 1, 0, 1, 3, 1, 2, 3, 0, 3, 2 };
            float[] Flat(Vector3[] vs, Func<Vector3, Vector3> f) => vs.Select(f).SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
            var l_rotation = Quaternion.CreateFromYawPitchRoll(0.7f, -0.3f, 1.1f);
            Func<Vector3, Vector3> l_same = v => v, l_turn = v => Vector3.Transform(v, l_rotation);
            // A mesh with a second primitive scaled by 3; the extra primitive must keep it apart
            // from the one-primitive meshes.
            GeoMesh l_twoParts = GeoMesh.FromArrays(Flat(l_tetra, l_same), l_idx, Flat(l_normals, l_same));
            l_twoParts.Primitives.Add(GeoPrimitive.FromArrays(Flat(l_tetra, v => v * 3), l_idx));
            var l_nodes = new System.Collections.Generic.List<GeoNode>
            {
                new GeoNode { Mesh = GeoMesh.FromArrays(Flat(l_tetra, l_same), l_idx, Flat(l_normals, l_same)) },
                new GeoNode { Mesh = GeoMesh.FromArrays(Flat(l_tetra, l_turn), l_idx, Flat(l_normals, l_turn)) },
                new GeoNode { Mesh = GeoMesh.FromArrays(Flat(l_tetra, l_turn), l_idx, Flat(l_normals, l_same)) },
                new GeoNode { Mesh = GeoMesh.FromArrays(Flat(l_tetra, l_same), Enumerable.Reverse(l_idx).ToArray(), Flat(l_normals, l_same)) },
                new GeoNode { Mesh = GeoMesh.FromArrays(Flat(l_tetra, l_same), l_idx, Flat(l_normals, l_same), new float[8]) },
                new GeoNode { Mesh = l_twoParts }
            };

            InstancingResult l_result = InstanceDetector.DetectInstances(l_nodes, new InstanceDetectorOptions { UseRigidTransform = true });

            // Five unique meshes: one group of nodes 0 and 1, plus nodes 2, 3, 4 and 5 on their
            // own.
            Assert.Equal(5, l_result.UniqueMeshCount);
            Assert.Equal(new[] { l_nodes[0], l_nodes[1] }, Assert.Single(l_result.Groups).Nodes);
        }

        [Fact]
        public void Rigid_instancing_keeps_a_rotated_copy_in_place_under_non_uniform_scale()
        {
            Vector3[] l_tetra = { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(0.3f, 1, 0), new Vector3(0.5f, 0.4f, 1.5f) };
            var l_rotation = Quaternion.CreateFromYawPitchRoll(0.7f, -0.3f, 1.1f);
            GeoMesh Make(Func<Vector3, Vector3> f) =>
                GeoMesh.FromArrays(l_tetra.Select(f).SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(), new[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 0, 3, 2 });
            // With System.Numerics row vectors this applies scale first, then rotation, then
            // translation.
            Matrix4x4 Local(GeoNode n) => Matrix4x4.CreateScale(n.Scale) * Matrix4x4.CreateFromQuaternion(n.Rotation) * Matrix4x4.CreateTranslation(n.Translation);
            // Transforms a node's own positions and then, recursively, its children's under the
            // combined matrix, so the points are found wherever instancing leaves the mesh in the
            // hierarchy.
            Vector3[] World(GeoNode n, Matrix4x4 parent)
            {
                Matrix4x4 l_m = Local(n) * parent;
                float[] p = n.Mesh?.Positions?.AsSpan().ToArray() ?? new float[0];
                return Enumerable.Range(0, p.Length / 3).Select(i => Vector3.Transform(new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]), l_m))
                    .Concat(n.Children.SelectMany(c => World(c, l_m))).ToArray();
            }
            // Non-uniform scale (1, 2, 3) on a rotated copy: the rotation found between the meshes
            // has to be combined with this scale without moving any vertex in world space.
            var l_copy = new GeoNode { Mesh = Make(v => Vector3.Transform(v, l_rotation)), Scale = new Vector3(1, 2, 3), Translation = new Vector3(4, 0, 0) };
            Vector3[] l_before = World(l_copy, Matrix4x4.Identity);

            InstanceDetector.ApplyInstancing(InstanceDetector.DetectInstances(
                new System.Collections.Generic.List<GeoNode> { new GeoNode { Mesh = Make(v => v) }, l_copy }, new InstanceDetectorOptions { UseRigidTransform = true }));

            Vector3[] l_after = World(l_copy, Matrix4x4.Identity);
            // Exactly four world points means the copy still shows one tetrahedron, with no vertex
            // duplicated or lost; the points are then compared in order.
            Assert.Equal(4, l_after.Length);
            for (int i = 0; i < 4; i++)
                Assert.True(Vector3.Distance(l_before[i], l_after[i]) < 1e-3f, $"{l_before[i]} moved to {l_after[i]}");
        }
    }
}
