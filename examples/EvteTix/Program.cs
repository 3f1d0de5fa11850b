// Imports the mesh file given as argument (STL, GLB/glTF or FBX) with EvteTix, prints its nodes with
// vertex and triangle counts and the mass properties of the whole solid, and writes it beside the input
// as a meshopt-compressed GLB (NAME.meshopt.glb). A file the library cannot read: its error, exit 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvteTix.Algorithms;
using EvteTix.GeoCore;
using EvteTix.IO;
using EvteTix.MassProperties;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono EvteTixExample.exe MESH.stl|.glb|.gltf|.fbx");
            return 2;
        }
        string path = Path.GetFullPath(args[0]);
        try
        {
            List<GeoNode> roots = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".stl" => StlImporter.Import(path),
                ".glb" or ".gltf" => GlbImporter.Import(path),
                ".fbx" => FbxImporter.Import(path),
                _ => throw new NotSupportedException("not an STL, GLB/glTF or FBX file: " + path)
            };
            Console.WriteLine(path + ": " + roots.Count + " root node(s)");
            foreach (GeoNode root in roots) Print(root, "  ");

            string output = Path.ChangeExtension(path, ".meshopt.glb");
            GlbExporter.Export(roots, output, new GlbExportOptions { MeshoptCompression = true });

            // The solid: every mesh baked into world space (one mesh per material), parts combined at mass 1.
            SceneFlattener.Flatten(roots);
            SolidProperties solid = SolidPropertiesComputer.Combine(
                roots.Select(r => SolidPropertiesComputer.Compute(r.Mesh, 1.0)).ToList(), 1.0);
            Console.WriteLine("volume: " + solid.Volume.ToString("G6"));
            Console.WriteLine("centre of mass: (" + solid.CenterOfMassX.ToString("G6") + ", " + solid.CenterOfMassY.ToString("G6")
                + ", " + solid.CenterOfMassZ.ToString("G6") + ")");
            Console.WriteLine("written: " + output + " (" + new FileInfo(output).Length + " bytes, EXT_meshopt_compression)");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
    }

    static void Print(GeoNode node, string indent)
    {
        GeoMesh mesh = node.Mesh;
        Console.WriteLine(indent + (node.Name ?? "(unnamed)") + (mesh == null ? "" : ": " + mesh.VertexCount + " vertices, "
            + mesh.Primitives.Sum(p => (p.Indices?.Length ?? 0) / 3) + " triangles"));
        foreach (GeoNode child in node.Children) Print(child, indent + "  ");
    }
}
