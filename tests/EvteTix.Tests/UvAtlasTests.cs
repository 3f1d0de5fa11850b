/*
 * Atlases a cube and a tube together, then checks the result. Every input vertex must survive
 * through OriginalVertexMap, every UV must lie in the unit square, and each output triangle must
 * map back to the input's indices. No two UV triangles may overlap, which is tested by sampling a
 * 128x128 grid of points against every triangle of both meshes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EvteTix.GeoCore;
using EvteTix.UvGeneration;
using Xunit;

namespace EvteTix.Tests
{
    /// <summary>UV atlas (UvGenerator over XAtlasWrapper/XAtlasNative, libxatlas stand-in).</summary>
    public class UvAtlasTests
    {
        /// <summary>
        /// Twice the signed area of triangle a, b, p: it is positive when p lies left of a→b. For
        /// example, a=(0,0), b=(1,0), p=(0,1) gives 1.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b, Vector2 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

        /// <summary>
        /// Counts p as inside only when it is on the same side of all three edges by more than
        /// 1e-6, with either winding. Points on a shared edge give near zero and are not counted,
        /// so charts that merely touch are not reported as overlapping.
        /// </summary>
        private static bool StrictlyInside(Vector2[] t, Vector2 p)
        {
            float d0 = Cross(t[0], t[1], p), d1 = Cross(t[1], t[2], p), d2 = Cross(t[2], t[0], p);
            return (d0 > 1e-6f && d1 > 1e-6f && d2 > 1e-6f) || (d0 < -1e-6f && d1 < -1e-6f && d2 < -1e-6f);
        }

        [Fact]
        public void Uv_atlas_gives_every_vertex_a_uv_in_unit_square_without_overlapping_charts()
        {
            GeoMesh[] l_meshes = { Meshes.Cube(), Meshes.Tube(0.5f, 2f, 12, 3) };
            UvAtlasResult l_result;
            using (var l_gen = new UvGenerator())
            {
                foreach (GeoMesh l_mesh in l_meshes) l_gen.AddMesh(l_mesh);
                l_result = l_gen.Generate(new UvGenerationOptions(resolution: 256, padding: 2));
            }

            Assert.Equal(2, l_result.Meshes.Length);
            Assert.Equal(6u, l_result.Meshes[0].ChartCount);     // cube faces are 90 degrees apart
            Assert.InRange(l_result.Meshes[1].ChartCount, 2u, 35u); // the tube's 72 triangles group into a few bands
            var l_triangles = new List<Vector2[]>();
            for (int m = 0; m < 2; m++)
            {
                UvMeshResult l_mesh = l_result.Meshes[m];
                // Seams can split a vertex, so the map may repeat values. Its distinct sorted
                // values must be exactly 0..VertexCount-1, meaning no input vertex is dropped.
                Assert.Equal(Enumerable.Range(0, l_meshes[m].VertexCount).Select(i => (uint)i), l_mesh.OriginalVertexMap.Distinct().OrderBy(i => i));
                Assert.All(l_mesh.UVs, uv => Assert.InRange(uv, 0f, 1f));
                Assert.Equal(l_meshes[m].Indices!.Length, l_mesh.Indices.Length);
                for (int i = 0; i < l_mesh.Indices.Length; i++)
                    Assert.Equal((uint)l_meshes[m].Indices![i], l_mesh.OriginalVertexMap[l_mesh.Indices[i]]);
                for (int t = 0; t < l_mesh.Indices.Length; t += 3)
                    l_triangles.Add(Enumerable.Range(t, 3).Select(i => new Vector2(l_mesh.UVs[l_mesh.Indices[i] * 2], l_mesh.UVs[l_mesh.Indices[i] * 2 + 1])).ToArray());
            }
            // No point of the atlas lies inside two triangles.
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Samples at cell centres, for example x=0 gives 0.5/128, so no sample sits
                    // exactly on a grid-aligned chart border.
                    var l_p = new Vector2((x + 0.5f) / 128, (y + 0.5f) / 128);
                    Assert.True(l_triangles.Count(tri => StrictlyInside(tri, l_p)) <= 1, $"overlap at {l_p}");
                }
        }
    }
}
