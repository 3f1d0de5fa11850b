using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

#pragma warning disable S4144, S3885, S3971, S6562, S103, S101, S4487, S1135

namespace EvteTix.IO
{
    /// <summary>
    /// Internal wrapper around the ufbx P/Invoke layer.
    /// Handles loading an FBX scene, exposing scene graph traversal,
    /// transforms, mesh data, and texture references.
    /// </summary>
    internal sealed class UfbxWrapper : IDisposable
    {
        private nint m_scene;
        private bool m_disposed;

        private UfbxWrapper(nint scene)
        {
            m_scene = scene;
        }

        /// <summary>
        /// Loads an FBX file from disk into a ufbx scene.
        /// </summary>
        /// <param name="path">Absolute path to the .fbx file.</param>
        /// <returns>A wrapper owning the loaded scene.</returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown when the file cannot be loaded (bad format, missing file, corrupt data).
        /// </exception>
        public static unsafe UfbxWrapper LoadFile(string path)
        {
            // Zero means success; any other value, or a null scene, is treated as a load failure.
            int errorType = 0;
            // Provide a fixed 256-byte buffer for error description (stackalloc to avoid heap allocation).
            Span<byte> errorBuf = stackalloc byte[256];

            nint scene;
            fixed (byte* bufPtr = errorBuf)
            {
                // The two zero arguments are passed as fixed values; the error text is written
                // into errorBuf, at most 256 bytes.
                scene = UfbxNative.ufbx_load_file_threaded(
                    path,
                    (nuint)0,
                    (nuint)0,
                    &errorType,
                    bufPtr,
                    256);
            }

            if (scene == nint.Zero || errorType != 0)
            {
                string errorDesc;
                fixed (byte* bufPtr = errorBuf)
                {
                    // Reading stops at the first zero byte; since the stack buffer starts zeroed,
                    // an untouched buffer yields an empty string, not garbage.
                    errorDesc = Marshal.PtrToStringUTF8((nint)bufPtr) ?? "Unknown UFBX error";
                }

                throw new InvalidOperationException(
                    $"Failed to load FBX file '{path}': {errorDesc}");
            }

            // The wrapper owns the native scene from here on and frees it in Dispose.
            return new UfbxWrapper(scene);
        }

        /// <summary>Gets the root node of the scene graph.</summary>
        public nint RootNode => UfbxNative.ufbx_scene_get_root_node(m_scene);

        /// <summary>Returns the number of direct children of the root node.</summary>
        public int RootChildCount
        {
            get
            {
                var root = RootNode;
                // A missing root node counts as zero children rather than passing null to native
                // code.
                return root == nint.Zero ? 0 : (int)UfbxNative.ufbx_node_get_child_count(root);
            }
        }

        /// <summary>Gets a direct child of the root node by index.</summary>
        public nint GetRootChild(int index)
        {
            // RootNode is queried again on every call; index is cast unchecked, so a negative
            // value becomes a huge unsigned index.
            return UfbxNative.ufbx_node_get_child(RootNode, (nuint)index);
        }

        /// <summary>Gets the name of a node.</summary>
        public static unsafe string GetNodeName(nint node)
        {
            var ptr = UfbxNative.ufbx_node_get_name(node);
            if (ptr == null) return string.Empty;
            // The length is fetched separately because the name is decoded by byte count, not by a
            // terminator.
            int len = (int)UfbxNative.ufbx_node_get_name_length(node);
            string raw = Encoding.UTF8.GetString(ptr, len);
            return DecodeFbxEscapes(raw);
        }

        /// <summary>Gets the number of direct children of a node.</summary>
        public static int GetNodeChildCount(nint node)
        {
            return (int)UfbxNative.ufbx_node_get_child_count(node);
        }

        /// <summary>Gets a direct child of a node by index.</summary>
        public static nint GetNodeChild(nint node, int index)
        {
            return UfbxNative.ufbx_node_get_child(node, (nuint)index);
        }

        /// <summary>Gets the mesh attached to a node, or <see cref="nint.Zero"/> if none.</summary>
        public static nint GetNodeMesh(nint node)
        {
            return UfbxNative.ufbx_node_get_mesh(node);
        }

