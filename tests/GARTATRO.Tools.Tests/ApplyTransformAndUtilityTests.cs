using System.Collections.Generic;
using System.IO;
using GARTATRO.Tools;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GARTATRO.Tools.Tests
{
    [Collection("engine")]
    public class ApplyTransformAndUtilityTests
    {
        public ApplyTransformAndUtilityTests() => Host.Reset();

        [Fact]
        public void ChangeMeshReferential_moves_vertices_normals_and_bounds_into_the_new_frame()
        {
            var mesh = new Mesh { vertices = new[] { new Vector3(4, 0, 0), new Vector3(6, 0, 0), new Vector3(4, 2, 0) }, triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateNormals();

            ApplyTransform.ChangeMeshReferential(mesh, Matrix4x4.TRS(new Vector3(-5, 0, 0), Quaternion.Euler(0, 90, 0), Vector3.one));

            // Vector3 == compares within 1e-5, as in Unity.
            Assert.True(new Vector3(-5, 0, -4) == mesh.vertices[0], mesh.vertices[0].ToString());
            Assert.True(Vector3.right == mesh.normals[0], mesh.normals[0].ToString());
            Assert.True(new Vector3(-5, 1, -5) == mesh.bounds.center, mesh.bounds.center.ToString());
        }

        [Fact]
        public void GetIncrementalName_takes_the_first_free_number()
        {
            Assert.Equal("Group", Utility.GetIncrementalName("Group", new List<string> { "Cube" }));
            Assert.Equal("Group (2)", Utility.GetIncrementalName("Group", new List<string> { "Group", "Group (1)", "Group (3)" }));
        }

        [Fact]
        public void LoadImage_reads_a_png_and_refuses_other_bytes()
        {
            var source = new Texture2D(3, 2);
            source.SetPixel(2, 1, Color.red);
            string png = Path.Combine(Path.GetTempPath(), "gartatro-tools-test.png"), bad = png + ".txt";
            File.WriteAllBytes(png, source.EncodeToPNG());
            File.WriteAllText(bad, "not an image");

            Assert.True(Utility.LoadImage(png, out Texture2D loaded));
            Assert.Equal(3, loaded.width);
            Assert.Equal(Color.red, loaded.GetPixel(2, 1));
            Assert.False(Utility.LoadImage(bad, out Texture2D none));
            Assert.Null(none);
        }
    }
}
