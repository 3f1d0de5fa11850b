/*
 * Loads a glTF/GLB file through native cgltf wrapper calls and converts it into a tree of GeoNode
 * objects. Meshes, primitives, materials and textures are copied into managed arrays and objects
 * along the way. Import loads the native document, converts each scene root recursively through
 * ConvertNode, and frees the native data in a finally block, so no native pointer may be used
 * after the call returns. Four dictionaries made per import are passed through every conversion.
 * Meshes and materials are keyed by native pointer, so shared ones become shared managed objects;
 * meshopt-decoded vertex and index buffers are keyed by buffer and compressed offset, so each
 * compressed stream is decoded once. Triangle strips and fans are rewritten as triangle lists, and
 * other primitive modes are dropped.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using EvteTix.GeoCore;
using EvteTix.MeshOptimization;

namespace EvteTix.IO
{
    /// <summary>
    /// Native GLB/glTF 2.0 importer using C# P/Invoke to cgltf wrapper.
    /// </summary>
    public static class GlbImporter
    {
        /// <summary>
        /// Import a GLB/glTF file and return the scene graph.
        /// </summary>
        public static List<GeoNode> Import(string path)
        {
            return Import(path, new ImportOptions());
        }

        /// <summary>
        /// Import a GLB/glTF file with configurable options.
        /// </summary>
        public static List<GeoNode> Import(string path, ImportOptions options)
        {
            // The wrapper returns an opaque handle to the parsed document, and a zero handle means
            // loading or parsing failed. That case is reported as an exception carrying the path,
            // so callers never receive a partial or empty list for an unreadable file.
            var data = CgltfNative.cgltf_wrapper_load(path);
            if (data == IntPtr.Zero)
                throw new InvalidOperationException("Failed to load GLB file: " + path);

            // Everything read from the native handle must be copied into managed memory inside
            // this block, because the finally frees it. The caches are local for that reason:
            // their IntPtr keys and any spans into native buffers become meaningless once the
            // document is released.
            try
            {
                // Keyed by the native mesh pointer, so several nodes that reference the same glTF
                // mesh end up sharing one GeoMesh instance rather than holding copies.
                var meshCache = new Dictionary<IntPtr, GeoMesh>();
                var materialCache = new Dictionary<IntPtr, GeoMaterial>();
                // Keys pair the native buffer pointer with the compressed offset. Accessors that
                // read from the same compressed stream, such as interleaved attributes of one
                // buffer view, reuse a single decoded array instead of decoding it again.
                var vertexDecompCache = new Dictionary<(IntPtr bufferData, int offset), byte[]>();
                var indexDecompCache = new Dictionary<(IntPtr bufferData, int offset), uint[]>();

                // Only the nodes the wrapper reports as scene roots are walked here. The returned
                // list holds one GeoNode per root, and each carries its whole converted subtree as
                // children.
                var sceneNodeCount = CgltfNative.cgltf_wrapper_scene_node_count(data);
                var nodes = new List<GeoNode>((int)sceneNodeCount);

                for (int i = 0; i < (int)sceneNodeCount; i++)
                {
                    var cgltfNode = CgltfNative.cgltf_wrapper_scene_node(data, (nuint)(ulong)i);
                    nodes.Add(ConvertNode(cgltfNode, meshCache, materialCache, data, options, vertexDecompCache, indexDecompCache));
                }

                return nodes;
            }
            finally
            {
                // Runs after the node list has been fully built, whether conversion succeeded or
                // threw. The returned objects hold only managed copies, so they stay valid after
                // this point.
                CgltfNative.cgltf_wrapper_free(data);
            }
        }

        /// <summary>
        /// Converts one native node depth-first: name, local transform, extensions, then mesh or
        /// instances, then each child in order. All three caches pass unchanged through the
        /// recursion, so a mesh or material first seen deep in one branch is reused by later
        /// branches.
        /// </summary>
        private static unsafe GeoNode ConvertNode(
            IntPtr cgltfNode,
            Dictionary<IntPtr, GeoMesh> meshCache,
            Dictionary<IntPtr, GeoMaterial> materialCache,
            IntPtr data,
            ImportOptions options,
            Dictionary<(IntPtr bufferData, int offset), byte[]> vertexDecompCache,
            Dictionary<(IntPtr bufferData, int offset), uint[]> indexDecompCache)
        {
            // A null native name leaves Name null. It may be filled from the mesh name further
            // down.
            var name = CgltfNative.cgltf_wrapper_node_name(cgltfNode);
            var node = new GeoNode
            {
                Name = name != null ? Marshal.PtrToStringUTF8((IntPtr)name) : null
            };

            // Read transform
            float* transform = stackalloc float[16];
            // A glTF node carries either a full matrix or separate translation, rotation and
            // scale. Both branches reuse the one 16-float stack buffer. Translation and scale fill
            // its first three entries, and rotation fills its first four in x, y, z, w order.
            if (CgltfNative.cgltf_wrapper_node_has_matrix(cgltfNode) != 0)
            {
                CgltfNative.cgltf_wrapper_node_local_transform(cgltfNode, transform);
                // cgltf returns column-major; transpose to row-major for C# Matrix4x4
                var localMatrix = new Matrix4x4(
                    transform[0], transform[1], transform[2], transform[3],
                    transform[4], transform[5], transform[6], transform[7],
                    transform[8], transform[9], transform[10], transform[11],
                    transform[12], transform[13], transform[14], transform[15]);
                // The matrix is split into scale, rotation and translation, so every GeoNode
                // stores its transform in TRS form whichever way the file encoded it.
                Matrix4x4.Decompose(localMatrix, out var scale, out var rotation, out var translation);
                node.Translation = translation;
                node.Rotation = rotation;
                node.Scale = scale;
            }
            else
            {
                CgltfNative.cgltf_wrapper_node_translation(cgltfNode, transform);
                node.Translation = new Vector3(transform[0], transform[1], transform[2]);
                CgltfNative.cgltf_wrapper_node_rotation(cgltfNode, transform);
                // The wrapper's four floats map straight onto Quaternion(x, y, z, w), with no
                // reordering.
                node.Rotation = new Quaternion(transform[0], transform[1], transform[2], transform[3]);
                CgltfNative.cgltf_wrapper_node_scale(cgltfNode, transform);
                node.Scale = new Vector3(transform[0], transform[1], transform[2]);
            }

            // Node extensions
            var extCount = CgltfNative.cgltf_wrapper_node_extensions_count(cgltfNode);
            // The dictionary is created only when at least one extension exists, so nodes without
            // extensions keep whatever default GeoNode gives Extensions.
            if (extCount > 0)
            {
                node.Extensions = new Dictionary<string, string>((int)extCount);
                for (int e = 0; e < (int)extCount; e++)
                {
                    var extName = CgltfNative.cgltf_wrapper_node_extension_name(cgltfNode, (nuint)(ulong)e);
                    var extData = CgltfNative.cgltf_wrapper_node_extension_data(cgltfNode, (nuint)(ulong)e);
                    // Entries with a null name are skipped. Missing data is stored as the text
                    // "{}", so every stored entry has JSON object text. A repeated name overwrites
                    // the earlier entry, because the indexer assigns rather than adds.
                    if (extName != null)
                    {
                        var nameStr = Marshal.PtrToStringUTF8((IntPtr)extName);
                        var dataStr = extData != null ? Marshal.PtrToStringUTF8((IntPtr)extData) : "{}";
                        node.Extensions[nameStr] = dataStr;
                    }
                }
            }

            var meshPtr = CgltfNative.cgltf_wrapper_node_mesh(cgltfNode);
            if (meshPtr != IntPtr.Zero)
            {
                // An unnamed node takes its mesh's name. That name also becomes the base for
                // instance child names in ExpandGpuInstancing.
                if (string.IsNullOrEmpty(node.Name))
                {
                    var meshName = CgltfNative.cgltf_wrapper_mesh_name(meshPtr);
                    if (meshName != null)
                        node.Name = Marshal.PtrToStringUTF8((IntPtr)meshName);
                }

                // A node using GPU instancing gets no Mesh of its own. Instead it gets one child
                // per instance, each pointing at the same GeoMesh.
                if (CgltfNative.cgltf_wrapper_node_has_gpu_instancing(cgltfNode) != 0)
                {
                    ExpandGpuInstancing(cgltfNode, node, meshPtr, meshCache, materialCache, data, options, vertexDecompCache, indexDecompCache);
                }
                else
                {
                    var primCount = CgltfNative.cgltf_wrapper_mesh_primitive_count(meshPtr);

                    // A cached mesh is reused without being converted again. Only meshes with at
                    // least one kept primitive are cached, so a mesh made only of points or lines
                    // is rebuilt, and found empty, each time it is referenced.
                    if (!meshCache.TryGetValue(meshPtr, out var mesh))
                    {
                        mesh = new GeoMesh();
                        for (int p = 0; p < (int)primCount; p++)
                        {
                            var prim = CgltfNative.cgltf_wrapper_mesh_primitive(meshPtr, (nuint)(ulong)p);
                            var primType = CgltfNative.cgltf_wrapper_primitive_type(prim);

                            // Only triangle-based modes are converted; point and line primitives
                            // are dropped without notice.
                            if (primType == CgltfNative.PrimitiveType.Triangles ||
                                primType == CgltfNative.PrimitiveType.TriangleStrip ||
                                primType == CgltfNative.PrimitiveType.TriangleFan)
                            {
                                mesh.Primitives.Add(ConvertPrimitive(prim, primType, materialCache, data, options, vertexDecompCache, indexDecompCache));
                            }
                        }
                        if (mesh.Primitives.Count > 0)
                            meshCache[meshPtr] = mesh;
                    }

                    // When no primitive survived, node.Mesh stays unset rather than holding an
                    // empty mesh.
                    if (mesh.Primitives.Count > 0)
                        node.Mesh = mesh;
                }
            }

            // Children are converted recursively on the call stack, in the order the wrapper lists
            // them, and appended after any instance children added above.
            var childCount = CgltfNative.cgltf_wrapper_node_child_count(cgltfNode);
            for (nuint c = 0; c < childCount; c++)
            {
                var childNode = CgltfNative.cgltf_wrapper_node_child(cgltfNode, c);
                node.Children.Add(ConvertNode(childNode, meshCache, materialCache, data, options, vertexDecompCache, indexDecompCache));
            }

            return node;
        }

        /// <summary>
        /// Turns one GPU-instanced node into a parent with one child per instance, all sharing a
        /// single GeoMesh. Per-instance translation, rotation and scale come from the node's
        /// instancing attributes, and an attribute that is absent falls back to the identity value
        /// for that component.
        /// </summary>
        private static unsafe void ExpandGpuInstancing(
            IntPtr cgltfNode,
            GeoNode node,
            IntPtr meshPtr,
            Dictionary<IntPtr, GeoMesh> meshCache,
            Dictionary<IntPtr, GeoMaterial> materialCache,
            IntPtr data,
            ImportOptions options,
            Dictionary<(IntPtr bufferData, int offset), byte[]> vertexDecompCache,
            Dictionary<(IntPtr bufferData, int offset), uint[]> indexDecompCache)
        {
            GeoMesh mesh = null;
            var primCount = CgltfNative.cgltf_wrapper_mesh_primitive_count(meshPtr);
            // This uses the same build-and-cache steps as ConvertNode, so an instanced reference
            // and a plain reference to one mesh share a single GeoMesh.
            if (!meshCache.TryGetValue(meshPtr, out mesh))
            {
                mesh = new GeoMesh();
                for (int p = 0; p < (int)primCount; p++)
                {
                    var prim = CgltfNative.cgltf_wrapper_mesh_primitive(meshPtr, (nuint)(ulong)p);
                    var primType = CgltfNative.cgltf_wrapper_primitive_type(prim);

                    if (primType == CgltfNative.PrimitiveType.Triangles ||
                        primType == CgltfNative.PrimitiveType.TriangleStrip ||
                        primType == CgltfNative.PrimitiveType.TriangleFan)
                    {
                        mesh.Primitives.Add(ConvertPrimitive(prim, primType, materialCache, data, options, vertexDecompCache, indexDecompCache));
                    }
                }
                if (mesh.Primitives.Count > 0)
                    meshCache[meshPtr] = mesh;
            }

            // When the mesh has no triangle primitives, no children are added and the node is left
            // without geometry.
            if (mesh == null || mesh.Primitives.Count == 0)
                return;

            var instanceCount = (int)CgltfNative.cgltf_wrapper_node_gpu_instancing_instance_count(cgltfNode);
            if (instanceCount <= 0)
                return;

            float[] translations = null;
            float[] rotations = null;
            float[] scales = null;

            // Attributes are matched by exact name, and any other names are ignored. TRANSLATION
            // and SCALE unpack 3 floats per instance, and ROTATION unpacks 4 in x, y, z, w order.
            // These accessors are read straight through the wrapper and never pass through the
            // meshopt path in UnpackFloats.
            var gpuAttrCount = CgltfNative.cgltf_wrapper_node_gpu_instancing_attribute_count(cgltfNode);
            for (nuint a = 0; a < gpuAttrCount; a++)
            {
                var attrName = CgltfNative.cgltf_wrapper_node_gpu_instancing_attribute_name(cgltfNode, a);
                if (attrName == null) continue;
                string name = Marshal.PtrToStringUTF8((IntPtr)attrName);
                var accessor = CgltfNative.cgltf_wrapper_node_gpu_instancing_attribute_accessor(cgltfNode, a);
                if (accessor == IntPtr.Zero) continue;

                if (name == "TRANSLATION")
                {
                    translations = new float[instanceCount * 3];
                    fixed (float* dst = translations)
                        CgltfNative.cgltf_wrapper_accessor_unpack_floats(accessor, dst, (nuint)(instanceCount * 3));
                }
                else if (name == "ROTATION")
                {
                    rotations = new float[instanceCount * 4];
                    fixed (float* dst = rotations)
                        CgltfNative.cgltf_wrapper_accessor_unpack_floats(accessor, dst, (nuint)(instanceCount * 4));
                }
                else if (name == "SCALE")
                {
                    scales = new float[instanceCount * 3];
                    fixed (float* dst = scales)
                        CgltfNative.cgltf_wrapper_accessor_unpack_floats(accessor, dst, (nuint)(instanceCount * 3));
                }
            }

            // Each instance becomes a child, so its TRS is relative to the parent node's own
            // transform. For example, a node named "Tree" with 3 instances gains the children
            // "Tree_0", "Tree_1" and "Tree_2". Without any TRANSLATION attribute, all three sit at
            // the parent's origin.
            for (int i = 0; i < instanceCount; i++)
            {
                var child = new GeoNode
                {
                    Name = node.Name != null ? $"{node.Name}_{i}" : null,
                    Mesh = mesh
                };

                if (translations != null)
                    child.Translation = new Vector3(translations[i * 3], translations[i * 3 + 1], translations[i * 3 + 2]);
                else
                    child.Translation = Vector3.Zero;

                if (rotations != null)
                    child.Rotation = new Quaternion(rotations[i * 4], rotations[i * 4 + 1], rotations[i * 4 + 2], rotations[i * 4 + 3]);
                else
                    child.Rotation = Quaternion.Identity;

                if (scales != null)
                    child.Scale = new Vector3(scales[i * 3], scales[i * 3 + 1], scales[i * 3 + 2]);
                else
                    child.Scale = Vector3.One;

                node.Children.Add(child);
            }
        }

        /// <summary>
        /// Builds one GeoPrimitive from a triangle, strip or fan primitive. It reads positions and
        /// indices, normalises strips and fans into triangle lists, then attaches the optional
        /// attributes and the shared material. Each attribute array is sized from that attribute's
        /// own accessor count, not from the position count.
        /// </summary>
        private static unsafe GeoPrimitive ConvertPrimitive(
            IntPtr prim,
            int primType,
            Dictionary<IntPtr, GeoMaterial> materialCache,
            IntPtr data,
            ImportOptions options,
            Dictionary<(IntPtr bufferData, int offset), byte[]> vertexDecompCache,
            Dictionary<(IntPtr bufferData, int offset), uint[]> indexDecompCache)
        {
            // Position is required
            var posAcc = CgltfNative.cgltf_wrapper_primitive_attribute(prim, CgltfNative.AttributeType.Position);
            // The position accessor's element count defines the vertex count, which also sizes the
            // sequential indices generated for strips and fans without an index buffer.
            var vertexCount = CgltfNative.cgltf_wrapper_accessor_count(posAcc);

            // Three floats per vertex, so for example 100 vertices fill 300 floats.
            var positions = new float[vertexCount * 3];
            fixed (float* dst = positions)
            {
                UnpackFloats(posAcc, dst, vertexCount * 3, vertexDecompCache);
            }

            // Indices (optional)
            int[] indices = null;
            // Indices are read as unsigned 32-bit values whatever their stored width, then copied
            // element by element into the int array that GeoPrimitive takes.
            var idxAcc = CgltfNative.cgltf_wrapper_primitive_indices(prim);
            if (idxAcc != IntPtr.Zero)
            {
                var idxCount = CgltfNative.cgltf_wrapper_accessor_count(idxAcc);
                var rawIndices = new uint[idxCount];
                fixed (uint* dst = rawIndices)
                {
                    UnpackIndices(idxAcc, dst, idxCount, indexDecompCache);
                }
                indices = new int[idxCount];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = (int)rawIndices[i];
            }
            // When no indices, strips and fans get sequential indices before conversion;
            // plain triangles keep indices = null
            if (primType != CgltfNative.PrimitiveType.Triangles && indices == null)
            {
                // Generated indices run from 0 to vertexCount − 1. For example, a 5-vertex strip
                // becomes [0,1,2,3,4], which the strip conversion turns into 3 triangles and 9
                // indices.
                indices = new int[vertexCount];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = i;
            }

            // Convert TRIANGLE_STRIP and TRIANGLE_FAN to TRIANGLES on import
            if (primType == CgltfNative.PrimitiveType.TriangleStrip)
                indices = ConvertTriangleStripToTriangles(indices);
            else if (primType == CgltfNative.PrimitiveType.TriangleFan)
                indices = ConvertTriangleFanToTriangles(indices);

            // Normal (optional)
            float[] normals = null;
            // Normals use three floats per element, sized from the normal accessor's own count.
            var normAcc = CgltfNative.cgltf_wrapper_primitive_attribute(prim, CgltfNative.AttributeType.Normal);
            if (normAcc != IntPtr.Zero)
            {
                var nc = CgltfNative.cgltf_wrapper_accessor_count(normAcc);
                normals = new float[nc * 3];
                fixed (float* dst = normals)
                {
                    UnpackFloats(normAcc, dst, nc * 3, vertexDecompCache);
                }
            }

            // TexCoord0 (optional)
            float[] texcoord0 = null;
            var texAcc = CgltfNative.cgltf_wrapper_primitive_attribute(prim, CgltfNative.AttributeType.TexCoord);
            if (texAcc != IntPtr.Zero)
            {
                var tc = CgltfNative.cgltf_wrapper_accessor_count(texAcc);
                texcoord0 = new float[tc * 2];
                fixed (float* dst = texcoord0)
                {
                    UnpackFloats(texAcc, dst, tc * 2, vertexDecompCache);
                }
            }

            // FromArrays builds the primitive from the core arrays; a null index or normal array
            // simply means that data is absent. Bounds and the remaining optional attributes are
            // attached to the result afterwards.
            var geoPrim = GeoPrimitive.FromArrays(positions, indices, normals, texcoord0);

            // Position bounds
            GeoAttributeExtensions.ComputeVec3MinMax(geoPrim.Positions, out var posMin, out var posMax);
            // The min and max are stored on the positions attribute itself, so later stages can
            // read them without scanning the vertices again.
            geoPrim.Positions.Min = posMin;
            geoPrim.Positions.Max = posMax;

            // TexCoord1 (TEXCOORD_1)
            var tex1Acc = CgltfNative.cgltf_wrapper_primitive_attribute_indexed(prim, CgltfNative.AttributeType.TexCoord, 1);
            // The second UV set is fetched with the indexed lookup, set index 1, and stored as two
            // components per element.
            if (tex1Acc != IntPtr.Zero)
            {
                var tc = CgltfNative.cgltf_wrapper_accessor_count(tex1Acc);
                var tex1Data = new float[tc * 2];
                fixed (float* dst = tex1Data)
                {
                    UnpackFloats(tex1Acc, dst, tc * 2, vertexDecompCache);
                }
                geoPrim.TexCoords1 = new GeoAttribute<float>(tex1Data, 2);
            }

            // Tangent
            var tanAcc = CgltfNative.cgltf_wrapper_primitive_attribute(prim, CgltfNative.AttributeType.Tangent);
            // Tangents are unpacked as four floats per element; in glTF the fourth component holds
            // the bitangent sign.
            if (tanAcc != IntPtr.Zero)
            {
                var tc = CgltfNative.cgltf_wrapper_accessor_count(tanAcc);
                var tanData = new float[tc * 4];
                fixed (float* dst = tanData)
                {
                    UnpackFloats(tanAcc, dst, tc * 4, vertexDecompCache);
                }
                geoPrim.Tangents = new GeoAttribute<float>(tanData, 4);
            }

            // Colors0
            var colAcc = CgltfNative.cgltf_wrapper_primitive_attribute(prim, CgltfNative.AttributeType.Color);
            if (colAcc != IntPtr.Zero)
            {
                var cc = CgltfNative.cgltf_wrapper_accessor_count(colAcc);
                var compCount = CgltfNative.cgltf_wrapper_accessor_component_count(colAcc);
                // Only RGB or RGBA colour accessors are accepted; any other component count leaves
                // Colors0 unset. For example, 50 RGBA vertices unpack 200 floats and produce a
                // 4-component attribute.
                if (compCount == 3 || compCount == 4)
                {
                    var colData = new float[(int)cc * compCount];
                    fixed (float* dst = colData)
                    {
                        UnpackFloats(colAcc, dst, cc * (nuint)compCount, vertexDecompCache);
                    }
                    geoPrim.Colors0 = new GeoAttribute<float>(colData, compCount);
                }
            }

            // Material
            var matPtr = CgltfNative.cgltf_wrapper_primitive_material(prim);
            if (matPtr != IntPtr.Zero)
            {
                // Primitives that share a native material receive the same GeoMaterial instance. A
                // null result is not cached, so the same pointer would be converted again on its
                // next use.
                if (!materialCache.TryGetValue(matPtr, out var mat))
                {
                    mat = ConvertMaterial(matPtr, data, options);
                    if (mat != null)
                        materialCache[matPtr] = mat;
                }
                geoPrim.Material = mat;
            }

            return geoPrim;
        }

        // Unpack floats from an accessor into a float buffer, optionally decompressing meshopt.
        private static unsafe void UnpackFloats(IntPtr acc, float* output, nuint floatCount,
            Dictionary<(IntPtr bufferData, int offset), byte[]> cache)
        {
            // With meshopt compression, a whole buffer view is stored compressed. The view is
            // decoded once into a cached byte array, then this accessor's elements are copied out
            // from its byte offset at the view's stride. Without compression, the wrapper unpacks
            // the floats directly.
            if (CgltfNative.cgltf_wrapper_accessor_has_meshopt(acc) != 0)
            {
                // Get meshopt info
                CgltfNative.cgltf_wrapper_accessor_get_meshopt_info(acc, out var info);
                // Accessors that share a compressed view also share this key, so the second one
                // reuses the decoded and filtered bytes.
                var cacheKey = (info.BufferData, info.CompressedOffset);

                if (!cache.TryGetValue(cacheKey, out var decompData))
                {
                    // Filters are applied in place before the array is cached. The cache therefore
                    // always holds bytes that are already filtered, and a cache hit must not
                    // filter them again.
                    decompData = DecompressVertexBuffer(info);

                    // Apply filter decoding in-place on the decompressed buffer
                    switch (info.Filter)
                    {
                        // The octahedral filter leaves signed 16-bit normalised components, which
                        // the Oct branch below scales to floats. The exponential filter leaves
                        // 32-bit floats, which the generic float path reads.
                        case CgltfNative.MeshoptFilter.Oct:
                            MeshEncoder.DecodeFilterOct(decompData, info.Count, info.Stride);
                            break;
                        case CgltfNative.MeshoptFilter.Exponential:
                            MeshEncoder.DecodeFilterExp(decompData, info.Count, info.Stride);
                            break;
                    }

                    cache[cacheKey] = decompData;
                }

                // Oct filter produces normalized 16-bit values -> convert to floats
                if (info.Filter == CgltfNative.MeshoptFilter.Oct)
                {
                    // The component count comes from the requested float total. For example,
                    // normals for 100 elements with floatCount 300 give nComps = 3.
                    var nElems = (int)CgltfNative.cgltf_wrapper_accessor_count(acc);
                    var nComps = (int)floatCount / nElems;
                    int offset = info.AccessorByteOffset;
                    // The stride is converted from bytes to shorts. An 8-byte stride gives 4
                    // shorts per element, so with 3 components the fourth short of each element is
                    // skipped.
                    int stride = info.Stride / 2;
                    // This is the last byte the loop reads, computed in long to avoid int
                    // overflow. For offset 0, 100 elements, stride 4 and 3 components: (99 × 4 +
                    // 3) × 2 = 798 bytes.
                    long octNeeded = offset + ((long)(nElems - 1) * stride + nComps) * 2;
                    if (offset < 0 || stride < 0 || octNeeded > decompData.Length)
                        throw new InvalidOperationException(
                            $"Meshopt decompressed vertex data too small: need {octNeeded} bytes " +
                            $"(offset={offset}), got {decompData.Length}.");
                    fixed (byte* srcBytes = decompData)
                    {
                        short* src = (short*)(srcBytes + offset);
                        for (int i = 0; i < nElems; i++)
                        {
                            for (int j = 0; j < nComps; j++)
                            {
                                // Dividing by 32767 maps a short to roughly −1 to 1. For example,
                                // 32767 becomes 1.0 and 16384 becomes about 0.50002.
                                output[i * nComps + j] = src[i * stride + j] / 32767.0f;
                            }
                        }
                    }
                    return;
                }

                // Otherwise the decompressed data holds float elements at the view's stride (other
                // attributes may be interleaved between them); a stride below one element (a stream
                // encoded in single floats) means the elements are packed
                var elemCount = (int)CgltfNative.cgltf_wrapper_accessor_count(acc);
                var compCount = (int)floatCount / elemCount;
                int byteOffset = info.AccessorByteOffset;
                // For a 12-byte stride with 3 components, floatStride is 3. For a 4-byte stride,
                // Max(1, 3) also gives 3, so packed elements are read back to back.
                int floatStride = Math.Max(info.Stride / 4, compCount);
                // This is the last byte the copy touches. For 10 elements, floatStride 3, 3
                // components and offset 0: (9 × 3 + 3) × 4 = 120 bytes.
                long floatNeeded = byteOffset + ((long)(elemCount - 1) * floatStride + compCount) * 4;
                if (byteOffset < 0 || floatNeeded > decompData.Length)
                    throw new InvalidOperationException(
                        $"Meshopt decompressed vertex data too small: need {floatNeeded} bytes " +
                        $"(offset={byteOffset}), got {decompData.Length}.");
                fixed (byte* srcBytes = decompData)
                {
                    float* src = (float*)(srcBytes + byteOffset);
                    for (int i = 0; i < elemCount; i++)
                    {
                        for (int j = 0; j < compCount; j++)
                        {
                            output[i * compCount + j] = src[i * floatStride + j];
                        }
                    }
                }
            }
            else
            {
                // Uncompressed accessors are unpacked by the wrapper, which writes floatCount
                // floats into the caller's buffer.
                CgltfNative.cgltf_wrapper_accessor_unpack_floats(acc, output, floatCount);
            }
        }

        // Unpack indices from an accessor, optionally decompressing meshopt.
        private static unsafe void UnpackIndices(IntPtr acc, uint* output, nuint indexCount,
            Dictionary<(IntPtr bufferData, int offset), uint[]> cache)
        {
            // This mirrors UnpackFloats for indices. A compressed view is decoded once into a
            // cached uint array, and the accessor's slice is copied from it. Index decoding
            // applies no filters.
            if (CgltfNative.cgltf_wrapper_accessor_has_meshopt(acc) != 0)
            {
                CgltfNative.cgltf_wrapper_accessor_get_meshopt_info(acc, out var info);
                var cacheKey = (info.BufferData, info.CompressedOffset);

                if (!cache.TryGetValue(cacheKey, out var decompData))
                {
                    decompData = DecompressIndexBuffer(info);
                    cache[cacheKey] = decompData;
                }

                // The accessor's byte offset is turned into a starting element index. For example,
                // offset 600 with a 4-byte index stride starts at element 150, and 300 indices
                // then need at least 450 decoded entries.
                int avail = info.AccessorByteOffset / info.Stride;
                if (avail < 0 || (long)avail + (long)indexCount > decompData.Length)
                    throw new InvalidOperationException(
                        $"Meshopt decompressed index count too small: need {avail + (int)indexCount} " +
                        $"(offset={avail}), got {decompData.Length}.");
                for (int i = 0; i < (int)indexCount; i++)
                    output[i] = decompData[avail + i];
            }
            else
            {
                CgltfNative.cgltf_wrapper_accessor_unpack_indices(acc, output, indexCount);
            }
        }

        // Decompress a meshopt-compressed vertex buffer.
        // Returns the raw decompressed buffer bytes (before filter application).
        private static unsafe byte[] DecompressVertexBuffer(CgltfNative.MeshoptInfo info)
        {
            // The span points straight into the native buffer and is only valid while the document
            // is loaded, which holds because decoding happens inside Import. It covers
            // CompressedSize bytes starting at CompressedOffset.
            var srcSpan = new ReadOnlySpan<byte>((byte*)info.BufferData + info.CompressedOffset, info.CompressedSize);
            // Decodes info.Count elements of info.Stride bytes each. Filters are applied
            // afterwards by the caller.
            return MeshEncoder.DecodeVertexBuffer(srcSpan, info.Count, info.Stride);
        }

        // Decompress a meshopt-compressed index buffer.
        private static unsafe uint[] DecompressIndexBuffer(CgltfNative.MeshoptInfo info)
        {
            var srcSpan = new ReadOnlySpan<byte>((byte*)info.BufferData + info.CompressedOffset, info.CompressedSize);
            return MeshEncoder.DecodeIndexBuffer(srcSpan, info.Count);
        }

        /// <summary>
        /// Builds a GeoMaterial from scalar properties, the five core texture slots and three
        /// optional extensions. Each extension object stays null unless the native material reports
        /// it, so null means the extension is absent.
        /// </summary>
        internal static unsafe GeoMaterial ConvertMaterial(IntPtr matPtr, IntPtr data, ImportOptions options)
        {
            if (matPtr == IntPtr.Zero) return null;

            var name = CgltfNative.cgltf_wrapper_material_name(matPtr);
            // Alpha mode codes 0, 1 and 2 map to Opaque, Mask and Blend, and any other code falls
            // back to Opaque. AlphaCutoff is read whatever the mode.
            var mat = new GeoMaterial
            {
                Name = name != null ? Marshal.PtrToStringUTF8((IntPtr)name) : null,
                DoubleSided = CgltfNative.cgltf_wrapper_material_double_sided(matPtr) != 0,
                AlphaMode = CgltfNative.cgltf_wrapper_material_alpha_mode(matPtr) switch
                {
                    0 => GeoAlphaMode.Opaque,
                    1 => GeoAlphaMode.Mask,
                    2 => GeoAlphaMode.Blend,
                    _ => GeoAlphaMode.Opaque
                },
                AlphaCutoff = CgltfNative.cgltf_wrapper_material_alpha_cutoff(matPtr)
            };

            // Base colour, metallic and roughness are read only when the metallic-roughness block
            // is present; otherwise they keep GeoMaterial's defaults.
            if (CgltfNative.cgltf_wrapper_material_has_pbr(matPtr) != 0)
            {
                float* factor = stackalloc float[4];
                CgltfNative.cgltf_wrapper_material_base_color(matPtr, factor);
                mat.BaseColorFactor = new Vector4(factor[0], factor[1], factor[2], factor[3]);
                mat.MetallicFactor = CgltfNative.cgltf_wrapper_material_metallic(matPtr);
                mat.RoughnessFactor = CgltfNative.cgltf_wrapper_material_roughness(matPtr);
            }

            // The emissive factor is read unconditionally into a three-float stack buffer.
            float* emis = stackalloc float[3];
            CgltfNative.cgltf_wrapper_material_emissive(matPtr, emis);
            mat.EmissiveFactor = new Vector3(emis[0], emis[1], emis[2]);

            // Each texture slot combines an image, a sampler and a texcoord set index. The set
            // index is read even when the image is absent and the texture ends up null.
            mat.BaseColorTexture = ConvertImageWithSampler(
                CgltfNative.cgltf_wrapper_material_base_color_image(matPtr),
                CgltfNative.cgltf_wrapper_material_base_color_sampler(matPtr),
                data, options);
            mat.BaseColorTextureTexCoord = CgltfNative.cgltf_wrapper_material_base_color_texcoord(matPtr);
            mat.MetallicRoughnessTexture = ConvertImageWithSampler(
                CgltfNative.cgltf_wrapper_material_metallic_roughness_image(matPtr),
                CgltfNative.cgltf_wrapper_material_metallic_roughness_sampler(matPtr),
                data, options);
            mat.MetallicRoughnessTextureTexCoord = CgltfNative.cgltf_wrapper_material_metallic_roughness_texcoord(matPtr);
            mat.NormalTexture = ConvertImageWithSampler(
                CgltfNative.cgltf_wrapper_material_normal_image(matPtr),
                CgltfNative.cgltf_wrapper_material_normal_sampler(matPtr),
                data, options);
            mat.NormalTextureTexCoord = CgltfNative.cgltf_wrapper_material_normal_texcoord(matPtr);
            mat.NormalScale = CgltfNative.cgltf_wrapper_material_normal_scale(matPtr);
            mat.OcclusionTexture = ConvertImageWithSampler(
                CgltfNative.cgltf_wrapper_material_occlusion_image(matPtr),
                CgltfNative.cgltf_wrapper_material_occlusion_sampler(matPtr),
                data, options);
            mat.OcclusionTextureTexCoord = CgltfNative.cgltf_wrapper_material_occlusion_texcoord(matPtr);
            mat.EmissiveTexture = ConvertImageWithSampler(
                CgltfNative.cgltf_wrapper_material_emissive_image(matPtr),
                CgltfNative.cgltf_wrapper_material_emissive_sampler(matPtr),
                data, options);
            mat.EmissiveTextureTexCoord = CgltfNative.cgltf_wrapper_material_emissive_texcoord(matPtr);

            // Extension: IOR
            if (CgltfNative.cgltf_wrapper_material_has_ior(matPtr) != 0)
            {
                // Only the index of refraction is copied for this extension.
                mat.Ior = new GeoIor
                {
                    Ior = CgltfNative.cgltf_wrapper_material_ior(matPtr),
                };
            }

            // Extension: Anisotropy
            if (CgltfNative.cgltf_wrapper_material_has_anisotropy(matPtr) != 0)
            {
                mat.Anisotropy = new GeoAnisotropy
                {
                    AnisotropyStrength = CgltfNative.cgltf_wrapper_material_anisotropy_strength(matPtr),
                    AnisotropyRotation = CgltfNative.cgltf_wrapper_material_anisotropy_rotation(matPtr),
                    AnisotropyTexture = ConvertImageWithSampler(
                        CgltfNative.cgltf_wrapper_material_anisotropy_texture_image(matPtr),
                        CgltfNative.cgltf_wrapper_material_anisotropy_texture_sampler(matPtr),
                        data, options),
                    AnisotropyTextureTexCoord = CgltfNative.cgltf_wrapper_material_anisotropy_texcoord(matPtr)
                };
            }

            // Extension: Iridescence
            if (CgltfNative.cgltf_wrapper_material_has_iridescence(matPtr) != 0)
            {
                mat.Iridescence = new GeoIridescence
                {
                    IridescenceFactor = CgltfNative.cgltf_wrapper_material_iridescence_factor(matPtr),
                    IridescenceIor = CgltfNative.cgltf_wrapper_material_iridescence_ior(matPtr),
                    IridescenceThicknessMinimum = CgltfNative.cgltf_wrapper_material_iridescence_thickness_min(matPtr),
                    IridescenceThicknessMaximum = CgltfNative.cgltf_wrapper_material_iridescence_thickness_max(matPtr),
                    IridescenceTexture = ConvertImageWithSampler(
                        CgltfNative.cgltf_wrapper_material_iridescence_texture_image(matPtr),
                        CgltfNative.cgltf_wrapper_material_iridescence_texture_sampler(matPtr),
                        data, options),
                    IridescenceTextureTexCoord = CgltfNative.cgltf_wrapper_material_iridescence_texcoord(matPtr),
                    IridescenceThicknessTexture = ConvertImageWithSampler(
                        CgltfNative.cgltf_wrapper_material_iridescence_thickness_texture_image(matPtr),
                        CgltfNative.cgltf_wrapper_material_iridescence_thickness_texture_sampler(matPtr),
                        data, options),
                    IridescenceThicknessTextureTexCoord = CgltfNative.cgltf_wrapper_material_iridescence_thickness_texcoord(matPtr)
                };
            }

            return mat;
        }

        /// <summary>
        /// Returns null when there is no image, or when the image has neither a URI nor embedded
        /// bytes. With SkipImageData set, the texture keeps its URI, MIME type and sampler but
        /// ImageData stays null; an embedded-only image then yields a texture whose Uri and
        /// ImageData are both null.
        /// </summary>
        private static unsafe GeoTexture ConvertImageWithSampler(IntPtr imagePtr, IntPtr samplerPtr, IntPtr data, ImportOptions options)
        {
            if (imagePtr == IntPtr.Zero)
                return null;

            string uri = null;
            var uriPtr = CgltfNative.cgltf_wrapper_image_uri(imagePtr);
            if (uriPtr != null)
                uri = Marshal.PtrToStringUTF8((IntPtr)(void*)uriPtr);

            string mimeType = null;
            var mimePtr = CgltfNative.cgltf_wrapper_image_mime_type(imagePtr);
            if (mimePtr != null)
                mimeType = Marshal.PtrToStringUTF8((IntPtr)(void*)mimePtr);

            byte[] imageData = null;
            nuint dataSize = 0;
            // The wrapper returns a pointer into native memory plus its size through dataSize. The
            // bytes are copied out because that memory is released when Import finishes.
            void* rawData = CgltfNative.cgltf_wrapper_image_data(data, imagePtr, &dataSize);
            bool hasEmbeddedData = rawData != null && dataSize > 0;
            if (!options.SkipImageData && hasEmbeddedData)
            {
                imageData = new byte[(int)dataSize];
                Marshal.Copy((IntPtr)rawData, imageData, 0, (int)dataSize);
            }
            // This check uses hasEmbeddedData rather than imageData, so skipping image bytes does
            // not drop embedded textures.
            if (uri == null && !hasEmbeddedData)
                return null;

            var sampler = ConvertSampler(samplerPtr);
            // Empty URI or MIME strings are stored as null, so consumers only need to test for
            // null.
            return new GeoTexture
            {
                Uri = string.IsNullOrEmpty(uri) ? null : uri,
                MimeType = string.IsNullOrEmpty(mimeType) ? null : mimeType,
                ImageData = imageData,
                Sampler = sampler
            };
        }

        /// <summary>
        /// Returns null both for a missing sampler and for one whose filters are the default enum
        /// value and whose wraps are both Repeat. A null Sampler therefore stands for default
        /// sampling. The wrapper's integers are cast straight to the enums, so the enum numbering
        /// must match the values the wrapper returns.
        /// </summary>
        private static GeoSampler ConvertSampler(IntPtr samplerPtr)
        {
            if (samplerPtr == IntPtr.Zero)
                return null;
            var magFilter = (GeoTextureFilter)CgltfNative.cgltf_wrapper_sampler_mag_filter(samplerPtr);
            var minFilter = (GeoTextureFilter)CgltfNative.cgltf_wrapper_sampler_min_filter(samplerPtr);
            var wrapS = (GeoTextureWrap)CgltfNative.cgltf_wrapper_sampler_wrap_s(samplerPtr);
            var wrapT = (GeoTextureWrap)CgltfNative.cgltf_wrapper_sampler_wrap_t(samplerPtr);
            bool hasFilter = magFilter != default(GeoTextureFilter) || minFilter != default(GeoTextureFilter);
            bool hasWrap = wrapS != GeoTextureWrap.Repeat || wrapT != GeoTextureWrap.Repeat;
            if (!hasFilter && !hasWrap)
                return null;
            return new GeoSampler
            {
                MagFilter = magFilter,
                MinFilter = minFilter,
                WrapS = wrapS,
                WrapT = wrapT
            };
        }

        // Convert TRIANGLE_STRIP indices to TRIANGLES.
        // Strip: [0,1,2,3,4] -> [0,1,2, 2,1,3, 2,3,4]
        internal static int[] ConvertTriangleStripToTriangles(int[] stripIndices)
        {
            // A strip of n indices yields n − 2 triangles, and fewer than 3 indices give an empty
            // array. For [0,1,2,3,4], triCount is 3 and the result has 9 indices. On odd steps the
            // first two indices swap, so i = 1 gives [2,1,3] and keeps the winding consistent.
            int triCount = stripIndices.Length - 2;
            if (triCount <= 0)
                return Array.Empty<int>();

            var indices = new int[triCount * 3];
            for (int i = 0; i < triCount; i++)
            {
                int outBase = i * 3;
                if (i % 2 == 0)
                {
                    indices[outBase] = stripIndices[i];
                    indices[outBase + 1] = stripIndices[i + 1];
                    indices[outBase + 2] = stripIndices[i + 2];
                }
                else
                {
                    indices[outBase] = stripIndices[i + 1];
                    indices[outBase + 1] = stripIndices[i];
                    indices[outBase + 2] = stripIndices[i + 2];
                }
            }
            return indices;
        }

        // Convert TRIANGLE_FAN indices to TRIANGLES.
        // Fan: [0,1,2,3,4] -> [0,1,2, 0,2,3, 0,3,4]
        internal static int[] ConvertTriangleFanToTriangles(int[] fanIndices)
        {
            // A fan of n indices yields n − 2 triangles, each pairing the first index with two
            // neighbours in turn. For [0,1,2,3,4], i = 1 gives [0,2,3]. Fewer than 3 indices give
            // an empty array.
            int triCount = fanIndices.Length - 2;
            if (triCount <= 0)
                return Array.Empty<int>();

            var indices = new int[triCount * 3];
            int hub = fanIndices[0];
            for (int i = 0; i < triCount; i++)
            {
                int outBase = i * 3;
                indices[outBase] = hub;
                indices[outBase + 1] = fanIndices[i + 1];
                indices[outBase + 2] = fanIndices[i + 2];
            }
            return indices;
        }
    }
}