        /// <summary>
        /// Gets the local transform of a node as separate translation, rotation, and scale components.
        /// </summary>
        public static unsafe void GetNodeLocalTransform(
            nint node,
            out Vector3 translation,
            out Quaternion rotation,
            out Vector3 scale)
        {
            double tx, ty, tz, qx, qy, qz, qw;
            double sx, sy, sz;

            // Native values come back as doubles and are narrowed to float, so very large or very
            // precise coordinates lose precision.
            UfbxNative.ufbx_node_get_local_transform(node,
                &tx, &ty, &tz, &qx, &qy, &qz, &qw,
                &sx, &sy, &sz);

            translation = new Vector3((float)tx, (float)ty, (float)tz);
            rotation = new Quaternion((float)qx, (float)qy, (float)qz, (float)qw);
            scale = new Vector3((float)sx, (float)sy, (float)sz);
        }

        /// <summary>Gets the number of materials assigned to a node.</summary>
        public static int GetNodeMaterialCount(nint node)
        {
            return (int)UfbxNative.ufbx_node_get_material_count(node);
        }

        /// <summary>Gets a material assigned to a node by index.</summary>
        public static nint GetNodeMaterial(nint node, int index)
        {
            return UfbxNative.ufbx_node_get_material(node, (nuint)index);
        }

        /// <summary>Returns the total count of unique vertices in the mesh.</summary>
        public static int GetMeshNumVertices(nint mesh)
        {
            return (int)UfbxNative.ufbx_mesh_get_num_vertices(mesh);
        }

        /// <summary>Returns the number of faces in the mesh.</summary>
        public static int GetMeshNumFaces(nint mesh)
        {
            return (int)UfbxNative.ufbx_mesh_get_num_faces(mesh);
        }

        /// <summary>
        /// Returns the total number of triangles after triangulation (polygon faces are triangulated).
        /// </summary>
        public static int GetMeshNumTriangles(nint mesh)
        {
            return (int)UfbxNative.ufbx_mesh_get_num_triangles(mesh);
        }

        /// <summary>
        /// Returns the total number of vertex indices (corners across all faces).
        /// </summary>
        public static int GetMeshNumIndices(nint mesh)
        {
            return (int)UfbxNative.ufbx_mesh_get_num_indices(mesh);
        }

        /// <summary>Returns the number of indices (corners) for a specific face.</summary>
        public static int GetMeshFaceNumIndices(nint mesh, int faceIndex)
        {
            return (int)UfbxNative.ufbx_mesh_get_face_num_indices(mesh, (nuint)faceIndex);
        }

        /// <summary>Returns the starting corner index in the vertex index buffer for a given face.</summary>
        public static int GetMeshFaceIndexBegin(nint mesh, int faceIndex)
        {
            return (int)UfbxNative.ufbx_mesh_get_face_index_begin(mesh, (nuint)faceIndex);
        }

        /// <summary>Checks whether the mesh has per-vertex normal data.</summary>
        public static bool MeshHasNormals(nint mesh)
        {
            return UfbxNative.ufbx_mesh_has_vertex_normals(mesh) != 0;
        }

        /// <summary>Checks whether the mesh has per-vertex UV data.</summary>
        public static bool MeshHasUvs(nint mesh)
        {
            return UfbxNative.ufbx_mesh_has_vertex_uvs(mesh) != 0;
        }

