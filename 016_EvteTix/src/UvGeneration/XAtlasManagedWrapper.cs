/*
 * Wraps a native xatlas instance through P/Invoke. Input spans are pinned and described to xatlas
 * in a mesh declaration. Generation or chart computation and packing then run with a managed
 * progress callback attached only for the duration of each native call. Results are copied out of
 * native memory into managed arrays. Meshes are added first, then Generate, or ComputeCharts
 * followed by PackCharts, is called, and Dispose frees the native instance.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static EvteTix.UvGeneration.XAtlasNative;

namespace EvteTix.UvGeneration
{            

    /// <summary>
    /// Used to generate UVs.
    /// </summary>
    internal sealed class XAtlasWrapper : IDisposable
    {
        /// <summary>
        /// Holds the native atlas handle, which ReadResult also reads as the atlas struct. It is
        /// set to zero once destroyed.
        /// </summary>
        IntPtr m_atlas;
        public Action<XAtlasProgressCategory, int>? OnProgress { get; set; }

        bool m_disposed;
        /// <summary>
        /// Keeps the delegate handed to native code referenced while a run is in progress, so the
        /// garbage collector cannot reclaim it while xatlas may still call it.
        /// </summary>
        XAtlasProgressCallback? m_nativeCallback;


        public XAtlasWrapper()
        {
            m_atlas = xatlasCreate();
            if (m_atlas == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create xatlas instance.");
        }

        /// <summary>
        /// Positions and normals are flat xyz triples and indices are whole triangles. For example,
        /// 9 position floats describe 3 vertices, and 6 indices describe 2 triangles.
        /// </summary>
        public void AddMesh(
            ReadOnlySpan<float> positions,
            ReadOnlySpan<uint> indices,
            ReadOnlySpan<float> normals = default)
        {
            ThrowIfDisposed();

            if (positions.Length == 0 || positions.Length % 3 != 0)
                throw new ArgumentException("Positions must be non-empty and divisible by 3.", nameof(positions));
            if (indices.Length == 0 || indices.Length % 3 != 0)
                throw new ArgumentException("Indices must be non-empty and divisible by 3.", nameof(indices));
            if (normals.Length != 0 && normals.Length != positions.Length)
                throw new ArgumentException("Normals must have the same length as positions.", nameof(normals));

            var decl = default(XAtlasMeshDecl);
            xatlasMeshDeclInit(ref decl);

            unsafe
            {
                // The pointers are valid only inside this block, so the declaration must not be
                // used by native code after xatlasAddMesh returns. An empty normals span yields a
                // pointer that is never stored, because the normal fields are only set when
                // normals exist.
                fixed (float* pPos = &positions.GetPinnableReference())
                fixed (uint* pIdx = &indices.GetPinnableReference())
                fixed (float* pNorm = &normals.GetPinnableReference())
                {
                    decl.VertexPositionData = (IntPtr)pPos;
                    decl.VertexPositionStride = sizeof(float) * 3;
                    decl.VertexCount = (uint)(positions.Length / 3);
                    decl.IndexData = (IntPtr)pIdx;
                    decl.IndexCount = (uint)indices.Length;
                    decl.IndexFormat = XAtlasIndexFormat.UInt32;

                    if (normals.Length > 0)
                    {
                        decl.VertexNormalData = (IntPtr)pNorm;
                        decl.VertexNormalStride = sizeof(float) * 3;
                    }

                    var err = xatlasAddMesh(m_atlas, in decl, 0);
                    if (err != XAtlasAddMeshError.Success)
                    {
                        // The native error code is turned into its text through xatlas's own
                        // message function before the exception is thrown.
                        string errStr = Marshal.PtrToStringAnsi(xatlasAddMeshErrorString(err));
                        throw new InvalidOperationException($"xatlasAddMesh failed: {errStr}");
                    }
                }
            }
        }

        /// <summary>
        /// Missing options are replaced by native defaults. The callback is detached in the finally
        /// block even if the native call throws, and results are read only after a successful run.
        /// </summary>
        public XAtlasResult Generate(
            XAtlasChartOptions? chartOptions = null,
            XAtlasPackOptions? packOptions = null)
        {
            ThrowIfDisposed();
            var co = chartOptions ?? DefaultChartOptions();
            var po = packOptions ?? DefaultPackOptions();

            RegisterProgressCallback();
            try
            {
                xatlasGenerate(m_atlas, in co, in po);
            }
            finally
            {
                UnregisterProgressCallback();
            }

            return ReadResult();
        }

        /// <summary>
        /// Computes charts without packing them or reading results, so PackCharts must follow to
        /// obtain output.
        /// </summary>
        public void ComputeCharts(XAtlasChartOptions? chartOptions = null)
        {
            ThrowIfDisposed();
            var opts = chartOptions ?? DefaultChartOptions();

            RegisterProgressCallback();
            try
            {
                xatlasComputeCharts(m_atlas, in opts);
            }
            finally
            {
                UnregisterProgressCallback();
            }
        }

        /// <summary>
        /// Packs the charts produced by an earlier ComputeCharts, then copies the output out.
        /// </summary>
        public XAtlasResult PackCharts(XAtlasPackOptions? packOptions = null)
        {
            ThrowIfDisposed();
            var opts = packOptions ?? DefaultPackOptions();

            RegisterProgressCallback();
            try
            {
                xatlasPackCharts(m_atlas, in opts);
            }
            finally
            {
                UnregisterProgressCallback();
            }

            return ReadResult();
        }

        /// <summary>
        /// Snapshots OnProgress so the native callback keeps calling the delegate that was set at
        /// registration time. It always returns true, so the run is never asked to stop from here.
        /// </summary>
        void RegisterProgressCallback()
        {
            if (OnProgress == null) return;
            var userCallback = OnProgress;
            m_nativeCallback = (category, progress, _) =>
            {
                userCallback(category, progress);
                return true;
            };
            xatlasSetProgressCallback(m_atlas, m_nativeCallback, IntPtr.Zero);
        }

        /// <summary>
        /// Clears the native callback before dropping the managed reference, so native code holds
        /// no pointer to a delegate that may be collected.
        /// </summary>
        void UnregisterProgressCallback()
        {
            if (m_nativeCallback == null) return;
            xatlasSetProgressCallback(m_atlas, null, IntPtr.Zero);
            m_nativeCallback = null;
        }

        /// <summary>
        /// Every array is copied into managed memory, so the result stays valid after the atlas is
        /// regenerated or destroyed.
        /// </summary>
        unsafe XAtlasResult ReadResult()
        {
            var atlas = Marshal.PtrToStructure<XAtlasAtlas>(m_atlas);
            var meshes = new XAtlasMeshResult[atlas.MeshCount];

            for (uint m = 0; m < atlas.MeshCount; m++)
            {
                // Mesh structs are laid out consecutively, so the address of mesh m is the base
                // pointer plus m times the marshalled struct size.
                var meshPtr = atlas.Meshes + (int)m * Marshal.SizeOf<XAtlasMesh>();
                var outMesh = Marshal.PtrToStructure<XAtlasMesh>(meshPtr);

                // UVs are interleaved, so 4 vertices give 8 floats, in the order u0 v0 u1 v1 and
                // so on.
                var uvs = new float[outMesh.VertexCount * 2];
                var xrefs = new uint[outMesh.VertexCount];

                for (uint v = 0; v < outMesh.VertexCount; v++)
                {
                    var vertPtr = outMesh.VertexArray + (int)(v * (uint)Marshal.SizeOf<XAtlasVertex>());
                    var vert = Marshal.PtrToStructure<XAtlasVertex>(vertPtr);
                    uvs[v * 2 + 0] = vert.U;
                    uvs[v * 2 + 1] = vert.V;
                    xrefs[v] = vert.Xref;
                }

                var indices = new uint[outMesh.IndexCount];
                fixed (uint* pDst = indices)
                {
                    // Both the copy length and the destination size are counts in bytes, 4 per
                    // index, so 6 indices copy 24 bytes.
                    Buffer.MemoryCopy(
                        (void*)outMesh.IndexArray, pDst,
                        outMesh.IndexCount * sizeof(uint),
                        outMesh.IndexCount * sizeof(uint));
                }

                meshes[m] = new XAtlasMeshResult(uvs, indices, xrefs, outMesh.ChartCount);
            }

            return new XAtlasResult(meshes, atlas.Width, atlas.Height, atlas.AtlasCount);
        }

        /// <summary>
        /// Both default helpers start from a zeroed struct and let the native init function fill in
        /// xatlas's defaults.
        /// </summary>
        static XAtlasChartOptions DefaultChartOptions()
        {
            var opts = default(XAtlasChartOptions);
            xatlasChartOptionsInit(ref opts);
            return opts;
        }

        static XAtlasPackOptions DefaultPackOptions()
        {
            var opts = default(XAtlasPackOptions);
            xatlasPackOptionsInit(ref opts);
            return opts;
        }

        void ThrowIfDisposed()
        {
            if (m_disposed) throw new ObjectDisposedException(GetType().Name);
        }

        /// <summary>
        /// The native instance is destroyed at most once. Later calls do nothing, and the other
        /// members throw.
        /// </summary>
        public void Dispose()
        {
            if (!m_disposed)
            {
                if (m_atlas != IntPtr.Zero)
                {
                    xatlasDestroy(m_atlas);
                    m_atlas = IntPtr.Zero;
                }
                m_disposed = true;
            }
        }
    }

    /// <summary>
    /// Holds the internal per-mesh copy that UvGenerator turns into UvMeshResult; Xrefs maps each
    /// output vertex to its input vertex.
    /// </summary>
    internal readonly struct XAtlasMeshResult
    {
        public readonly float[] UVs;
        public readonly uint[] Indices;
        public readonly uint[] Xrefs;
        public readonly uint ChartCount;

        internal XAtlasMeshResult(float[] uvs, uint[] indices, uint[] xrefs, uint chartCount)
        {
            UVs = uvs;
            Indices = indices;
            Xrefs = xrefs;
            ChartCount = chartCount;
        }
    }

    internal readonly struct XAtlasResult
    {
        public readonly XAtlasMeshResult[] Meshes;
        public readonly uint Width;
        public readonly uint Height;
        public readonly uint AtlasCount;

        internal XAtlasResult(XAtlasMeshResult[] meshes, uint width, uint height, uint atlasCount)
        {
            Meshes = meshes;
            Width = width;
            Height = height;
            AtlasCount = atlasCount;
        }
    }
}
