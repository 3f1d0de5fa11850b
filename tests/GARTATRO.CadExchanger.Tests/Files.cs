/*
 * Writes the test input files, all for one tetrahedron: ASCII STL, binary STL, and ASCII FBX with
 * or without colours and UVs. Each goes under a fresh temporary name so no two calls share a path.
 * It also supplies Pump, a synchronization context that queues posted callbacks so a test can
 * drain them on its own thread. The assembly attribute serialises every test in the assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The tests build objects in the one Unity stand-in scene; run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARTATRO.CadExchanger.Tests
{
    /// <summary>Test files written on the fly, and a context that runs posted work on the test thread.</summary>
    internal static class Files
    {
        // A tetrahedron: 4 points, 4 triangles, box (0,0,0)-(2,3,4).
        public static readonly float[][] Points = { new[] { 0f, 0, 0 }, new[] { 2f, 0, 0 }, new[] { 0f, 3, 0 }, new[] { 0f, 0, 4 } };
        /// <summary>
        /// Each face lists three indices into Points.
        /// </summary>
        public static readonly int[][] Faces = { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 0, 3, 2 }, new[] { 1, 2, 3 } };

        /// <summary>
        /// Eight Guid hex digits go between a fixed prefix and the given name, so repeated calls
        /// with the same name get different paths. Nothing here deletes the files.
        /// </summary>
        public static string Temp(string p_name) => Path.Combine(Path.GetTempPath(), "cadex-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + p_name);

        /// <summary>
        /// Normals are written as zeros. InvariantCulture keeps '.' as the decimal mark on any
        /// machine locale.
        /// </summary>
        public static string AsciiStl()
        {
            var l_text = new StringBuilder("solid tetra\n");
            foreach (var l_face in Faces)
            {
                l_text.Append(" facet normal 0 0 0\n  outer loop\n");
                foreach (int i in l_face)
                    l_text.Append(string.Format(CultureInfo.InvariantCulture, "   vertex {0} {1} {2}\n", Points[i][0], Points[i][1], Points[i][2]));
                l_text.Append("  endloop\n endfacet\n");
            }
            l_text.Append("endsolid tetra\n");
            string l_path = Temp("tetra.stl");
            File.WriteAllText(l_path, l_text.ToString());
            return l_path;
        }

        /// <summary>
        /// Binary STL layout: an 80-byte header, a 32-bit triangle count, then per triangle 12
        /// floats (normal and three corners) and a 16-bit attribute word. That is 50 bytes each, 84
        /// + 4 × 50 = 284 bytes in all.
        /// </summary>
        public static string BinaryStl()
        {
            string l_path = Temp("tetra.stl");
            using (var l_writer = new BinaryWriter(File.Create(l_path)))
            {
                // The header begins with "solid", so a reader that picks ASCII from that word
                // alone would misread this binary file.
                l_writer.Write(Encoding.ASCII.GetBytes("solid but binary".PadRight(80)));
                l_writer.Write((uint)Faces.Length);
                foreach (var l_face in Faces)
                {
                    for (int k = 0; k < 3; k++) l_writer.Write(0f);
                    foreach (int i in l_face) foreach (float c in Points[i]) l_writer.Write(c);
                    l_writer.Write((ushort)0);
                }
            }
            return l_path;
        }

        /// <summary>ASCII FBX 7.4: Parent (at x=1) holding Tetra (at y=5), whose mesh has material "Red".</summary>
        public static string AsciiFbx()
        {
            // In PolygonVertexIndex the last corner of each polygon is stored as −(index + 1), so
            // −2, −4, −3 and −4 end faces with corners 1, 3, 2 and 3, matching Faces. Each "OO"
            // connection attaches its first id under its second: Parent under the scene (0), Tetra
            // under Parent, and the geometry and material on Tetra.
            string l_path = Temp("tetra.fbx");
            File.WriteAllText(l_path, @"; FBX 7.4.0 project file
FBXHeaderExtension:  {
	FBXHeaderVersion: 1003
	FBXVersion: 7400
}
Objects:  {
	Geometry: 100, ""Geometry::Tri"", ""Mesh"" {
		Vertices: *12 {
			a: 0,0,0,2,0,0,0,3,0,0,0,4
		}
		PolygonVertexIndex: *12 {
			a: 0,2,-2,0,1,-4,0,3,-3,1,2,-4
		}
		LayerElementMaterial: 0 {
			MappingInformationType: ""AllSame""
			ReferenceInformationType: ""IndexToDirect""
			Materials: *1 {
				a: 0
			}
		}
		Layer: 0 {
			LayerElement:  {
				Type: ""LayerElementMaterial""
				TypedIndex: 0
			}
		}
	}
	Model: 200, ""Model::Parent"", ""Null"" {
		Properties70:  {
			P: ""Lcl Translation"", ""Lcl Translation"", """", ""A"",1,0,0
		}
	}
	Model: 300, ""Model::Tetra"", ""Mesh"" {
		Properties70:  {
			P: ""Lcl Translation"", ""Lcl Translation"", """", ""A"",0,5,0
		}
	}
	Material: 400, ""Material::Red"", """" {
		ShadingModel: ""phong""
		Properties70:  {
			P: ""DiffuseColor"", ""Color"", """", ""A"",1,0,0
		}
	}
}
Connections:  {
	C: ""OO"",200,0
	C: ""OO"",300,200
	C: ""OO"",100,300
	C: ""OO"",400,300
}
");
            return l_path;
        }

        /// <summary>The same FBX with a vertex colour (all green) and one UV channel on the tetrahedron.</summary>
        public static string AsciiFbxWithColorsAndUvs()
        {
            // Rewrites a fresh AsciiFbx file in place. The replacement opens "Layer: 0" again
            // after the new colour and UV elements, so the original material entry follows inside
            // the same layer.
            string l_path = AsciiFbx();
            // 16 colour values are 4 vertices × RGBA (0,1,0,1). 8 UV values are 4 vertices × 2,
            // one per vertex in point order.
            File.WriteAllText(l_path, File.ReadAllText(l_path).Replace("\t\tLayer: 0 {", @"		LayerElementColor: 0 {
			MappingInformationType: ""ByVertice""
			ReferenceInformationType: ""Direct""
			Colors: *16 {
				a: 0,1,0,1,0,1,0,1,0,1,0,1,0,1,0,1
			}
		}
		LayerElementUV: 0 {
			MappingInformationType: ""ByVertice""
			ReferenceInformationType: ""Direct""
			UV: *8 {
				a: 0,0,1,0,0,1,1,1
			}
		}
		Layer: 0 {
			LayerElement:  {
				Type: ""LayerElementColor""
				TypedIndex: 0
			}
			LayerElement:  {
				Type: ""LayerElementUV""
				TypedIndex: 0
			}"));
            return l_path;
        }
    }

    /// <summary>Runs the work that import callbacks post (BackgroundWorker completions) on the test thread.</summary>
    internal sealed class Pump : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Work posted by the importer waits here until RunUntil takes it on the test thread.
        /// </summary>
        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        private SynchronizationContext m_previous;

        /// <summary>
        /// Post only queues the callback, so it never runs on the posting thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => m_queue.Add(() => d(state));

        public static Pump Install()
        {
            // Keeps the current context so Dispose can restore it. SetSynchronizationContext
            // affects only the calling thread, so Install and Dispose belong on the same thread.
            var l_pump = new Pump { m_previous = Current };
            SetSynchronizationContext(l_pump);
            return l_pump;
        }

        public void Dispose() => SetSynchronizationContext(m_previous);

        public void RunUntil(Func<bool> p_done)
        {
            // A 20-second limit makes a hung import fail the test instead of blocking the run.
            var l_deadline = DateTime.UtcNow.AddSeconds(20);
            while (!p_done())
            {
                Assert.True(DateTime.UtcNow < l_deadline, "import did not end");
                // Waits at most 50 ms for queued work, so the done condition is checked again even
                // when nothing arrives.
                if (m_queue.TryTake(out var l_work, 50)) l_work();
            }
        }
    }
}
