using System;
using System.Runtime.InteropServices;

namespace EvteTix.UvGeneration
{
    internal enum XAtlasAddMeshError
    {
        Success = 0,
        IndexOutOfRange = 1
    }

    /// <summary>Stages reported to the progress callback; UvGenerator names them in this order.</summary>
    internal enum XAtlasProgressCategory
    {
        AddMesh,
        ComputeCharts,
        PackCharts,
        BuildOutputMeshes
    }

    internal enum XAtlasIndexFormat
    {
        UInt32 = 1
    }

    /// <summary>Returning false would ask the atlas to stop; the wrapper always continues.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate bool XAtlasProgressCallback(XAtlasProgressCategory category, int progress, IntPtr userData);

    /// <summary>A mesh to chart: pointers are read during xatlasAddMesh only (the data is copied).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XAtlasMeshDecl
    {
        public IntPtr VertexPositionData;
        public IntPtr VertexNormalData;
        public IntPtr IndexData;
        public uint VertexCount;
        public uint VertexPositionStride;
        public uint VertexNormalStride;
        public uint IndexCount;
        public XAtlasIndexFormat IndexFormat;
    }

    /// <summary>Triangles join a chart while their normal's cosine to the chart's first normal is at least NormalThreshold.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XAtlasChartOptions
    {
        public float NormalThreshold;
    }

    /// <summary>Atlas side in texels, padding around each chart in texels, largest chart side in texels (0 = no limit).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XAtlasPackOptions
    {
        public uint Resolution;
        public uint Padding;
        public uint MaxChartSize;
    }

    /// <summary>The head of the native atlas handle, as the wrapper reads it after packing.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XAtlasAtlas
    {
        public uint Width;
        public uint Height;
        public uint AtlasCount;
        public uint MeshCount;
        public IntPtr Meshes;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct XAtlasMesh
    {
        public IntPtr VertexArray;
        public IntPtr IndexArray;
        public uint VertexCount;
        public uint IndexCount;
        public uint ChartCount;
    }

    /// <summary>An output vertex: UV in [0,1] and the input vertex it came from.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XAtlasVertex
    {
        public float U;
        public float V;
        public uint Xref;
    }

    /// <summary>
    /// P/Invoke declarations of the UV atlas library XAtlasWrapper calls (library "xatlas",
    /// libxatlas.so, built from stubs/Native/xatlas).
    /// </summary>
    internal static class XAtlasNative
    {
        private const string c_lib = "xatlas";

        [DllImport(c_lib)] public static extern IntPtr xatlasCreate();
        [DllImport(c_lib)] public static extern void xatlasDestroy(IntPtr atlas);
        [DllImport(c_lib)] public static extern void xatlasMeshDeclInit(ref XAtlasMeshDecl decl);
        [DllImport(c_lib)] public static extern void xatlasChartOptionsInit(ref XAtlasChartOptions options);
        [DllImport(c_lib)] public static extern void xatlasPackOptionsInit(ref XAtlasPackOptions options);
        [DllImport(c_lib)] public static extern XAtlasAddMeshError xatlasAddMesh(IntPtr atlas, in XAtlasMeshDecl decl, uint meshCountHint);
        [DllImport(c_lib)] public static extern IntPtr xatlasAddMeshErrorString(XAtlasAddMeshError error);
        [DllImport(c_lib)] public static extern void xatlasSetProgressCallback(IntPtr atlas, XAtlasProgressCallback? callback, IntPtr userData);
        [DllImport(c_lib)] public static extern void xatlasComputeCharts(IntPtr atlas, in XAtlasChartOptions options);
        [DllImport(c_lib)] public static extern void xatlasPackCharts(IntPtr atlas, in XAtlasPackOptions options);
        [DllImport(c_lib)] public static extern void xatlasGenerate(IntPtr atlas, in XAtlasChartOptions chartOptions, in XAtlasPackOptions packOptions);
    }
}
