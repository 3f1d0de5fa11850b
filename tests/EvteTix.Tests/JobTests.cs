/*
 * Runs each EvteTix job once through its public entry point on small meshes from Meshes, and
 * checks the results against values worked out from those meshes' exact geometry. Each test builds
 * its own input, calls the job, and asserts counts, sizes or shared references. Some jobs need a
 * setup call first, such as BuildAccelerators before intersection queries or DetectInstances
 * before ApplyInstancing. Tests share nothing but the helper builders, and the export test alone
 * writes files, removing its temporary folder in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using EvteTix.Algorithms;
using EvteTix.CircleFitting;
using EvteTix.ConnectedComponents;
using EvteTix.GeoCore;
using EvteTix.Geodesics;
using EvteTix.Intersection;
using EvteTix.IO;
using EvteTix.MassProperties;
using EvteTix.MedialAxis;
using EvteTix.MeshOptimization;
using EvteTix.Slicing;
using Xunit;

namespace EvteTix.Tests
{
    /// <summary>One test per EvteTix job, each from its public entry on a mesh built here.</summary>
    public class JobTests
    {
        [Fact]
        public void Geodesic_distances_grow_away_from_the_source()
        {
            // Grid(10) has 11 x 11 vertices numbered j * 11 + i at (i, j, 0): vertex 0 is the
            // origin, 5 and 10 lie at x = 5 and x = 10 on the bottom edge, and 120 is the far
            // corner (10, 10).
            GeoMesh l_grid = Meshes.Grid(10);
            // The adjacency and the cotangent Laplacian are built from the same grid and passed in
            // beside it; the last argument lists the source vertices, here only vertex 0.
            var l_field = HeatMethodSolver.Compute(l_grid, MeshAdjacency.Build(l_grid), CotangentLaplacian.Build(l_grid), new[] { 0 });

            float[] d = l_field.Distances;
            Assert.True(d[0] < d[5] && d[5] < d[10]);          // along the bottom edge
            Assert.True(d[10] < d[120]);                        // far corner is farthest
            // The straight walk from vertex 0 to vertex 10 is 10 units; the 8 to 12 window leaves
            // room for approximation in the computed field.
            Assert.InRange(d[10] - d[0], 8f, 12f);              // about the 10 units walked
        }

        [Fact]
        public void Cable_medial_axis_finds_both_caps_and_the_diameter()
        {
            // Radius 0.5 gives a true diameter of 1.0; 24 segments and 40 rings make 41 circles of
            // 24 vertices along 10 units, open at z = 0 and z = 10.
            GeoMesh l_tube = Meshes.Tube(0.5f, 10f, 24, 40);
            var l_axis = new CableMedialAxis(l_tube);

            // Passing the rejection reason as the message shows why the check failed when it does.
            CableCapResult l_caps = l_axis.DetectCaps();
            Assert.True(l_caps.HasMatchingCaps, l_caps.RejectionReason);

            MedialAxisResult l_trace = l_axis.Trace();
            Assert.True(l_trace.IsCable, l_trace.RejectionReason);
            // The 0.9 to 1.1 window brackets the 1.0 diameter of the radius-0.5 tube.
            Assert.InRange(l_trace.Diameter, 0.9f, 1.1f);

            // The geodesic tracer runs on the same tube and must reach the same cable verdict.
            MedialAxisResult l_geodesic = new GeodesicMedialAxis(l_tube).Trace();
            Assert.True(l_geodesic.IsCable, l_geodesic.RejectionReason);
        }

        [Fact]
        public void Shape_detection_finds_circles_hexagon_and_plane()
        {
            // A 32-sided tube has two rim circles of radius 0.5, at z = 0 and z = 2; Assert.All
            // checks the radius of every shape found, not only the circles.
            List<Shape> l_circles = ShapeDetection.DetectShapes(Meshes.Tube(0.5f, 2f, 32, 4));
            Assert.Equal(2, l_circles.Count(s => s.ShapeType == Shape.Type.CIRCLE));
            Assert.All(l_circles, s => Assert.InRange(s.Radius, 0.49f, 0.51f));

            // Six segments turn each rim into a regular hexagon with its corners 0.5 from the
            // axis.
            List<Shape> l_hex = ShapeDetection.DetectShapes(Meshes.Tube(0.5f, 2f, 6, 2));
            Assert.Contains(l_hex, s => s.ShapeType == Shape.Type.HEXAGON);

            // The flat 3 x 3 grid has a single rim and every vertex at z = 0, so exactly one
            // shape, a plane, is expected.
            List<Shape> l_plane = ShapeDetection.DetectShapes(Meshes.Grid(3));
            Assert.Equal(Shape.Type.PLANE, Assert.Single(l_plane).ShapeType);
        }

        [Fact]
        public void Nut_size_is_the_closest_of_overlapping_tolerance_bands()
        {
            // 16.67 is 0.33 from the M10 nominal of 17.0, so choosing 7/16" requires that band's
            // nominal to lie nearer than that.
            Assert.Equal("7/16\"", HexagonNutSizes.MatchSize(16.67f)); // also inside "M10" at 17.0 +- 0.4
        }

        [Fact]
        public void Mass_properties_of_a_unit_cube()
        {
            // A unit cube with density 2.0, so the mass is 2.0.
            SolidProperties l_props = SolidPropertiesComputer.Compute(Meshes.Cube(), 2.0);

            Assert.Equal(1.0, l_props.Volume, 6);
            Assert.Equal(2.0, l_props.Density, 6);
            Assert.Equal(new Vector3(0.5f), l_props.CenterOfMass);
            // With m = 2 and a = 1: 2 * (1 + 1) / 12 = 1/3, written as 2.0 / 6.0 and compared to 4
            // decimal places.
            Assert.Equal(2.0 / 6.0, l_props.Ixx, 4); // m(a²+a²)/12 about the centre
        }

        [Fact]
        public void Dedup_shares_identical_buffers()
        {
            // Two separately built cubes hold equal data in separate arrays, which the first
            // assertion confirms before deduplication.
            GeoMesh a = Meshes.Cube(), b = Meshes.Cube();
            Assert.NotSame(a.Positions!.Backing, b.Positions!.Backing);

            DedupResult l_result = Dedup.DeduplicateBuffers(new[] { a, b });

            // Afterwards both meshes point at one position buffer and one index array, so a change
            // to either buffer shows in both meshes.
            Assert.Same(a.Positions!.Backing, b.Positions!.Backing);
            Assert.Same(a.Indices, b.Indices);
            // 8 vertices per cube: 16 before and 8 after.
            Assert.Equal(16, l_result.OriginalPositionCount); // counted in vertices
            Assert.Equal(8, l_result.UniquePositionCount);
        }

        [Fact]
        public void Instance_detection_groups_equal_meshes()
        {
            // Nodes a and b carry identical cube geometry, with b's offset kept on the node and
            // not in the mesh; c is a size-2 cube and so is different geometry.
            var l_nodes = new List<GeoNode>
            {
                new GeoNode { Name = "a", Mesh = Meshes.Cube() },
                new GeoNode { Name = "b", Mesh = Meshes.Cube(), Translation = new Vector3(5, 0, 0) },
                new GeoNode { Name = "c", Mesh = Meshes.Cube(size: 2) }
            };

            InstancingResult l_result = InstanceDetector.DetectInstances(l_nodes);
            // DetectInstances only reports the groups; ApplyInstancing is the call that makes
            // grouped nodes share one mesh object.
            InstanceDetector.ApplyInstancing(l_result);

            Assert.Equal(3, l_result.OriginalMeshCount);
            Assert.Equal(2, l_result.UniqueMeshCount);
            Assert.Same(l_nodes[0].Mesh, l_nodes[1].Mesh);
            Assert.NotSame(l_nodes[0].Mesh, l_nodes[2].Mesh);
        }

        [Fact]
        public void Material_merge_joins_equal_and_near_colours()
        {
            GeoMesh m1 = Meshes.Cube(), m2 = Meshes.Cube(), m3 = Meshes.Cube();
            m1.Material = new GeoMaterial { BaseColorFactor = new Vector4(0.5f, 0.2f, 0.2f, 1) };
            m2.Material = new GeoMaterial { BaseColorFactor = new Vector4(0.5f, 0.2f, 0.2f, 1) };
            // m3's red differs from the others by 0.001, which is enough to keep it apart under
            // exact comparison.
            m3.Material = new GeoMaterial { BaseColorFactor = new Vector4(0.501f, 0.2f, 0.2f, 1) };
            var l_nodes = new List<GeoNode> { new GeoNode { Mesh = m1 }, new GeoNode { Mesh = m2 }, new GeoNode { Mesh = m3 } };

            // The default merge joins only identical materials: three become two, with m1 and m2
            // sharing one object.
            MaterialMergeResult l_exact = MaterialMerger.Merge(l_nodes);
            Assert.Equal(3, l_exact.MaterialCountBefore);
            Assert.Equal(2, l_exact.MaterialCountAfter);
            Assert.Same(m1.Material, m2.Material);

            // This second merge runs on nodes the first merge already changed; a tolerance of 1.0
            // is wide enough to take in the 0.001 red difference, leaving one material.
            MaterialMergeResult l_near = MaterialMerger.Merge(l_nodes, 1.0);
            Assert.Equal(1, l_near.MaterialCountAfter);
            Assert.Same(m1.Material, m3.Material);
        }

        [Fact]
        public void Flatten_bakes_child_transforms_into_one_mesh()
        {
            var l_root = new GeoNode { Name = "root" };
            // The first cube moves to x 10..11, and the second is scaled by 2 to fill 0..2 on
            // every axis.
            l_root.Children.Add(new GeoNode { Mesh = Meshes.Cube(), Translation = new Vector3(10, 0, 0) });
            l_root.Children.Add(new GeoNode { Mesh = Meshes.Cube(), Scale = new Vector3(2) });

            SceneFlattener.Flatten(l_root);

            // Flattening moves the children's geometry into the root's own mesh and removes the
            // children.
            Assert.Empty(l_root.Children);
            Aabb l_box = l_root.Mesh!.GetLocalAabb();
            Assert.Equal(Vector3.Zero, l_box.Min);
            // Union of the two baked boxes: the minimum (0, 0, 0) comes from the scaled cube, the
            // maximum x of 11 from the moved cube, and y and z of 2 from the scaled cube.
            Assert.Equal(new Vector3(11, 2, 2), l_box.Max);
            // Vertex counts simply add: 8 + 8.
            Assert.Equal(16, l_root.Mesh.VertexCount);
        }

        [Fact]
        public void Small_mesh_removal_drops_small_meshes_and_empty_nodes()
        {
            var l_group = new GeoNode { Name = "group" };
            // The 0.01 cube is far below the 0.1 threshold, and the 1.0 cube far above it.
            l_group.Children.Add(new GeoNode { Name = "tiny", Mesh = Meshes.Cube(size: 0.01f) });
            var l_roots = new List<GeoNode> { l_group, new GeoNode { Name = "big", Mesh = Meshes.Cube() } };

            SmallMeshRemovalResult l_result = SmallMeshRemover.Remove(l_roots, 0.1f);

            // Only the removed mesh node is named; the group it leaves empty is not listed.
            Assert.Equal(new[] { "tiny" }, l_result.RemovedNodeNames);
            // The emptied group is also dropped from the root list, leaving only "big".
            Assert.Equal("big", Assert.Single(l_roots).Name);
        }

        [Fact]
        public void Connected_components_of_two_disjoint_cubes()
        {
            // The second cube spans x 3..4, leaving a gap of 2 after the first, and Join offsets
            // its indices by 8.
            GeoMesh l_two = Meshes.Join(Meshes.Cube(), Meshes.Cube(3, 0, 0));

            List<GeoMesh> l_parts = MeshSplitter.Extract(l_two);

            Assert.Equal(2, l_parts.Count);
            Assert.All(l_parts, p => Assert.Equal(8, p.VertexCount));
            // Each part is re-indexed on its own: 8 vertices and the cube's 12 triangles.
            Assert.All(l_parts, p => Assert.Equal(36, p.Indices!.Length));
        }

        [Fact]
        public void Weld_and_unweld_round_trip()
        {
            GeoMesh l_cube = Meshes.Cube();
            // Positions are passed as raw bytes with a 12-byte stride, three 4-byte floats per
            // vertex.
            byte[] l_bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(l_cube.Positions!.AsSpan()).ToArray();
            uint[] l_indices = l_cube.Indices!.Select(i => (uint)i).ToArray();

            // Unwelding writes one vertex per index, so the 36 indices give 36 vertices.
            UnweldResult l_soup = VertexWelder.Unweld(l_bytes, 12, l_indices);
            Assert.Equal(36, l_soup.VertexCount);

            // With an empty index span the vertices are read in order as a triangle soup, and the
            // cube's 8 corners come back with 36 indices.
            WeldResult l_welded = VertexWelder.Weld(l_soup.Vertices, 12, ReadOnlySpan<uint>.Empty);
            Assert.Equal(8, l_welded.UniqueVertexCount);
            Assert.Equal(36, l_welded.Indices.Length);

            // The same soup is rebuilt as a mesh of 108 floats with indices 0 to 35.
            var l_soupMesh = GeoMesh.FromArrays(
                System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(l_soup.Vertices).ToArray(),
                Enumerable.Range(0, 36).ToArray());
            GeoMesh l_weldedMesh = VertexWelder.Weld(l_soupMesh);
            Assert.Equal(8, l_weldedMesh.VertexCount);
            // A volume of exactly 1 shows that the welded triangles kept their outward winding.
            Assert.Equal(1.0, SolidPropertiesComputer.Compute(l_weldedMesh, 1).Volume, 6);
        }

        [Fact]
        public void Intersection_engine_reports_overlapping_meshes_only()
        {
            // Cube 0 spans 0..1 and cube 1 spans 0.5..1.5, so they overlap; cube 2 spans 5..6 and
            // touches neither.
            var l_engine = new IntersectionEngine(new[] { Meshes.Cube(), Meshes.Cube(0.5f, 0.5f, 0.5f), Meshes.Cube(5, 0, 0) });
            // The accelerators must be built before any query.
            l_engine.BuildAccelerators();

            // The order of the returned meshes is not relied on, so it is sorted before comparing.
            Assert.Equal(new[] { 0, 1 }, l_engine.GetIntersectingMeshes(0f).OrderBy(i => i));
            IReadOnlyDictionary<int, HashSet<int>> l_tris = l_engine.GetIntersectingTriangles(0f);
            Assert.NotEmpty(l_tris[0]);
            // Mesh 2 has no intersecting triangles and so gets no dictionary entry at all, not an
            // empty set.
            Assert.False(l_tris.ContainsKey(2));
        }

        [Fact]
        public void Vram_estimate_counts_vertices_indices_and_texture()
        {
            GeoMesh l_cube = Meshes.Cube();
            l_cube.Material = new GeoMaterial { BaseColorTexture = new GeoTexture { ImageData = Images.Png(4, 4), MimeType = "image/png" } };

            VramEstimate l_estimate = VramEstimator.Estimate(new List<GeoNode> { new GeoNode { Mesh = l_cube } });

            // 8 vertices x 3 floats x 4 bytes = 96.
            Assert.Equal(8 * 3 * 4, l_estimate.VertexBytes);
            // 36 indices at 2 bytes each = 72.
            Assert.Equal(36 * 2, l_estimate.IndexBytes);
            // 4 x 4 pixels at 4 bytes each is 64 bytes, times 4/3; integer division gives 256 / 3
            // = 85.
            Assert.Equal(4 * 4 * 4 * 4 / 3, l_estimate.TextureBytes);
        }

        [Fact]
        public void Plane_slice_of_a_cube_is_one_closed_square()
        {
            // Normal +Z with offset -0.5 through (0, 0, 0.5) is the plane z = 0.5, halfway up the
            // cube.
            var l_plane = new Plane3D(Vector3.UnitZ, -0.5f, new Vector3(0, 0, 0.5f));

            MeshSliceResult l_slice = MeshSlicer.Slice(Meshes.Cube(), l_plane);
            // Welding gives 8 points: 4 where the plane crosses the vertical cube edges and 4
            // where it crosses each side face's diagonal.
            WeldedSliceGraph l_graph = l_slice.GetWeldedGraph();

            // The plane cuts the four side faces of two triangles each, so there are 8 segments;
            // the top and bottom faces miss it.
            Assert.Equal(8, l_slice.Segments.Count);
            Assert.All(l_graph.Vertices, v => Assert.Equal(0.5f, v.Z, 5));
            var l_degree = new int[l_graph.Vertices.Count];
            // Edges is a flat list of endpoint indices, so each entry adds one to that vertex's
            // degree.
            foreach (int v in l_graph.Edges) l_degree[v]++;
            // Degree 2 at every vertex means the segments close into loops with no loose ends or
            // branches.
            Assert.All(l_degree, d => Assert.Equal(2, d));
        }

        [Fact]
        public void Glb_export_writes_a_file_that_parses_as_gltf2()
        {
            // A fresh folder name on each run keeps runs from clashing.
            string l_dir = Path.Combine(Path.GetTempPath(), "evtetix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(l_dir);
            try
            {
                GeoMesh l_cube = Meshes.Cube();
                l_cube.Material = new GeoMaterial
                {
                    Name = "red",
                    BaseColorFactor = new Vector4(1, 0, 0, 1),
                    BaseColorTexture = new GeoTexture { ImageData = Images.Png(2, 2), MimeType = "image/png" }
                };
                var l_root = new GeoNode { Name = "root", Translation = new Vector3(1, 2, 3) };
                l_root.Children.Add(new GeoNode { Name = "cube", Mesh = l_cube });

                string l_glb = Path.Combine(l_dir, "cube.glb");
                // Both exports turn quantisation off; the second writes the text glTF format
                // instead of the binary one.
                GlbExporter.Export(l_root, l_glb, new GlbExportOptions { Quantize = false });
                string l_gltf = Path.Combine(l_dir, "cube.gltf");
                GlbExporter.Export(l_root, l_gltf, new GlbExportOptions { Format = ExportFormat.Gltf, Quantize = false });

                foreach (string l_path in new[] { l_glb, l_gltf })
                {
                    // SharpGLTF reads each file back, independently of the EvteTix importer.
                    var l_model = SharpGLTF.Schema2.ModelRoot.Load(l_path);
                    Assert.Equal("2.0", l_model.Asset.Version.ToString(2));
                    // The root node must keep its name and its translation (1, 2, 3).
                    var l_node = l_model.LogicalNodes.Single(n => n.Name == "root");
                    Assert.Equal(new Vector3(1, 2, 3), l_node.LocalTransform.Translation);
                    // One mesh with one primitive: 8 welded positions and 36 indices, with its
                    // material name and single image intact.
                    var l_prim = l_model.LogicalMeshes.Single().Primitives.Single();
                    Assert.Equal(8, l_prim.GetVertexAccessor("POSITION").Count);
                    Assert.Equal(36, l_prim.GetIndices().Count);
                    Assert.Equal("red", l_prim.Material.Name);
                    Assert.Single(l_model.LogicalImages);
                }
                // The text format stores its buffer in a separate cube.bin beside cube.gltf.
                Assert.True(File.Exists(Path.Combine(l_dir, "cube.bin")));
            }
            finally
            {
                // The recursive delete removes both exports and cube.bin even after a failed
                // assertion.
                Directory.Delete(l_dir, true);
            }
        }

        [Fact]
        public void Binary_stl_import_welds_the_cube()
        {
            // The cube is written to binary STL in memory and read back from that stream.
            using var l_stream = new MemoryStream(Stl.Binary(Meshes.Cube()));

            GeoNode l_node = Assert.Single(StlImporter.Import(l_stream));

            Assert.Equal("STL", l_node.Name);
            // Corners are shared by three faces with different normals: 6 faces x 4 corners.
            Assert.Equal(24, l_node.Mesh!.VertexCount);
            Assert.Equal(36, l_node.Mesh.Indices!.Length);
            // Unit volume shows that the imported triangles close the cube with outward winding.
            Assert.Equal(1.0, SolidPropertiesComputer.Compute(l_node.Mesh, 1).Volume, 5);
        }
    }
}