        /// <summary>
        /// Gets the 3D position of a vertex corner (indexed by corner index in the mesh's vertex index buffer).
        /// </summary>
        public static unsafe Vector3 GetVertexPosition(nint mesh, int cornerIndex)
        {
            double x, y, z;
            UfbxNative.ufbx_mesh_get_vertex_position(mesh, (nuint)cornerIndex, &x, &y, &z);
            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// Gets the 3D normal of a vertex corner (indexed by corner index in the mesh's vertex index buffer).
        /// </summary>
        public static unsafe Vector3 GetVertexNormal(nint mesh, int cornerIndex)
        {
            double x, y, z;
            UfbxNative.ufbx_mesh_get_vertex_normal(mesh, (nuint)cornerIndex, &x, &y, &z);
            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// Gets the UV texture coordinate of a vertex corner.
        /// </summary>
        public static unsafe Vector2 GetVertexUv(nint mesh, int cornerIndex)
        {
            double u, v;
            UfbxNative.ufbx_mesh_get_vertex_uv(mesh, (nuint)cornerIndex, &u, &v);
            return new Vector2((float)u, (float)v);
        }

        /// <summary>
        /// Gets the vertex indices (triangle corner indices) for a triangulated face.
        /// The returned array length equals <c>3 * number_of_triangles</c> for the face.
        /// </summary>
        public static unsafe uint[] TriangulateFace(nint mesh, int faceIndex)
        {
            // The buffer is sized for the worst-case face in the mesh, so one allocation fits any
            // face passed in.
            nuint maxTriangles = UfbxNative.ufbx_mesh_get_max_face_triangles(mesh) * 3;
            // checked turns an oversized count into an OverflowException instead of a negative
            // array length.
            uint[] buffer = new uint[checked((int)maxTriangles)];

            uint numTriangles;
            fixed (uint* indices = buffer)
            {
                // The return value is treated as the count of indices written, which is how many
                // are copied into result below.
                numTriangles = UfbxNative.ufbx_triangulate_mesh_face(
                    mesh,
                    (nuint)faceIndex,
                    indices,
                    maxTriangles);
            }
            var result = new uint[numTriangles];
            buffer.AsSpan(0, checked((int)numTriangles)).CopyTo(result);
            return result;
        }

        /// <summary>Gets the number of materials assigned to a mesh.</summary>
        public static int GetMeshMaterialCount(nint mesh)
        {
            return (int)UfbxNative.ufbx_mesh_get_material_count(mesh);
        }

        /// <summary>Gets a material assigned to a mesh by index.</summary>
        public static nint GetMeshMaterial(nint mesh, int index)
        {
            return UfbxNative.ufbx_mesh_get_material(mesh, (nuint)index);
        }

        /// <summary>Gets the name of a material.</summary>
        public static unsafe string GetMaterialName(nint material)
        {
            var ptr = UfbxNative.ufbx_material_get_name(material);
            if (ptr == null) return string.Empty;
            int len = (int)UfbxNative.ufbx_material_get_name_length(material);
            string raw = Encoding.UTF8.GetString(ptr, len);
            return DecodeFbxEscapes(raw);
        }

        /// <summary>
        /// Tries to get the PBR base color of a material. Falls back to the legacy FBX diffuse color.
        /// </summary>
        /// <param name="material">The ufbx material handle.</param>
        /// <param name="color">The resulting RGB color.</param>
        /// <returns>True if a color was found; false otherwise.</returns>
        public static unsafe bool TryGetBaseColor(nint material, out Vector3 color)
        {
            double r, g, b;
            if (UfbxNative.ufbx_material_try_get_pbr_base_color(
                    material, &r, &g, &b) != 0)
            {
                color = new Vector3((float)r, (float)g, (float)b);
                return true;
            }

            // The legacy diffuse color is consulted only when no PBR base color exists.
            if (UfbxNative.ufbx_material_try_get_fbx_diffuse_color(
                    material, &r, &g, &b) != 0)
            {
                color = new Vector3((float)r, (float)g, (float)b);
                return true;
            }

            // When neither is found the out value is white and the method returns false, so
            // callers can tell a default from a real color.
            color = Vector3.One; // fallback white
            return false;
        }

        /// <summary>Tries to get the PBR metalness factor.</summary>
        public static unsafe bool TryGetMetalness(nint material, out float metalness)
        {
            double val;
            if (UfbxNative.ufbx_material_try_get_pbr_metalness(material, &val) != 0)
            {
                metalness = (float)val;
                return true;
            }

            metalness = 0f;
            return false;
        }

        /// <summary>Tries to get the PBR roughness factor.</summary>
        public static unsafe bool TryGetRoughness(nint material, out float roughness)
        {
            double val;
            if (UfbxNative.ufbx_material_try_get_pbr_roughness(material, &val) != 0)
            {
                roughness = (float)val;
                return true;
            }

            // When no roughness is stored the default is 0.5 and the method returns false.
            roughness = 0.5f;
            return false;
        }

        /// <summary>Tries to get the PBR opacity.</summary>
        public static unsafe bool TryGetOpacity(nint material, out float opacity)
        {
            double val;
            if (UfbxNative.ufbx_material_try_get_pbr_opacity(material, &val) != 0)
            {
                opacity = (float)val;
                return true;
            }

            // Try legacy transparency factor (1 - transparency = opacity)
            if (UfbxNative.ufbx_material_try_get_fbx_transparency_factor(material, &val) != 0)
            {
                // Example: a legacy transparency of 0.25 gives an opacity of 0.75.
                opacity = 1f - (float)val;
                return true;
            }

            opacity = 1f;
            return false;
        }

        /// <summary>
        /// Gets the normal map texture handle (PBR), or <see cref="nint.Zero"/> if none.
        /// </summary>
        public static nint GetNormalMapTexture(nint material)
        {
            return UfbxNative.ufbx_material_get_pbr_normal_map_texture(material);
        }

        /// <summary>
        /// Gets the emission color texture handle (PBR), or <see cref="nint.Zero"/> if none.
        /// </summary>
        public static nint GetEmissionColorTexture(nint material)
        {
            return UfbxNative.ufbx_material_get_pbr_emission_color_texture(material);
        }

        /// <summary>
        /// Gets the metalness texture handle (PBR), or <see cref="nint.Zero"/> if none.
        /// </summary>
        public static nint GetMetalnessTexture(nint material)
        {
            return UfbxNative.ufbx_material_get_pbr_metalness_texture(material);
        }

        /// <summary>
        /// Gets the roughness texture handle (PBR), or <see cref="nint.Zero"/> if none.
        /// </summary>
        public static nint GetRoughnessTexture(nint material)
        {
            return UfbxNative.ufbx_material_get_pbr_roughness_texture(material);
        }

        /// <summary>
        /// Gets the relative filename of a texture, relative to the FBX file.
        /// </summary>
        public static unsafe string? GetTextureRelativeFilename(nint texture)
        {
            var ptr = UfbxNative.ufbx_texture_get_relative_filename(texture);
            if (ptr == null) return null;
            int len = (int)UfbxNative.ufbx_texture_get_relative_filename_length(texture);
            // An empty filename is reported as null, the same as having no filename at all.
            if (len == 0) return null;
            return Encoding.UTF8.GetString(ptr, len);
        }

        /// <summary>
        /// Gets the MIME type of a texture (for example, <c>image/png</c>), if embedded.
        /// </summary>
        public static string? GetTextureMimeType(nint texture)
        {
            return null;
        }

        /// <summary>
        /// Returns whether the texture has embedded content data.
        /// </summary>
        public static unsafe bool HasTextureContent(nint texture)
        {
            nuint size = 0;
            // A non-null pointer with zero size still counts as no content.
            return UfbxNative.ufbx_texture_get_content(texture, &size) != null && size > 0;
        }

        /// <summary>
        /// Copies embedded texture content into a managed byte array.
        /// Returns null if no content is embedded.
        /// </summary>
        public static unsafe byte[]? GetTextureContent(nint texture)
        {
            nuint size = 0;
            var ptr = UfbxNative.ufbx_texture_get_content(texture, &size);
            if (ptr == null || size == 0) return null;

            // The size is cast to int unchecked, so content of 2 GB or more is not covered here.
            var data = new byte[(int)size];
            Marshal.Copy((nint)ptr, data, 0, (int)size);
            return data;
        }

        /// <summary>
        /// Decodes FBX \X\ hex escape sequences in UTF-8 strings.
        /// </summary>
        internal static string DecodeFbxEscapes(string input)
        {
            if (input.IndexOf("\\X\\", StringComparison.Ordinal) < 0)
            {
                return input; // Fast path: no escaped characters
            }

            var result = new StringBuilder(input.Length);
            int i = 0;

            while (i < input.Length)
            {
                // i + 4 < Length ensures all five characters of an escape exist; an escape cut
                // short at the end is copied through as written.
                if (i + 4 < input.Length &&
                    input[i] == '\\' && input[i + 1] == 'X' && input[i + 2] == '\\' &&
                    IsHexDigit(input[i + 3]) && IsHexDigit(input[i + 4]))
                {
                    // Parse the 2-hex-digit character code
                    int codePoint = (HexValue(input[i + 3]) << 4) | HexValue(input[i + 4]);
                    // Each escape maps to one char from 0 to 255, so "\\X\\41" becomes "A".
                    result.Append((char)codePoint);
                    i += 5;
                }
                else
                {
                    result.Append(input[i]);
                    i++;
                }
            }

            return result.ToString();
        }

        private static bool IsHexDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return c - 'a' + 10;
        }

        /// <summary>
        /// Releases the native ufbx scene resources.
        /// </summary>
        public void Dispose()
        {
            // The m_disposed flag makes repeated Dispose calls harmless, and the scene is freed
            // only once.
            if (!m_disposed)
            {
                if (m_scene != nint.Zero)
                {
                    UfbxNative.ufbx_free_scene(m_scene);
                    m_scene = nint.Zero;
                }
                m_disposed = true;
            }
        }
    }
}
