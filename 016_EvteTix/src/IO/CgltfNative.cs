/*
 * Serves a parsed glTF or GLB document through opaque handles. Load parses the JSON (only the JSON
 * chunk for GLB), runs the meshopt pre-pass and loads a SharpGLTF model. It then returns a
 * document handle from which node, mesh, primitive, accessor, material, image and sampler handles
 * are reached. Structure queries read JsonElements of the unmodified JSON, while accessor values
 * and image bytes come from the SharpGLTF model, so both must agree on array indices. Every
 * handle, interned string and unmanaged block belongs to its Doc and is released together by
 * cgltf_wrapper_free, after which none of them may be used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvteTix.MeshOptimization;
using SharpGLTF.Schema2;

namespace EvteTix.IO
{
    /// <summary>
    /// The cgltf wrapper GlbImporter reads glTF/GLB through, written in C# with the wrapper's
    /// calling shape (opaque handles, UTF-8 strings as byte pointers, caller-side buffers).
    /// The document structure (scene, nodes, meshes, materials, textures, images, samplers and raw
    /// node extensions) is read from the glTF JSON; accessor data and embedded image bytes are
    /// decoded by SharpGLTF. Handles and strings live until cgltf_wrapper_free.
    /// Files that use EXT_meshopt_compression keep their compressed views for GlbImporter, which
    /// decodes them (accessor_has_meshopt / accessor_get_meshopt_info); SharpGLTF, which reads the
    /// other accessors, gets the JSON without the extension and zero-filled fallback buffers
    /// (PrepareMeshopt below).
    /// </summary>
    internal static unsafe class CgltfNative
    {
        /// <summary>Attribute kinds for primitive_attribute(_indexed).</summary>
        public static class AttributeType
        {
            /// <summary>
            /// Values local to this wrapper; primitive_attribute_indexed turns them into glTF
            /// attribute names.
            /// </summary>
            public const int Position = 1, Normal = 2, TexCoord = 3, Tangent = 4, Color = 5;
        }

        /// <summary>Primitive modes, with the glTF mode values.</summary>
        public static class PrimitiveType
        {
            /// <summary>
            /// Triangles is also what primitive_type returns when a primitive has no mode.
            /// </summary>
            public const int Points = 0, Lines = 1, LineLoop = 2, LineStrip = 3, Triangles = 4, TriangleStrip = 5, TriangleFan = 6;
        }

        /// <summary>EXT_meshopt_compression filters.</summary>
        public static class MeshoptFilter
        {
            /// <summary>
            /// get_meshopt_info maps the filter strings OCTAHEDRAL and EXPONENTIAL to these; any
            /// other string, or none, gives None.
            /// </summary>
            public const int None = 0, Oct = 1, Exponential = 2;
        }

        /// <summary>Where a meshopt-compressed accessor's data lies.</summary>
        public struct MeshoptInfo
        {
            /// <summary>
            /// Start of the native copy of the whole source buffer, owned by the Doc and freed with
            /// it; CompressedOffset counts from here.
            /// </summary>
            public IntPtr BufferData;
            public int CompressedOffset;
            public int CompressedSize;
            /// <summary>
            /// The accessor's own byteOffset, which offsets into the decoded view rather than into
            /// the compressed bytes.
            /// </summary>
            public int AccessorByteOffset;
            /// <summary>
            /// Element count and byte stride taken from the extension object, so they describe the
            /// decoded view, not the accessor.
            /// </summary>
            public int Count;
            public int Stride;
            /// <summary>
            /// One of the MeshoptFilter constants.
            /// </summary>
            public int Filter;
        }

        /// <summary>
        /// Per-load state: the JSON that answers structure queries, the SharpGLTF model that
        /// decodes data, and every handle and unmanaged allocation made for this load.
        /// </summary>
        private sealed class Doc
        {
            /// <summary>
            /// The file's JSON with EXT_meshopt_compression still present, so MeshoptOf can find
            /// compressed views.
            /// </summary>
            public JsonDocument Json = null!;
            /// <summary>
            /// Loaded from the rewritten JSON when the file uses meshopt, otherwise from the file
            /// as is.
            /// </summary>
            public ModelRoot Model = null!;
            /// <summary>
            /// Key is (kind, first index, second index); the second index is nonzero only for
            /// primitives, keyed as (mesh, primitive). The document handle itself is (KindDoc, 0,
            /// 0).
            /// </summary>
            public readonly Dictionary<(int, int, int), IntPtr> Handles = new Dictionary<(int, int, int), IntPtr>();
            /// <summary>
            /// One allocation per distinct string value, reused by every call that returns the same
            /// text.
            /// </summary>
            public readonly Dictionary<string, IntPtr> Strings = new Dictionary<string, IntPtr>();
            /// <summary>
            /// Unmanaged memory other than strings: meshopt buffer copies and image bytes.
            /// </summary>
            public readonly List<IntPtr> Blocks = new List<IntPtr>();
            /// <summary>Native copies of the buffers that hold meshopt-compressed data, by buffer index.</summary>
            public readonly Dictionary<int, IntPtr> MeshoptBuffers = new Dictionary<int, IntPtr>();
            public JsonElement Root => Json.RootElement;
        }

        /// <summary>
        /// What a handle resolves to: the owning Doc, its kind, the indices it was made from and
        /// the JSON element they select.
        /// </summary>
        private sealed class Ref
        {
            public Doc Doc = null!;
            /// <summary>
            /// One of the Kind constants below.
            /// </summary>
            public int Kind;
            /// <summary>
            /// Index into the top-level array for the kind; for primitives, the mesh index.
            /// </summary>
            public int A;
            /// <summary>
            /// Primitive index within the mesh; 0 for every other kind.
            /// </summary>
            public int B;
            public JsonElement El;
        }

        /// <summary>
        /// KindDoc and any unlisted kind resolve to the document root in Handle.
        /// </summary>
        private const int KindDoc = 0, KindNode = 1, KindMesh = 2, KindPrim = 3, KindAccessor = 4, KindMaterial = 5, KindImage = 6, KindSampler = 7;

        /// <summary>
        /// Guards s_refs, s_next and the dictionaries and lists of every Doc.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// Maps handles to their Ref across all loaded documents.
        /// </summary>
        private static readonly Dictionary<IntPtr, Ref> s_refs = new Dictionary<IntPtr, Ref>();
        /// <summary>
        /// Handles are successive values of this counter, starting at 1, so IntPtr.Zero is never
        /// issued and the query methods use it for absent.
        /// </summary>
        private static long s_next;

        // Node extensions cgltf consumes itself and does not list as raw extensions.
        private static readonly HashSet<string> s_parsedNodeExtensions = new HashSet<string> { "EXT_mesh_gpu_instancing", "KHR_lights_punctual" };

        // ─── Handles and strings ──────────────────────────────────────────

        private static IntPtr Handle(Doc doc, int kind, int a, int b = 0)
        {
            // Returns the cached handle for (kind, a, b) or mints one. The JSON lookup runs only
            // on the first request and throws if the array or index does not exist.
            lock (s_lock)
            {
                if (doc.Handles.TryGetValue((kind, a, b), out IntPtr h)) return h;
                // Resolved once and kept in the Ref, so later queries read the element without
                // walking the document again.
                JsonElement el = kind switch
                {
                    KindNode => doc.Root.GetProperty("nodes")[a],
                    KindMesh => doc.Root.GetProperty("meshes")[a],
                    KindPrim => doc.Root.GetProperty("meshes")[a].GetProperty("primitives")[b],
                    KindAccessor => doc.Root.GetProperty("accessors")[a],
                    KindMaterial => doc.Root.GetProperty("materials")[a],
                    KindImage => doc.Root.GetProperty("images")[a],
                    KindSampler => doc.Root.GetProperty("samplers")[a],
                    _ => doc.Root
                };
                h = new IntPtr(++s_next);
                // Registered both globally, for Get, and in the Doc, so cgltf_wrapper_free can
                // remove exactly this document's handles.
                s_refs[h] = new Ref { Doc = doc, Kind = kind, A = a, B = b, El = el };
                doc.Handles[(kind, a, b)] = h;
                return h;
            }
        }

        private static Ref Get(IntPtr handle)
        {
            // Throws KeyNotFoundException for a handle never issued or already freed, IntPtr.Zero
            // included.
            lock (s_lock) return s_refs[handle];
        }

        /// <summary>
        /// Returns a NUL-terminated UTF-8 copy in unmanaged memory, or a null pointer for a null
        /// string. Copies are interned per document by value, so repeated calls return the same
        /// pointer, which stays valid until cgltf_wrapper_free.
        /// </summary>
        private static byte* Utf8(Doc doc, string? value)
        {
            if (value == null) return null;
            lock (s_lock)
            {
                if (!doc.Strings.TryGetValue(value, out IntPtr p))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(value);
                    // One extra byte for the terminator written below, e.g. "abc" takes 4 bytes.
                    p = Marshal.AllocHGlobal(bytes.Length + 1);
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    ((byte*)p)[bytes.Length] = 0;
                    doc.Strings[value] = p;
                }
                return (byte*)p;
            }
        }

        /// <summary>
        /// Null unless the property exists and is a JSON string; a number or object under the name
        /// also gives null.
        /// </summary>
        private static string? Str(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// The fallback applies when the property is absent or not a number; GetInt32 throws for a
        /// number that is not an Int32.
        /// </summary>
        private static int Int(JsonElement el, string name, int fallback) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;

        private static float Float(JsonElement el, string name, float fallback) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;

        /// <summary>
        /// Writes exactly fallback.Length floats, taking each from the JSON array where it has that
        /// entry and from the fallback otherwise. For example, translation [2] with fallback (0, 0,
        /// 0) writes 2, 0, 0.
        /// </summary>
        private static void Floats(JsonElement el, string name, float* dst, params float[] fallback)
        {
            bool has = el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array;
            for (int i = 0; i < fallback.Length; i++)
                dst[i] = has && i < v.GetArrayLength() ? v[i].GetSingle() : fallback[i];
        }

        /// <summary>
        /// Walks the path one property at a time and returns null as soon as a step is not an
        /// object or lacks the name, so optional extensions can be reached without checks at each
        /// level.
        /// </summary>
        private static JsonElement? Child(JsonElement el, params string[] path)
        {
            foreach (string name in path)
            {
                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out el)) return null;
            }
            return el;
        }

        // ─── Load / free ──────────────────────────────────────────────────

        public static IntPtr cgltf_wrapper_load(string path)
        {
            // Returns IntPtr.Zero for the listed I/O, JSON, argument and model errors; any other
            // exception type reaches the caller.
            try
            {
                byte[] file = File.ReadAllBytes(path);
                byte[] json = file;
                // GLB layout: a 12-byte header, then the first chunk, which is the JSON. Its
                // length is at offset 12 and its data starts at 20. Plain .gltf files are parsed
                // whole.
                if (file.Length >= 20 && BitConverter.ToUInt32(file, 0) == 0x46546C67) // "glTF"
                {
                    int jsonLength = BitConverter.ToInt32(file, 12);
                    json = new byte[jsonLength];
                    Array.Copy(file, 20, json, 0, jsonLength);
                }
                // Doc.Json keeps the JSON unmodified; PrepareMeshopt parses a separate mutable
                // copy.
                var doc = new Doc { Json = JsonDocument.Parse(json) };
                // Frees the meshopt blocks and the JsonDocument if the model load fails, since no
                // handle exists yet through which cgltf_wrapper_free could reach them.
                try
                {
                    // Must run before ModelRoot.Load: the preprocessor substitutes the rewritten
                    // JSON, and null leaves SharpGLTF reading the file's own JSON.
                    string? plain = PrepareMeshopt(doc, json, file, path);
                    // SharpGLTF loads from the path itself, so external buffers and images resolve
                    // against the file's directory; TryFix lets it repair what it can rather than
                    // reject the file.
                    doc.Model = ModelRoot.Load(path, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix, JsonPreprocessor = plain != null ? _ => plain : null });
                }
                catch (Exception)
                {
                    foreach (IntPtr p in doc.Blocks) Marshal.FreeHGlobal(p);
                    doc.Json.Dispose();
                    throw;
                }
                // Minting the document handle last means a failed load registers nothing in
                // s_refs.
                return Handle(doc, KindDoc, 0);
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is InvalidDataException
                                      || e is NotSupportedException || e is ArgumentException || e is InvalidOperationException
                                      || e is SharpGLTF.Validation.SchemaException || e is SharpGLTF.Validation.ModelException
                                      || e is UnauthorizedAccessException)
            {
                return IntPtr.Zero;
            }
        }

        private const string c_meshopt = "EXT_meshopt_compression";

        /// <summary>
        /// Pre-pass for EXT_meshopt_compression: copies each buffer holding compressed views to
        /// native memory for accessor_get_meshopt_info, and returns the glTF JSON for SharpGLTF
        /// without the extension and with every fallback buffer as a zero-filled data: URI; null
        /// when the file does not use the extension.
        /// </summary>
        private static string? PrepareMeshopt(Doc doc, byte[] json, byte[] file, string path)
        {
            // A mutable JsonNode tree separate from Doc.Json, so edits here never change what the
            // structure queries read.
            var root = JsonNode.Parse(json)!.AsObject();
            // Only files that list the extension in extensionsUsed are rewritten.
            if (!(root["extensionsUsed"] is JsonArray used) || !used.Any(e => (string?)e == c_meshopt)) return null;
            var buffers = root["buffers"]!.AsArray();
            // Indices of the buffer views that carry the extension; their accessors lose min and
            // max below.
            var compressed = new HashSet<int>();
            // Starts at -1 and is incremented first in each pass, so it matches the view's
            // position even for views skipped by continue.
            int index = -1;
            foreach (JsonNode? view in root["bufferViews"]!.AsArray())
            {
                index++;
                if (!(view!["extensions"] is JsonObject exts) || !(exts[c_meshopt] is JsonNode ext)) continue;
                compressed.Add(index);
                // The extension's buffer holds the compressed bytes; the view's own buffer is the
                // fallback that stands for the decoded data.
                int source = (int)ext["buffer"]!;
                // Each source buffer is copied once, even when many views compress into it.
                if (!doc.MeshoptBuffers.ContainsKey(source))
                {
                    JsonNode b = buffers[source]!;
                    string? uri = (string?)b["uri"];
                    // No uri means the GLB binary chunk, whose data starts 28 bytes plus the JSON
                    // length into the file: a 12-byte header, an 8-byte JSON chunk header, the
                    // JSON, then an 8-byte BIN chunk header. For example, a JSON length of 1000
                    // gives offset 1028. Data URIs decode the base64 after the comma; any other
                    // URI names a file beside the glTF, with percent-escapes undone.
                    byte[] bytes = uri == null ? file.AsSpan(28 + BitConverter.ToInt32(file, 12), (int)b["byteLength"]!).ToArray()
                        : IsDataUri(uri) ? Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1))
                        : File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Uri.UnescapeDataString(uri)));
                    // At least one byte is allocated, so an empty buffer still yields a distinct
                    // block; the Doc owns it.
                    IntPtr block = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
                    Marshal.Copy(bytes, 0, block, bytes.Length);
                    doc.Blocks.Add(block);
                    doc.MeshoptBuffers[source] = block;
                }
                // With the extension gone from the copy, SharpGLTF reads the view as a plain view
                // over its fallback buffer; an emptied extensions object is dropped as well.
                exts.Remove(c_meshopt);
                if (exts.Count == 0) view.AsObject().Remove("extensions");
            }
            // SharpGLTF checks accessor bounds against the zero-filled fallback: none for compressed views.
            foreach (JsonNode? a in root["accessors"] as JsonArray ?? new JsonArray())
                if (a!["bufferView"] is JsonNode v && compressed.Contains((int)v)) { a.AsObject().Remove("min"); a.AsObject().Remove("max"); }
            foreach (JsonNode? b in buffers)
                if (b!["extensions"] is JsonObject e && e[c_meshopt] is JsonNode)
                {
                    // A fallback buffer becomes a data: URI of byteLength zero bytes, so SharpGLTF
                    // gets a buffer of the right size without any file. For example, byteLength 12
                    // yields 12 zero bytes.
                    if (e[c_meshopt]!["fallback"] != null) b["uri"] = "data:application/octet-stream;base64," + Convert.ToBase64String(new byte[(int)b["byteLength"]!]);
                    e.Remove(c_meshopt);
                    if (e.Count == 0) b.AsObject().Remove("extensions");
                }
            // Removes the extension name from both lists and drops a list left empty, so neither
            // list names it in the JSON SharpGLTF loads.
            foreach (string list in new[] { "extensionsUsed", "extensionsRequired" })
                if (root[list] is JsonArray a)
                {
                    // Copied with ToList first, so the array is not changed while it is being
                    // enumerated.
                    foreach (JsonNode? e in a.Where(e => (string?)e == c_meshopt).ToList()) a.Remove(e);
                    if (a.Count == 0) root.Remove(list);
                }
            // This text replaces the file's JSON through ReadSettings.JsonPreprocessor.
            return root.ToJsonString();
        }

        /// <summary>The EXT_meshopt_compression object of the accessor's buffer view, if any.</summary>
        private static JsonElement? MeshoptOf(Ref accessor) =>
            accessor.El.TryGetProperty("bufferView", out var v) ? Child(accessor.Doc.Root.GetProperty("bufferViews")[v.GetInt32()], "extensions", c_meshopt) : null;

        /// <summary>
        /// Removes all of this document's handles from s_refs, the document handle included, so
        /// later calls with any of them throw in Get. It also frees every string and block, so
        /// pointers returned earlier must not be used afterwards.
        /// </summary>
        public static void cgltf_wrapper_free(IntPtr data)
        {
            Doc doc = Get(data).Doc;
            lock (s_lock)
            {
                foreach (IntPtr h in doc.Handles.Values) s_refs.Remove(h);
                foreach (IntPtr p in doc.Strings.Values) Marshal.FreeHGlobal(p);
                foreach (IntPtr p in doc.Blocks) Marshal.FreeHGlobal(p);
                doc.Handles.Clear();
                doc.Strings.Clear();
                doc.Blocks.Clear();
            }
            // Disposing the JsonDocument invalidates every JsonElement of this document, which is
            // why its Refs are removed first.
            doc.Json.Dispose();
        }

        // ─── Scene and nodes ──────────────────────────────────────────────

        private static List<int> SceneNodes(Doc doc)
        {
            var roots = new List<int>();
            // When scenes exist, the roots are those of the scene named by "scene", or of scene 0
            // when that property is absent; an index outside the array throws.
            if (doc.Root.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > 0)
            {
                var scene = scenes[Int(doc.Root, "scene", 0)];
                if (scene.TryGetProperty("nodes", out var nodes))
                    foreach (var n in nodes.EnumerateArray()) roots.Add(n.GetInt32());
                return roots;
            }
            // No scene: every node that is nobody's child is a root.
            if (!doc.Root.TryGetProperty("nodes", out var all)) return roots;
            // For example, nodes 0 to 3 where node 0 lists children [1, 2] give roots 0 and 3.
            var children = new HashSet<int>();
            foreach (var node in all.EnumerateArray())
                if (node.TryGetProperty("children", out var c))
                    foreach (var i in c.EnumerateArray()) children.Add(i.GetInt32());
            for (int i = 0; i < all.GetArrayLength(); i++)
                if (!children.Contains(i)) roots.Add(i);
            return roots;
        }

        /// <summary>
        /// The root list is rebuilt on every call; count and index agree because the JSON never
        /// changes.
        /// </summary>
        public static nuint cgltf_wrapper_scene_node_count(IntPtr data) => (nuint)SceneNodes(Get(data).Doc).Count;

        public static IntPtr cgltf_wrapper_scene_node(IntPtr data, nuint index)
        {
            Doc doc = Get(data).Doc;
            // index is a position in the root list, not a node index; the handle is for the node
            // found at that position.
            return Handle(doc, KindNode, SceneNodes(doc)[(int)index]);
        }

        public static byte* cgltf_wrapper_node_name(IntPtr node)
        {
            Ref r = Get(node);
            // A null pointer when the node has no string name.
            return Utf8(r.Doc, Str(r.El, "name"));
        }

        /// <summary>
        /// 1 when a matrix property exists in any form, regardless of its value.
        /// </summary>
        public static int cgltf_wrapper_node_has_matrix(IntPtr node) => Get(node).El.TryGetProperty("matrix", out _) ? 1 : 0;

        /// <summary>The node's 16 matrix values in glTF (column-major) order.</summary>
        public static void cgltf_wrapper_node_local_transform(IntPtr node, float* transform) =>
            Floats(Get(node).El, "matrix", transform, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        /// <summary>
        /// Writes 3 floats; zero translation when absent.
        /// </summary>
        public static void cgltf_wrapper_node_translation(IntPtr node, float* value) => Floats(Get(node).El, "translation", value, 0, 0, 0);

        /// <summary>
        /// Writes 4 floats in x, y, z, w order; the identity quaternion (0, 0, 0, 1) when absent.
        /// </summary>
        public static void cgltf_wrapper_node_rotation(IntPtr node, float* value) => Floats(Get(node).El, "rotation", value, 0, 0, 0, 1);

        /// <summary>
        /// Writes 3 floats; unit scale when absent.
        /// </summary>
        public static void cgltf_wrapper_node_scale(IntPtr node, float* value) => Floats(Get(node).El, "scale", value, 1, 1, 1);

        /// <summary>
        /// Node extensions in JSON order, minus those in s_parsedNodeExtensions. Count, name and
        /// data all index this same list, so index i names the same extension in each; an
        /// out-of-range index throws.
        /// </summary>
        private static List<JsonProperty> RawExtensions(JsonElement node)
        {
            var list = new List<JsonProperty>();
            if (node.TryGetProperty("extensions", out var ext) && ext.ValueKind == JsonValueKind.Object)
                foreach (var p in ext.EnumerateObject())
                    if (!s_parsedNodeExtensions.Contains(p.Name)) list.Add(p);
            return list;
        }

        public static nuint cgltf_wrapper_node_extensions_count(IntPtr node) => (nuint)RawExtensions(Get(node).El).Count;

        public static byte* cgltf_wrapper_node_extension_name(IntPtr node, nuint index)
        {
            Ref r = Get(node);
            return Utf8(r.Doc, RawExtensions(r.El)[(int)index].Name);
        }

        /// <summary>The extension's raw JSON text.</summary>
        public static byte* cgltf_wrapper_node_extension_data(IntPtr node, nuint index)
        {
            Ref r = Get(node);
            // The extension value's JSON text as written in the file, interned like other strings.
            return Utf8(r.Doc, RawExtensions(r.El)[(int)index].Value.GetRawText());
        }

        public static IntPtr cgltf_wrapper_node_mesh(IntPtr node)
        {
            Ref r = Get(node);
            int mesh = Int(r.El, "mesh", -1);
            // A node without a mesh property gets 0, the null handle.
            return mesh < 0 ? IntPtr.Zero : Handle(r.Doc, KindMesh, mesh);
        }

        public static nuint cgltf_wrapper_node_child_count(IntPtr node) =>
            Get(node).El.TryGetProperty("children", out var c) ? (nuint)c.GetArrayLength() : 0;

        public static IntPtr cgltf_wrapper_node_child(IntPtr node, nuint index)
        {
            Ref r = Get(node);
            // index is a position in the children array; the handle is for the node index stored
            // there.
            return Handle(r.Doc, KindNode, r.El.GetProperty("children")[(int)index].GetInt32());
        }

        // ─── EXT_mesh_gpu_instancing ─────────────────────────────────────

        private static List<JsonProperty> InstancingAttributes(JsonElement node)
        {
            var list = new List<JsonProperty>();
            // Attributes as (name, accessor index) pairs in JSON order; empty when the extension
            // or its attributes object is missing.
            var attrs = Child(node, "extensions", "EXT_mesh_gpu_instancing", "attributes");
            if (attrs.HasValue && attrs.Value.ValueKind == JsonValueKind.Object) list.AddRange(attrs.Value.EnumerateObject());
            return list;
        }

        /// <summary>
        /// 1 even when the extension has no attributes, in which case the instance count is 0.
        /// </summary>
        public static int cgltf_wrapper_node_has_gpu_instancing(IntPtr node) =>
            Child(Get(node).El, "extensions", "EXT_mesh_gpu_instancing").HasValue ? 1 : 0;

        /// <summary>Instance count: the element count of the first instancing attribute.</summary>
        public static nuint cgltf_wrapper_node_gpu_instancing_instance_count(IntPtr node)
        {
            Ref r = Get(node);
            var attrs = InstancingAttributes(r.El);
            if (attrs.Count == 0) return 0;
            // Read from the accessor's JSON count; for example, a first attribute whose accessor
            // has count 50 gives 50 instances.
            return (nuint)Int(r.Doc.Root.GetProperty("accessors")[attrs[0].Value.GetInt32()], "count", 0);
        }

        public static nuint cgltf_wrapper_node_gpu_instancing_attribute_count(IntPtr node) => (nuint)InstancingAttributes(Get(node).El).Count;

        public static byte* cgltf_wrapper_node_gpu_instancing_attribute_name(IntPtr node, nuint index)
        {
            Ref r = Get(node);
            return Utf8(r.Doc, InstancingAttributes(r.El)[(int)index].Name);
        }

        public static IntPtr cgltf_wrapper_node_gpu_instancing_attribute_accessor(IntPtr node, nuint index)
        {
            Ref r = Get(node);
            return Handle(r.Doc, KindAccessor, InstancingAttributes(r.El)[(int)index].Value.GetInt32());
        }

        // ─── Meshes and primitives ────────────────────────────────────────

        public static byte* cgltf_wrapper_mesh_name(IntPtr mesh)
        {
            Ref r = Get(mesh);
            return Utf8(r.Doc, Str(r.El, "name"));
        }

        public static nuint cgltf_wrapper_mesh_primitive_count(IntPtr mesh) =>
            Get(mesh).El.TryGetProperty("primitives", out var p) ? (nuint)p.GetArrayLength() : 0;

        public static IntPtr cgltf_wrapper_mesh_primitive(IntPtr mesh, nuint index)
        {
            Ref r = Get(mesh);
            // Primitive handles key on (mesh index, primitive index); an out-of-range index throws
            // when Handle resolves it.
            return Handle(r.Doc, KindPrim, r.A, (int)index);
        }

        /// <summary>
        /// A missing mode means triangles, the glTF default.
        /// </summary>
        public static int cgltf_wrapper_primitive_type(IntPtr prim) => Int(Get(prim).El, "mode", PrimitiveType.Triangles);

        /// <summary>
        /// Set 0, the only set POSITION, NORMAL and TANGENT have here.
        /// </summary>
        public static IntPtr cgltf_wrapper_primitive_attribute(IntPtr prim, int type) => cgltf_wrapper_primitive_attribute_indexed(prim, type, 0);

        /// <summary>Accessor of POSITION/NORMAL/TANGENT (set 0 only), TEXCOORD_n or COLOR_n; 0 when absent.</summary>
        public static IntPtr cgltf_wrapper_primitive_attribute_indexed(IntPtr prim, int type, int index)
        {
            Ref r = Get(prim);
            // POSITION, NORMAL and TANGENT with an index above 0 map to null and return 0.
            // TEXCOORD and COLOR take any set, e.g. (TexCoord, 1) looks up TEXCOORD_1.
            string? name = type switch
            {
                AttributeType.Position when index == 0 => "POSITION",
                AttributeType.Normal when index == 0 => "NORMAL",
                AttributeType.Tangent when index == 0 => "TANGENT",
                AttributeType.TexCoord => "TEXCOORD_" + index,
                AttributeType.Color => "COLOR_" + index,
                _ => null
            };
            var acc = name != null ? Child(r.El, "attributes", name) : null;
            return acc.HasValue ? Handle(r.Doc, KindAccessor, acc.Value.GetInt32()) : IntPtr.Zero;
        }

        public static IntPtr cgltf_wrapper_primitive_indices(IntPtr prim)
        {
            Ref r = Get(prim);
            // Primitives without an indices property get the null handle.
            int acc = Int(r.El, "indices", -1);
            return acc < 0 ? IntPtr.Zero : Handle(r.Doc, KindAccessor, acc);
        }

        public static IntPtr cgltf_wrapper_primitive_material(IntPtr prim)
        {
            Ref r = Get(prim);
            int mat = Int(r.El, "material", -1);
            return mat < 0 ? IntPtr.Zero : Handle(r.Doc, KindMaterial, mat);
        }

        // ─── Accessors ────────────────────────────────────────────────────

        public static nuint cgltf_wrapper_accessor_count(IntPtr accessor) => (nuint)Int(Get(accessor).El, "count", 0);

        /// <summary>
        /// Components per element by accessor type, with matrices counting every entry (MAT3 gives
        /// 9); an unknown or missing type gives 0.
        /// </summary>
        public static int cgltf_wrapper_accessor_component_count(IntPtr accessor) => Str(Get(accessor).El, "type") switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT2" => 4,
            "MAT3" => 9,
            "MAT4" => 16,
            _ => 0
        };

        /// <summary>Writes up to count floats, decoding normalised and integer components as glTF defines.</summary>
        public static void cgltf_wrapper_accessor_unpack_floats(IntPtr accessor, float* output, nuint count)
        {
            Ref r = Get(accessor);
            // Values come from the SharpGLTF accessor at the same index; for a meshopt-compressed
            // view that model holds the zero-filled fallback, not the decoded data.
            Accessor acc = r.Doc.Model.LogicalAccessors[r.A];
            // n is the capacity in floats; k counts the floats written so far.
            int n = (int)count, k = 0;
            switch (acc.Dimensions)
            {
                case DimensionType.SCALAR:
                    foreach (float v in acc.AsScalarArray()) { if (k >= n) return; output[k++] = v; }
                    break;
                case DimensionType.VEC2:
                    foreach (Vector2 v in acc.AsVector2Array()) { if (k + 2 > n) return; output[k++] = v.X; output[k++] = v.Y; }
                    break;
                case DimensionType.VEC3:
                    // Stops before writing a partial element: with room for 7 floats, a VEC3
                    // accessor writes 6, because at k = 6 the next element needs 9.
                    foreach (Vector3 v in acc.AsVector3Array()) { if (k + 3 > n) return; output[k++] = v.X; output[k++] = v.Y; output[k++] = v.Z; }
                    break;
                case DimensionType.VEC4:
                    foreach (Vector4 v in acc.AsVector4Array()) { if (k + 4 > n) return; output[k++] = v.X; output[k++] = v.Y; output[k++] = v.Z; output[k++] = v.W; }
                    break;
                default:
                    // Matrix accessors are rejected rather than flattened.
                    throw new NotSupportedException("Matrix accessors are not unpacked as floats.");
            }
        }

        /// <summary>
        /// Writes at most count indices as uint, whatever component type the accessor stores.
        /// </summary>
        public static void cgltf_wrapper_accessor_unpack_indices(IntPtr accessor, uint* output, nuint count)
        {
            Ref r = Get(accessor);
            int k = 0;
            foreach (uint i in r.Doc.Model.LogicalAccessors[r.A].AsIndicesArray())
            {
                if (k >= (int)count) return;
                output[k++] = i;
            }
        }

        /// <summary>
        /// Checks the unmodified JSON, which still carries the extension removed from SharpGLTF's
        /// copy.
        /// </summary>
        public static int cgltf_wrapper_accessor_has_meshopt(IntPtr accessor) => MeshoptOf(Get(accessor)).HasValue ? 1 : 0;

        public static void cgltf_wrapper_accessor_get_meshopt_info(IntPtr accessor, out MeshoptInfo info)
        {
            Ref r = Get(accessor);
            // The Value access throws when the accessor's view is not meshopt-compressed, so
            // accessor_has_meshopt must return 1 first.
            JsonElement ext = MeshoptOf(r)!.Value;
            info = new MeshoptInfo
            {
                BufferData = r.Doc.MeshoptBuffers[Int(ext, "buffer", 0)],
                CompressedOffset = Int(ext, "byteOffset", 0),
                CompressedSize = Int(ext, "byteLength", 0),
                AccessorByteOffset = Int(r.El, "byteOffset", 0),
                Count = Int(ext, "count", 0),
                Stride = Int(ext, "byteStride", 0),
                Filter = Str(ext, "filter") switch
                {
                    "OCTAHEDRAL" => MeshoptFilter.Oct,
                    "EXPONENTIAL" => MeshoptFilter.Exponential,
                    _ => MeshoptFilter.None
                }
            };
        }

        // ─── Materials ────────────────────────────────────────────────────

        private static JsonElement Mat(IntPtr material) => Get(material).El;

        /// <summary>
        /// A default JsonElement has ValueKind Undefined, so a missing pbrMetallicRoughness reads
        /// as "not an object" in F, TexInfo and has_pbr instead of failing.
        /// </summary>
        private static JsonElement Pbr(IntPtr material) => Child(Mat(material), "pbrMetallicRoughness") ?? default;

        /// <summary>
        /// Same Undefined fallback when the material has no such extension.
        /// </summary>
        private static JsonElement Ext(IntPtr material, string name) => Child(Mat(material), "extensions", name) ?? default;

        /// <summary>
        /// Keeps Float away from the Undefined elements of Pbr and Ext, on which TryGetProperty
        /// would throw.
        /// </summary>
        private static float F(JsonElement el, string name, float fallback) =>
            el.ValueKind == JsonValueKind.Object ? Float(el, name, fallback) : fallback;

        /// <summary>Texture info object (index, texCoord) of a slot, or null.</summary>
        private static JsonElement? TexInfo(JsonElement owner, string slot) =>
            owner.ValueKind == JsonValueKind.Object ? Child(owner, slot) : null;

        /// <summary>
        /// Follows the texture info's index into textures, then the texture's source into images. A
        /// texture without a source gives 0, and an info without an index uses texture 0.
        /// </summary>
        private static IntPtr TexImage(IntPtr material, JsonElement? info)
        {
            if (!info.HasValue) return IntPtr.Zero;
            Doc doc = Get(material).Doc;
            var tex = doc.Root.GetProperty("textures")[Int(info.Value, "index", 0)];
            int source = Int(tex, "source", -1);
            return source < 0 ? IntPtr.Zero : Handle(doc, KindImage, source);
        }

        /// <summary>
        /// Same texture lookup as TexImage but reads sampler; a texture without a sampler gives 0.
        /// </summary>
        private static IntPtr TexSampler(IntPtr material, JsonElement? info)
        {
            if (!info.HasValue) return IntPtr.Zero;
            Doc doc = Get(material).Doc;
            int sampler = Int(doc.Root.GetProperty("textures")[Int(info.Value, "index", 0)], "sampler", -1);
            return sampler < 0 ? IntPtr.Zero : Handle(doc, KindSampler, sampler);
        }

        /// <summary>
        /// Texture coordinate set 0 when absent or when there is no texture.
        /// </summary>
        private static int TexCoord(JsonElement? info) => info.HasValue ? Int(info.Value, "texCoord", 0) : 0;

        public static byte* cgltf_wrapper_material_name(IntPtr material) => Utf8(Get(material).Doc, Str(Mat(material), "name"));

        /// <summary>
        /// Only JSON true counts; false, a missing property or any other value gives 0.
        /// </summary>
        public static int cgltf_wrapper_material_double_sided(IntPtr material) =>
            Mat(material).TryGetProperty("doubleSided", out var v) && v.ValueKind == JsonValueKind.True ? 1 : 0;

        /// <summary>0 opaque, 1 mask, 2 blend.</summary>
        public static int cgltf_wrapper_material_alpha_mode(IntPtr material) => Str(Mat(material), "alphaMode") switch
        {
            "MASK" => 1,
            "BLEND" => 2,
            _ => 0
        };

        /// <summary>
        /// 0.5 is the glTF default cutoff when none is given.
        /// </summary>
        public static float cgltf_wrapper_material_alpha_cutoff(IntPtr material) => Float(Mat(material), "alphaCutoff", 0.5f);

        public static int cgltf_wrapper_material_has_pbr(IntPtr material) => Pbr(material).ValueKind == JsonValueKind.Object ? 1 : 0;

        public static void cgltf_wrapper_material_base_color(IntPtr material, float* factor)
        {
            JsonElement pbr = Pbr(material);
            // Opaque white (1, 1, 1, 1) when pbrMetallicRoughness is missing, and per entry when
            // the factor array is short.
            if (pbr.ValueKind == JsonValueKind.Object) Floats(pbr, "baseColorFactor", factor, 1, 1, 1, 1);
            else for (int i = 0; i < 4; i++) factor[i] = 1;
        }

        /// <summary>
        /// Metallic and roughness both fall back to 1, the glTF default, as does a missing
        /// pbrMetallicRoughness.
        /// </summary>
        public static float cgltf_wrapper_material_metallic(IntPtr material) => F(Pbr(material), "metallicFactor", 1f);

        public static float cgltf_wrapper_material_roughness(IntPtr material) => F(Pbr(material), "roughnessFactor", 1f);

        /// <summary>
        /// Writes 3 floats; black when absent.
        /// </summary>
        public static void cgltf_wrapper_material_emissive(IntPtr material, float* factor) => Floats(Mat(material), "emissiveFactor", factor, 0, 0, 0);

        /// <summary>
        /// Image, sampler and texcoord for a slot share the same TexInfo lookup, so all three read
        /// one texture info.
        /// </summary>
        public static IntPtr cgltf_wrapper_material_base_color_image(IntPtr m) => TexImage(m, TexInfo(Pbr(m), "baseColorTexture"));
        public static IntPtr cgltf_wrapper_material_base_color_sampler(IntPtr m) => TexSampler(m, TexInfo(Pbr(m), "baseColorTexture"));
        public static int cgltf_wrapper_material_base_color_texcoord(IntPtr m) => TexCoord(TexInfo(Pbr(m), "baseColorTexture"));

        public static IntPtr cgltf_wrapper_material_metallic_roughness_image(IntPtr m) => TexImage(m, TexInfo(Pbr(m), "metallicRoughnessTexture"));
        public static IntPtr cgltf_wrapper_material_metallic_roughness_sampler(IntPtr m) => TexSampler(m, TexInfo(Pbr(m), "metallicRoughnessTexture"));
        public static int cgltf_wrapper_material_metallic_roughness_texcoord(IntPtr m) => TexCoord(TexInfo(Pbr(m), "metallicRoughnessTexture"));

        /// <summary>
        /// Normal, occlusion and emissive textures sit on the material itself, not inside
        /// pbrMetallicRoughness.
        /// </summary>
        public static IntPtr cgltf_wrapper_material_normal_image(IntPtr m) => TexImage(m, TexInfo(Mat(m), "normalTexture"));
        public static IntPtr cgltf_wrapper_material_normal_sampler(IntPtr m) => TexSampler(m, TexInfo(Mat(m), "normalTexture"));
        public static int cgltf_wrapper_material_normal_texcoord(IntPtr m) => TexCoord(TexInfo(Mat(m), "normalTexture"));
        /// <summary>
        /// Scale comes from the normal texture info, defaulting to 1; a material without a normal
        /// texture also gives 1.
        /// </summary>
        public static float cgltf_wrapper_material_normal_scale(IntPtr m) => TexInfo(Mat(m), "normalTexture") is JsonElement t ? Float(t, "scale", 1f) : 1f;

        public static IntPtr cgltf_wrapper_material_occlusion_image(IntPtr m) => TexImage(m, TexInfo(Mat(m), "occlusionTexture"));
        public static IntPtr cgltf_wrapper_material_occlusion_sampler(IntPtr m) => TexSampler(m, TexInfo(Mat(m), "occlusionTexture"));
        public static int cgltf_wrapper_material_occlusion_texcoord(IntPtr m) => TexCoord(TexInfo(Mat(m), "occlusionTexture"));

        public static IntPtr cgltf_wrapper_material_emissive_image(IntPtr m) => TexImage(m, TexInfo(Mat(m), "emissiveTexture"));
        public static IntPtr cgltf_wrapper_material_emissive_sampler(IntPtr m) => TexSampler(m, TexInfo(Mat(m), "emissiveTexture"));
        public static int cgltf_wrapper_material_emissive_texcoord(IntPtr m) => TexCoord(TexInfo(Mat(m), "emissiveTexture"));

        // KHR_materials_ior
        public static int cgltf_wrapper_material_has_ior(IntPtr m) => Ext(m, "KHR_materials_ior").ValueKind == JsonValueKind.Object ? 1 : 0;
        /// <summary>
        /// 1.5 is used both when ior is absent and when the whole extension is missing.
        /// </summary>
        public static float cgltf_wrapper_material_ior(IntPtr m) => F(Ext(m, "KHR_materials_ior"), "ior", 1.5f);

        // KHR_materials_anisotropy
        private const string c_aniso = "KHR_materials_anisotropy";
        /// <summary>
        /// Strength and rotation fall back to 0 when absent or when the extension is missing.
        /// </summary>
        public static int cgltf_wrapper_material_has_anisotropy(IntPtr m) => Ext(m, c_aniso).ValueKind == JsonValueKind.Object ? 1 : 0;
        public static float cgltf_wrapper_material_anisotropy_strength(IntPtr m) => F(Ext(m, c_aniso), "anisotropyStrength", 0f);
        public static float cgltf_wrapper_material_anisotropy_rotation(IntPtr m) => F(Ext(m, c_aniso), "anisotropyRotation", 0f);
        public static IntPtr cgltf_wrapper_material_anisotropy_texture_image(IntPtr m) => TexImage(m, TexInfo(Ext(m, c_aniso), "anisotropyTexture"));
        public static IntPtr cgltf_wrapper_material_anisotropy_texture_sampler(IntPtr m) => TexSampler(m, TexInfo(Ext(m, c_aniso), "anisotropyTexture"));
        public static int cgltf_wrapper_material_anisotropy_texcoord(IntPtr m) => TexCoord(TexInfo(Ext(m, c_aniso), "anisotropyTexture"));

        // KHR_materials_iridescence
        private const string c_irid = "KHR_materials_iridescence";
        /// <summary>
        /// Fallbacks below apply when a property or the whole extension is missing: factor 0, ior
        /// 1.3, thickness 100 to 400.
        /// </summary>
        public static int cgltf_wrapper_material_has_iridescence(IntPtr m) => Ext(m, c_irid).ValueKind == JsonValueKind.Object ? 1 : 0;
        public static float cgltf_wrapper_material_iridescence_factor(IntPtr m) => F(Ext(m, c_irid), "iridescenceFactor", 0f);
        public static float cgltf_wrapper_material_iridescence_ior(IntPtr m) => F(Ext(m, c_irid), "iridescenceIor", 1.3f);
        public static float cgltf_wrapper_material_iridescence_thickness_min(IntPtr m) => F(Ext(m, c_irid), "iridescenceThicknessMinimum", 100f);
        public static float cgltf_wrapper_material_iridescence_thickness_max(IntPtr m) => F(Ext(m, c_irid), "iridescenceThicknessMaximum", 400f);
        public static IntPtr cgltf_wrapper_material_iridescence_texture_image(IntPtr m) => TexImage(m, TexInfo(Ext(m, c_irid), "iridescenceTexture"));
        public static IntPtr cgltf_wrapper_material_iridescence_texture_sampler(IntPtr m) => TexSampler(m, TexInfo(Ext(m, c_irid), "iridescenceTexture"));
        public static int cgltf_wrapper_material_iridescence_texcoord(IntPtr m) => TexCoord(TexInfo(Ext(m, c_irid), "iridescenceTexture"));
        /// <summary>
        /// The thickness texture is a separate slot from iridescenceTexture, with its own image,
        /// sampler and texcoord.
        /// </summary>
        public static IntPtr cgltf_wrapper_material_iridescence_thickness_texture_image(IntPtr m) => TexImage(m, TexInfo(Ext(m, c_irid), "iridescenceThicknessTexture"));
        public static IntPtr cgltf_wrapper_material_iridescence_thickness_texture_sampler(IntPtr m) => TexSampler(m, TexInfo(Ext(m, c_irid), "iridescenceThicknessTexture"));
        public static int cgltf_wrapper_material_iridescence_thickness_texcoord(IntPtr m) => TexCoord(TexInfo(Ext(m, c_irid), "iridescenceThicknessTexture"));

        // ─── Images and samplers ─────────────────────────────────────────

        private static bool IsDataUri(string? uri) => uri != null && uri.StartsWith("data:", StringComparison.Ordinal);

        /// <summary>The image's file URI; null for embedded images (buffer view or data: URI).</summary>
        public static byte* cgltf_wrapper_image_uri(IntPtr image)
        {
            Ref r = Get(image);
            string? uri = Str(r.El, "uri");
            // data: URIs give a null pointer, as do images that have only a bufferView.
            return Utf8(r.Doc, IsDataUri(uri) ? null : uri);
        }

        public static byte* cgltf_wrapper_image_mime_type(IntPtr image)
        {
            Ref r = Get(image);
            string? mime = Str(r.El, "mimeType");
            string? uri = Str(r.El, "uri");
            // Without a mimeType, the type is cut from a data URI between "data:" and the first
            // ';', e.g. "data:image/png;base64,..." gives "image/png". end > 5 skips an empty
            // type.
            if (mime == null && IsDataUri(uri))
            {
                int end = uri!.IndexOf(';');
                if (end > 5) mime = uri.Substring(5, end - 5);
            }
            return Utf8(r.Doc, mime);
        }

        /// <summary>
        /// Bytes of an embedded image (buffer view or data: URI), valid until free; null for images
        /// referenced by file URI.
        /// </summary>
        public static void* cgltf_wrapper_image_data(IntPtr data, IntPtr image, nuint* size)
        {
            *size = 0;
            Ref r = Get(image);
            // Only embedded images are read; images named by file URI return null with *size left
            // at 0.
            if (!r.El.TryGetProperty("bufferView", out _) && !IsDataUri(Str(r.El, "uri"))) return null;

            // Bytes come from the SharpGLTF image at the same index. Each call copies them into a
            // new block, and every block lasts until cgltf_wrapper_free.
            byte[] bytes = r.Doc.Model.LogicalImages[r.A].Content.Content.ToArray();
            // Empty content also returns null with *size 0.
            if (bytes.Length == 0) return null;
            IntPtr block = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, block, bytes.Length);
            // Blocks is shared by all calls on the same document, so the addition takes the lock.
            lock (s_lock) r.Doc.Blocks.Add(block);
            *size = (nuint)bytes.Length;
            return (void*)block;
        }

        /// <summary>
        /// 0 when the sampler gives no magFilter.
        /// </summary>
        public static int cgltf_wrapper_sampler_mag_filter(IntPtr sampler) => Int(Get(sampler).El, "magFilter", 0);

        /// <summary>
        /// 0 when the sampler gives no minFilter.
        /// </summary>
        public static int cgltf_wrapper_sampler_min_filter(IntPtr sampler) => Int(Get(sampler).El, "minFilter", 0);

        /// <summary>
        /// 10497 is the glTF default wrap value (REPEAT), used when wrapS is absent.
        /// </summary>
        public static int cgltf_wrapper_sampler_wrap_s(IntPtr sampler) => Int(Get(sampler).El, "wrapS", 10497);

        /// <summary>
        /// Same default for wrapT.
        /// </summary>
        public static int cgltf_wrapper_sampler_wrap_t(IntPtr sampler) => Int(Get(sampler).El, "wrapT", 10497);
    }
}
