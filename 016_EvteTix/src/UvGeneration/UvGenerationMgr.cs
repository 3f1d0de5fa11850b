/*
 * Offers the public face of UV atlas generation. UvGenerator gathers mesh primitives into an
 * XAtlasWrapper, runs chart generation and packing with optional pack settings, and repackages the
 * native results into public result structs. Progress events are forwarded with category names in
 * place of enum values. Meshes must be added before Generate, and the generator must not be used
 * after Dispose.
 */
using System;
using System.Numerics;
using EvteTix.GeoCore;

namespace EvteTix.UvGeneration
{
    /// <summary>
    /// Holds one output mesh. UVs has two floats per output vertex, and Indices forms triangles
    /// over those output vertices.
    /// </summary>
    public readonly struct UvMeshResult
    {
        public readonly float[] UVs;

        public readonly uint[] Indices;

        /// <summary>
        /// Gives, per output vertex, the index of the input vertex it came from; it is filled from
        /// the native xref values.
        /// </summary>
        public readonly uint[] OriginalVertexMap;
        public readonly uint ChartCount;

        internal UvMeshResult(float[] uvs, uint[] indices, uint[] originalVertexMap, uint chartCount)
        {
            UVs = uvs;
            Indices = indices;
            OriginalVertexMap = originalVertexMap;
            ChartCount = chartCount;
        }
    }

    /// <summary>
    /// Width and Height describe the packed atlas, and AtlasCount is the number of atlases reported
    /// by the native side.
    /// </summary>
    public readonly struct UvAtlasResult
    {
        public readonly UvMeshResult[] Meshes;
        public readonly uint Width;
        public readonly uint Height;
        public readonly uint AtlasCount;

        internal UvAtlasResult(UvMeshResult[] meshes, uint width, uint height, uint atlasCount)
        {
            Meshes = meshes;
            Width = width;
            Height = height;
            AtlasCount = atlasCount;
        }
    }

    /// <summary>
    /// A null property keeps the native default for that pack setting; only the values that are set
    /// override it.
    /// </summary>
    public sealed class UvGenerationOptions
    {
        public uint? Resolution { get; set; }
        public uint? Padding { get; set; }
        public uint? MaxChartSize { get; set; }

        public UvGenerationOptions() { }

        public UvGenerationOptions(
            uint? resolution = null,
            uint? padding = null,
            uint? maxChartSize = null)
        {
            Resolution = resolution;
            Padding = padding;
            MaxChartSize = maxChartSize;
        }
    }

    public sealed class UvGenerator : IDisposable
    {
        readonly XAtlasWrapper m_wrapper;
        bool m_disposed;
        Action<string, int>? m_onProgress;

        /// <summary>
        /// The progress category enum is cast to int and used as an index here, so its values must
        /// run 0 to 3 in this order.
        /// </summary>
        private static readonly string[] s_categoryNames =
        {
            "AddMesh", "ComputeCharts", "PackCharts", "BuildOutputMeshes"
        };

        public Action<string, int>? OnProgress
        {
            get => m_onProgress;
            set
            {
                m_onProgress = value;
                // Wraps the user's callback so it receives a name string instead of the enum.
                // Setting null clears the wrapper's callback. The wrapper reads its callback when
                // a run starts, so a change applies from the next run.
                m_wrapper.OnProgress = value == null ? null
                    : (category, progress) => value(s_categoryNames[(int)category], progress);
            }
        }

        public UvGenerator()
        {
            m_wrapper = new XAtlasWrapper();
        }

        /// <summary>
        /// Each usable primitive is added to the atlas as its own mesh, and primitives without
        /// positions or indices are skipped. If an inner add throws, primitives added before it
        /// stay in the atlas.
        /// </summary>
        public void AddMesh(GeoMesh mesh)
        {
            bool hasPrimitive = false;
            foreach (var prim in mesh.Primitives)
            {
                if (prim.Positions == null || prim.Indices == null || prim.Indices.Length == 0)
                    continue;

                // The native index format is declared as 32-bit unsigned, so the primitive's
                // indices are copied into a new uint array.
                var indices = new uint[prim.Indices.Length];
                for (int i = 0; i < prim.Indices.Length; i++)
                    indices[i] = (uint)prim.Indices[i];

                // With no normals an empty span is passed, which the wrapper treats as having no
                // normal data.
                var normalSpan = prim.Normals != null
                    ? prim.Normals.AsSpan()
                    : default;

                AddMesh(prim.Positions.AsSpan(), indices, normalSpan);
                hasPrimitive = true;
            }

            if (!hasPrimitive)
                throw new ArgumentException("Mesh must have at least one primitive with positions and indices.", nameof(mesh));
        }

        internal void AddMesh(ReadOnlySpan<float> positions, ReadOnlySpan<uint> indices, ReadOnlySpan<float> normals = default)
        {
            ThrowIfDisposed();
            m_wrapper.AddMesh(positions, indices, normals);
        }

        /// <summary>
        /// With no options, null is passed and the wrapper falls back to the native defaults. With
        /// options, the native defaults are loaded first, then only the set fields are overridden.
        /// </summary>
        public UvAtlasResult Generate(UvGenerationOptions? options = null)
        {
            ThrowIfDisposed();

            XAtlasPackOptions? packOptions = null;
            if (options != null)
            {
                var pack = default(XAtlasPackOptions);
                XAtlasNative.xatlasPackOptionsInit(ref pack);
                if (options.Resolution.HasValue) pack.Resolution = options.Resolution.Value;
                if (options.Padding.HasValue) pack.Padding = options.Padding.Value;
                if (options.MaxChartSize.HasValue) pack.MaxChartSize = options.MaxChartSize.Value;
                packOptions = pack;
            }

            var rawResult = m_wrapper.Generate(packOptions: packOptions);
            return ConvertResult(rawResult);
        }

        static UvAtlasResult ConvertResult(XAtlasResult raw)
        {
            var meshes = new UvMeshResult[raw.Meshes.Length];
            for (int i = 0; i < raw.Meshes.Length; i++)
            {
                var m = raw.Meshes[i];
                // The native xrefs become OriginalVertexMap. The arrays are passed through without
                // copying.
                meshes[i] = new UvMeshResult(m.UVs, m.Indices, m.Xrefs, m.ChartCount);
            }
            return new UvAtlasResult(meshes, raw.Width, raw.Height, raw.AtlasCount);
        }

        void ThrowIfDisposed()
        {
            if (m_disposed) throw new ObjectDisposedException(GetType().Name);
        }

        /// <summary>
        /// Calling it more than once is harmless. After the first call, every other member throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed) return;
            m_wrapper.Dispose();
            m_disposed = true;
        }
    }
}
