/*
 * Raw native entry points for loading an FBX scene and reading it back through opaque handles. A
 * caller loads a file to get a scene, then walks nodes by child index from the root. For each node
 * it reads the transform, mesh and materials, then reads geometry per face corner and the colours
 * and textures of each material, and finally frees the scene. Names and texture content come back
 * as raw pointers, so the marshaller copies nothing. A caller copies those bytes out with the
 * paired length before freeing the scene.
 */
using System.Runtime.InteropServices;

namespace EvteTix.IO
{
    /// <summary>
    /// P/Invoke declarations of the ufbx layer UfbxWrapper and FbxImporter call (library "ufbx",
    /// libufbx.so, built from stubs/Native/ufbx over libassimp). Handles are opaque and live until
    /// ufbx_free_scene; strings are UTF-8 with a separate length; vertex data is per face corner.
    /// </summary>
    internal static unsafe class UfbxNative
    {
        /// <summary>
        /// One library name is shared by every import, so all the entries bind to the same loaded
        /// module.
        /// </summary>
        private const string c_lib = "ufbx";

        /// <summary>
        /// errorType and error are buffers the caller owns, and error must point to at least
        /// errorSize bytes. path uses default string marshalling, which is UTF-8 on non-Windows
        /// platforms.
        /// </summary>
        [DllImport(c_lib)] public static extern nint ufbx_load_file_threaded(string path, nuint options, nuint threads, int* errorType, byte* error, int errorSize);
        /// <summary>
        /// Call this once per loaded scene, after every read through its handles is done.
        /// </summary>
        [DllImport(c_lib)] public static extern void ufbx_free_scene(nint scene);
        [DllImport(c_lib)] public static extern nint ufbx_scene_get_root_node(nint scene);

        /// <summary>
        /// Children are addressed by an index from 0 to count - 1, so a tree walk recurses from
        /// ufbx_scene_get_root_node through this pair.
        /// </summary>
        [DllImport(c_lib)] public static extern nuint ufbx_node_get_child_count(nint node);
        [DllImport(c_lib)] public static extern nint ufbx_node_get_child(nint node, nuint index);
        /// <summary>
        /// Decode exactly get_name_length bytes, for example with Encoding.UTF8.GetString(ptr,
        /// (int)len). A length of zero gives an empty name.
        /// </summary>
        [DllImport(c_lib)] public static extern byte* ufbx_node_get_name(nint node);
        [DllImport(c_lib)] public static extern nuint ufbx_node_get_name_length(nint node);
        [DllImport(c_lib)] public static extern nint ufbx_node_get_mesh(nint node);
        /// <summary>
        /// Writes the local transform into ten output doubles: translation, then the rotation
        /// quaternion in x, y, z, w order, then scale. glTF uses the same quaternion order, so
        /// after narrowing to float the values map directly.
        /// </summary>
        [DllImport(c_lib)] public static extern void ufbx_node_get_local_transform(nint node, double* tx, double* ty, double* tz, double* qx, double* qy, double* qz, double* qw, double* sx, double* sy, double* sz);
        [DllImport(c_lib)] public static extern nuint ufbx_node_get_material_count(nint node);
        [DllImport(c_lib)] public static extern nint ufbx_node_get_material(nint node, nuint index);

        /// <summary>
        /// The corner getters below take a corner index. For face f, the corners run from
        /// face_index_begin(f) to that value plus face_num_indices(f) minus 1.
        /// </summary>
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_num_vertices(nint mesh);
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_num_faces(nint mesh);
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_num_triangles(nint mesh);
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_num_indices(nint mesh);
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_face_num_indices(nint mesh, nuint face);
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_face_index_begin(nint mesh, nuint face);
        /// <summary>
        /// Use this to size the triangulation buffer. Three entries per triangle fits any face; for
        /// example, a fan over a pentagon gives 3 triangles and 9 indices.
        /// </summary>
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_max_face_triangles(nint mesh);
        /// <summary>
        /// These flags come back as int, with nonzero meaning true, because no bool marshalling is
        /// declared.
        /// </summary>
        [DllImport(c_lib)] public static extern int ufbx_mesh_has_vertex_normals(nint mesh);
        [DllImport(c_lib)] public static extern int ufbx_mesh_has_vertex_uvs(nint mesh);
        [DllImport(c_lib)] public static extern void ufbx_mesh_get_vertex_position(nint mesh, nuint corner, double* x, double* y, double* z);
        [DllImport(c_lib)] public static extern void ufbx_mesh_get_vertex_normal(nint mesh, nuint corner, double* x, double* y, double* z);
        [DllImport(c_lib)] public static extern void ufbx_mesh_get_vertex_uv(nint mesh, nuint corner, double* u, double* v);
        /// <summary>Writes the face's triangles as corner indices; returns the number of indices written.</summary>
        [DllImport(c_lib)] public static extern uint ufbx_triangulate_mesh_face(nint mesh, nuint face, uint* indices, nuint capacity);
        [DllImport(c_lib)] public static extern nuint ufbx_mesh_get_material_count(nint mesh);
        [DllImport(c_lib)] public static extern nint ufbx_mesh_get_material(nint mesh, nuint index);

        [DllImport(c_lib)] public static extern byte* ufbx_material_get_name(nint material);
        [DllImport(c_lib)] public static extern nuint ufbx_material_get_name_length(nint material);
        /// <summary>
        /// Colours and factors come in a PBR form and a classic FBX form: base colour or diffuse
        /// colour, and opacity or transparency factor. A caller can try one form and fall back to
        /// the other.
        /// </summary>
        [DllImport(c_lib)] public static extern int ufbx_material_try_get_pbr_base_color(nint material, double* r, double* g, double* b);
        [DllImport(c_lib)] public static extern int ufbx_material_try_get_fbx_diffuse_color(nint material, double* r, double* g, double* b);
        [DllImport(c_lib)] public static extern int ufbx_material_try_get_pbr_metalness(nint material, double* value);
        [DllImport(c_lib)] public static extern int ufbx_material_try_get_pbr_roughness(nint material, double* value);
        [DllImport(c_lib)] public static extern int ufbx_material_try_get_pbr_opacity(nint material, double* value);
        [DllImport(c_lib)] public static extern int ufbx_material_try_get_fbx_transparency_factor(nint material, double* value);
        /// <summary>
        /// There is one texture per channel. Metalness and roughness arrive as separate textures,
        /// whereas glTF packs them into one image, with roughness in green and metalness in blue.
        /// </summary>
        [DllImport(c_lib)] public static extern nint ufbx_material_get_pbr_base_color_texture(nint material);
        [DllImport(c_lib)] public static extern nint ufbx_material_get_fbx_diffuse_color_texture(nint material);
        [DllImport(c_lib)] public static extern nint ufbx_material_get_pbr_normal_map_texture(nint material);
        [DllImport(c_lib)] public static extern nint ufbx_material_get_pbr_emission_color_texture(nint material);
        [DllImport(c_lib)] public static extern nint ufbx_material_get_pbr_metalness_texture(nint material);
        [DllImport(c_lib)] public static extern nint ufbx_material_get_pbr_roughness_texture(nint material);

        [DllImport(c_lib)] public static extern byte* ufbx_texture_get_relative_filename(nint texture);
        [DllImport(c_lib)] public static extern nuint ufbx_texture_get_relative_filename_length(nint texture);
        /// <summary>
        /// Writes the byte count to *size. The returned pointer is untyped, so a caller copies size
        /// bytes into a managed array before the scene is freed.
        /// </summary>
        [DllImport(c_lib)] public static extern void* ufbx_texture_get_content(nint texture, nuint* size);
    }
}
