/*
 * Wraps a native mesh-import library behind a managed class that owns one native importer handle.
 * The constructor creates the handle, Load starts an import and reports progress and completion
 * through two static native callbacks, and each Sdk instance picks out the calls whose handle
 * matches its own. Once the data is available, the count and getter pairs copy scenes, nodes,
 * materials, textures and meshes out of native structs into Unity or managed objects. Every getter
 * copies what it needs and then hands the pointer back through the matching release call. Dispose
 * destroys the handle.
 */
using System;
using System.Runtime.InteropServices;
using GARTATRO.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace GARTATRO.FbxImporter
{
    /// <summary>
    /// Backed by sbyte so it can be passed by value to and from native code: -1 failure, 0 success,
    /// 1 cancellation.
    /// </summary>
    public enum SdkResult : sbyte
    {
        FAILED = -1,
        SUCCEED = 0,
        CANCELED = 1
    }

    public delegate void ImportProgressCallback(float p_progress);

    public delegate void ImportEndedCallback(SdkResult p_result);

    #region SDK_INTERNAL_STRUCTURE
    /// <summary>
    /// Native-facing callback shapes; the first argument is the importer handle that raised the
    /// call, which is how the static dispatch below routes it to the right Sdk instance.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate void ImportProgressCallbackInternal(IntPtr p_sdk, float p_progress);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate void ImportEndedCallbackInternal(IntPtr p_sdk, SdkResult p_result);

    /// <summary>
    /// Read directly through a pointer returned by native code, so field order, types and padding
    /// must match the native layout exactly; name points to a UTF-8 string decoded by GetString.
    /// </summary>
    internal struct SdkMaterial
    {
        public int id;
        public IntPtr name;
        public float metallic_factor;
        public float smoothness_factor;
        public float base_color_r;
        public float base_color_g;
        public float base_color_b;
        public float base_color_a;
        public int base_texture_id;
        public int normal_texture_id;
        public float normal_texture_scale;

        public enum AlphaMode
        {
            Opaque = 0,
            Cutout,
            Transparent
        }

        /// <summary>
        /// Kept as a raw int and cast by numeric value in ConvertMaterial, so 0, 1 and 2 must keep
        /// meaning opaque, cutout and transparent on both sides.
        /// </summary>
        public int alpha_mode;
        public float alpha_cutoff;
    }

    /// <summary>
    /// Pointer-read like the other Sdk structs, so the bool fields are one byte each and must match
    /// the native size. material_ids points to material_count ints, and uv_count gives the number
    /// of TexCoord channels in the vertex layout.
    /// </summary>
    internal struct SdkMesh
    {
        public int id;
        public IntPtr name;
        public int submesh_count;
        public int material_count;
        public IntPtr material_ids;
        public int index_count;
        public int vertex_count;
        public bool has_normals;
        public int uv_count;
        public bool has_tangents;
        public bool has_colors;
    }

    internal struct SdkMetadata
    {
        public IntPtr version;
    }

    /// <summary>
    /// children_ids points to children_count ints; mesh_id is copied unchanged into Node for the
    /// caller to resolve.
    /// </summary>
    internal struct SdkNode
    {
        public int id;
        public IntPtr name;
        public int parent_id;
        public int children_count;
        public IntPtr children_ids;
        public float local_position_x;
        public float local_position_y;
        public float local_position_z;
        /// <summary>
        /// Rotation is stored w first, while Unity's Quaternion constructor takes x, y, z, w, so
        /// ConvertNode reorders the components.
        /// </summary>
        public float local_rotation_w;
        public float local_rotation_x;
        public float local_rotation_y;
        public float local_rotation_z;
        public float local_scale_x;
        public float local_scale_y;
        public float local_scale_z;
        public int mesh_id;
    }

    /// <summary>
    /// root_ids points to root_count node ids that are copied into a managed array by ConvertScene.
    /// </summary>
    internal struct SdkScene
    {
        public int id;
        public IntPtr name;
        public int root_count;
        public IntPtr root_ids;
    }

    /// <summary>
    /// Index and vertex ranges inside the parent mesh's shared buffers, plus an axis-aligned box
    /// read when GetMesh asks for computed bounds.
    /// </summary>
    internal struct SdkSubmesh
    {
        public int index_start;
        public int index_count;
        public int vertex_start;
        public int vertex_count;
        public float min_x;
        public float min_y;
        public float min_z;
        public float max_x;
        public float max_y;
        public float max_z;
    }

    /// <summary>
    /// Describes a decoded image; its pixel bytes are fetched separately with _GetTextureData into
    /// a buffer sized from width, height and format.
    /// </summary>
    internal struct SdkTexture
    {
        public enum Format
        {
            None = 0,
            R8,
            RG16,
            RGB24,
            RGBA32
        }

        public enum FilterMode
        {
            Nearest = 0,
            Linear
        }

        public enum WrapMode
        {
            Repeat = 0,
            Clamp,
            Mirror
        }
        
        public int id;
        public IntPtr name;
        public IntPtr path;
        public int width;
        public int height;
        /// <summary>
        /// Holds a Format value as an int; None makes ConvertTexture return null.
        /// </summary>
        public int format;
        public int filter_mode;
        public int warp_mode;
        /// <summary>
        /// Any positive value creates the Texture2D with linear color space instead of sRGB.
        /// </summary>
        public int is_linear;
    }
    #endregion

    public class Sdk : IDisposable
    {
        public enum Format { FBX, GLTF }

        /// <summary>
        /// Opaque native importer handle; passed to every native call and compared against incoming
        /// callback handles.
        /// </summary>
        private readonly IntPtr m_sdk;

        private readonly string m_filePath;
        private readonly string m_fileName;
        /// <summary>
        /// True from a successful Load until the end callback for this handle arrives.
        /// </summary>
        private bool m_isLoading;

        public string FileName => m_fileName;

        public bool IsLoading => m_isLoading;

        public event ImportProgressCallback OnProgress;
        public event ImportEndedCallback OnEnd;

        /// <summary>
        /// Static fields keep these delegate objects reachable for the whole process, so the
        /// function pointers handed to native code in _Load stay valid even after Load returns.
        /// </summary>
        static readonly ImportProgressCallbackInternal s_importProgressCallback = InternalImportProgressCallback;
        static readonly ImportEndedCallbackInternal s_importEndedCallback = InternalImportEndedCallback;

        /// <summary>
        /// One static event per callback kind is shared by all instances; each instance subscribes
        /// during Load and filters by handle, because the native side only knows the static entry
        /// points.
        /// </summary>
        static event ImportProgressCallbackInternal InternalImportProgress;
        static void InternalImportProgressCallback(IntPtr p_sdk, float p_progress)
        {
            InternalImportProgress?.Invoke(p_sdk, p_progress);
        }

        static event ImportEndedCallbackInternal InternalImportEnded;
        static void InternalImportEndedCallback(IntPtr p_sdk, SdkResult p_value)
        {
            InternalImportEnded?.Invoke(p_sdk, p_value);
        }

        /// <summary>
        /// Only FBX creates a native importer; GLTF and any other value throw NotSupportedException
        /// before any field is set.
        /// </summary>
        public Sdk(Format p_format, string p_filePath)
        {
            switch (p_format)
            {
                case Format.FBX:
                    m_sdk = _CreateSdkFbx();
                    break;

                default:
                    throw new NotSupportedException();
            }

            m_isLoading = false;
            m_filePath = p_filePath;
            // Keeps only the bare name, so "models/chair.fbx" gives "chair".
            m_fileName = System.IO.Path.GetFileNameWithoutExtension(p_filePath);
        }
        
        /// <summary>
        /// Subscribing to the static events happens before _Load so that a callback raised while
        /// _Load is still running is not missed. A false return means the import did not start; the
        /// native error text is then thrown as a plain Exception.
        /// </summary>
        public void Load()
        {
            InternalImportEnded += OnInternalImportEnded;
            InternalImportProgress += OnInternalImportProgress;
            this.m_isLoading = _Load(this.m_sdk, this.m_filePath, s_importProgressCallback, s_importEndedCallback);
            if (!this.m_isLoading)
            {
                // get_error returns an ANSI string owned by the native side; it is copied into a
                // managed string here.
                var szError = Marshal.PtrToStringAnsi(_GetError(m_sdk));
                throw new Exception(szError);
            }
        }

        public void Cancel()
        {
            _Cancel(this.m_sdk);
        }
        
        /// <summary>
        /// Every subscribed instance sees every callback, so the handle check drops progress from
        /// other importers.
        /// </summary>
        void OnInternalImportProgress(IntPtr p_sdk, float p_progress)
        {
            if (this.m_sdk == p_sdk)
                OnImportProgress(p_progress);
        }
        
        void OnImportProgress(float p_progress)
        {
            OnProgress?.Invoke(p_progress);
        }
        
        void OnInternalImportEnded(IntPtr p_sdk, SdkResult p_value)
        {
            if (this.m_sdk == p_sdk)
            {
                // Unsubscribing from the static events ends delivery for this handle and drops the
                // static event's reference to this instance.
                InternalImportProgress -= OnInternalImportProgress;
                InternalImportEnded -= OnInternalImportEnded;
                OnImportEnded(p_value);
            }
        }
        
        void OnImportEnded(SdkResult p_result)
        {
            // Cleared before raising OnEnd so handlers already see IsLoading as false.
            this.m_isLoading = false;
            OnEnd?.Invoke(p_result);
        }

        #region SDK_STATIC_METHOD

        private const string DLL_NAME = "unity_mesh_importer";

        [DllImport(DLL_NAME, EntryPoint = "create_sdk_fbx", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr _CreateSdkFbx();

        [DllImport(DLL_NAME, EntryPoint = "destroy_sdk", CallingConvention = CallingConvention.Cdecl)]
        static extern void _DestroySdk(IntPtr p_sdk);

        /// <summary>
        /// The two callbacks passed here are the static delegates, not instance methods, which is
        /// why routing goes through the static events.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "load", CallingConvention = CallingConvention.Cdecl)]
        static extern bool _Load(IntPtr p_sdk, string p_filepath, ImportProgressCallbackInternal p_progressCallback, ImportEndedCallbackInternal p_endedCallback);

        [DllImport(DLL_NAME, EntryPoint = "cancel", CallingConvention = CallingConvention.Cdecl)]
        static extern void _Cancel(IntPtr p_sdk);
            
        [DllImport(DLL_NAME, EntryPoint = "get_error", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr _GetError(IntPtr p_sdk);

        [DllImport(DLL_NAME, EntryPoint = "get_metadata", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe SdkMetadata* _GetMetadata(IntPtr p_sdk);
        [DllImport(DLL_NAME, EntryPoint = "release_metadata", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _ReleaseMetadata(IntPtr p_sdk, SdkMetadata* p_sdkMetadata);
        
        [DllImport(DLL_NAME, EntryPoint = "scene_count", CallingConvention = CallingConvention.Cdecl)]
        static extern int _SceneCount(IntPtr p_sdk);
        [DllImport(DLL_NAME, EntryPoint = "get_scene", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe SdkScene* _GetScene(IntPtr p_sdk, int p_id);
        [DllImport(DLL_NAME, EntryPoint = "release_scene", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _ReleaseScene(IntPtr p_sdk, SdkScene* p_sdkScene);
        
        [DllImport(DLL_NAME, EntryPoint = "node_count", CallingConvention = CallingConvention.Cdecl)]
        static extern int _NodeCount(IntPtr p_sdk);
        [DllImport(DLL_NAME, EntryPoint = "get_node", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe SdkNode* _GetNode(IntPtr p_sdk, int p_id);
        [DllImport(DLL_NAME, EntryPoint = "release_node", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _ReleaseNode(IntPtr p_sdk, SdkNode* p_sdkNode);
        
        [DllImport(DLL_NAME, EntryPoint = "material_count", CallingConvention = CallingConvention.Cdecl)]
        static extern int _MaterialCount(IntPtr p_sdk);
        [DllImport(DLL_NAME, EntryPoint = "get_material", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe SdkMaterial* _GetMaterial(IntPtr p_sdk, int p_id);
        [DllImport(DLL_NAME, EntryPoint = "release_material", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _ReleaseMaterial(IntPtr p_sdk, SdkMaterial* p_sdkMaterial);

        [DllImport(DLL_NAME, EntryPoint = "texture_count", CallingConvention = CallingConvention.Cdecl)]
        static extern int _TextureCount(IntPtr p_sdk);
        [DllImport(DLL_NAME, EntryPoint = "get_texture", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe SdkTexture* _GetTexture(IntPtr p_sdk, int p_id);
        [DllImport(DLL_NAME, EntryPoint = "release_texture", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _ReleaseTexture(IntPtr p_sdk, SdkTexture* p_sdkTexture);
        [DllImport(DLL_NAME, EntryPoint = "get_texture_data", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _GetTextureData(IntPtr p_sdk, SdkTexture* p_sdkTexture, void* p_data);

        [DllImport(DLL_NAME, EntryPoint = "mesh_count", CallingConvention = CallingConvention.Cdecl)]
        static extern int _MeshCount(IntPtr p_sdk);
        [DllImport(DLL_NAME, EntryPoint = "get_mesh", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe SdkMesh* _GetMesh(IntPtr p_sdk, int p_id);
        [DllImport(DLL_NAME, EntryPoint = "release_mesh", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _ReleaseMesh(IntPtr p_sdk, SdkMesh* p_ptr);
        /// <summary>
        /// GetMesh passes true for p_computeBounds, so each submesh arrives with its box filled in.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "get_submesh", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe SdkSubmesh* _GetSubmesh(IntPtr p_sdk, SdkMesh* p_sdkMesh, int p_id,
            bool p_computeBounds);
        [DllImport(DLL_NAME, EntryPoint = "release_submesh", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _ReleaseSubmesh(IntPtr p_sdk, SdkSubmesh* p_ptr);
        [DllImport(DLL_NAME, EntryPoint = "get_mesh_indices", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _GetMeshIndices(IntPtr p_sdk, SdkMesh* p_sdkMesh, void* p_indices);
        /// <summary>
        /// Each attribute copy writes into one interleaved buffer: the element for vertex n goes at
        /// byte offset + n * stride. The vertex, normal, UV, tangent and color calls below share
        /// this shape.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "get_mesh_vertices", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _GetMeshVertices(IntPtr p_sdk, SdkMesh* p_sdkMesh, void* p_vertexBuffer, int p_offset,
            int p_stride);
        [DllImport(DLL_NAME, EntryPoint = "get_mesh_normals", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _GetMeshNormals(IntPtr p_sdk, SdkMesh* p_sdkMesh, void* p_vertexBuffer, int p_offset,
            int p_stride);
        [DllImport(DLL_NAME, EntryPoint = "get_mesh_uvs", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _GetMeshUvs(IntPtr p_sdk, SdkMesh* p_sdkMesh, int p_channel, void* p_vertexBuffer,
            int p_offset, int p_stride);
        [DllImport(DLL_NAME, EntryPoint = "get_mesh_tangents", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _GetMeshTangents(IntPtr p_sdk, SdkMesh* p_sdkMesh, void* p_vertexBuffer, int p_offset,
            int p_stride);
        [DllImport(DLL_NAME, EntryPoint = "get_mesh_colors", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void _GetMeshColors(IntPtr p_sdk, SdkMesh* p_sdkMesh, void* p_vertexBuffer, int p_offset,
            int p_stride);
        
        [DllImport(DLL_NAME, EntryPoint = "scale_factor", CallingConvention = CallingConvention.Cdecl)]
        static extern void _ScaleFactor(IntPtr p_sdk, double p_factor);
        [DllImport(DLL_NAME, EntryPoint = "set_y_up_axis", CallingConvention = CallingConvention.Cdecl)]
        static extern void _SetYUpAxis(IntPtr p_sdk, bool p_isYUp);
        [DllImport(DLL_NAME, EntryPoint = "optimize_mesh_merge_materials", CallingConvention = CallingConvention.Cdecl)]
        static extern void _OptimizeMeshMergeMaterials(IntPtr p_sdk, bool p_flag);
        [DllImport(DLL_NAME, EntryPoint = "optimize_mesh_weld_vertices", CallingConvention = CallingConvention.Cdecl)]
        static extern void _OptimizeMeshWeldVertices(IntPtr p_sdk, bool p_flag);
        #endregion
        
        /// <summary>
        /// Releases the native handle; no native call on this instance should follow.
        /// </summary>
        public void Dispose()
        {
            _DestroySdk(m_sdk);
        }

        /// <summary>
        /// Decodes a native UTF-8 string. Any exception raised during the conversion produces an
        /// empty string instead of propagating to the caller.
        /// </summary>
        string GetString(IntPtr p_str)
        {
            string str = "";
            try
            {
                str = Marshal.PtrToStringUTF8(p_str);
            }
            catch (Exception)
            {
                str = "";
            }

            return str;
        }

        unsafe Metadata ConvertMetadata(SdkMetadata* p_sdkMetadata)
        {
            return new Metadata()
            {
                version = GetString(p_sdkMetadata->version)
            };
        }
        
        /// <summary>
        /// Same fetch, convert, release pattern used by every getter below: all fields and strings
        /// are copied into managed objects before the release call, and the pointer is not read
        /// afterwards.
        /// </summary>
        public unsafe Metadata GetMetadata()
        {
            var ptr = _GetMetadata(m_sdk);
            var data = ConvertMetadata(ptr);
            _ReleaseMetadata(this.m_sdk, ptr);
            
            return data;
        }

        public int SceneCount()
        {
            return _SceneCount(this.m_sdk);
        }

        unsafe Scene ConvertScene(SdkScene* p_sdkScene)
        {
            Scene data = new Scene()
            {
                id = p_sdkScene->id,
                name = GetString(p_sdkScene->name),
                root_ids = new int[p_sdkScene->root_count],
            };
            // Copies root_count ints from native memory into the array just allocated at that
            // length.
            Marshal.Copy(p_sdkScene->root_ids, data.root_ids, 0, p_sdkScene->root_count);
            return data;
        }

        public unsafe Scene GetScene(int p_id)
        {
            var ptr = _GetScene(m_sdk, p_id);
            var data = ConvertScene(ptr);
            _ReleaseScene(m_sdk, ptr);
            return data;
        }

        public int NodeCount()
        {
            return _NodeCount(this.m_sdk);
        }

        /// <summary>
        /// Copies id, name, parent and mesh id unchanged, reorders the stored rotation into Unity's
        /// x, y, z, w order, and copies the child id list.
        /// </summary>
        unsafe Node ConvertNode(SdkNode* p_sdkNode)
        {
            Node data = new Node()
            {
                id = p_sdkNode->id,
                name = GetString(p_sdkNode->name),
                parent_id = p_sdkNode->parent_id,
                children_ids = new int[p_sdkNode->children_count],
                local_position =
                    new Vector3(p_sdkNode->local_position_x, p_sdkNode->local_position_y, p_sdkNode->local_position_z),
                local_rotation = new Quaternion(p_sdkNode->local_rotation_x, p_sdkNode->local_rotation_y,
                    p_sdkNode->local_rotation_z, p_sdkNode->local_rotation_w),
                local_scale =
                    new Vector3(p_sdkNode->local_scale_x, p_sdkNode->local_scale_y, p_sdkNode->local_scale_z),
                mesh_id = p_sdkNode->mesh_id,
            };
            // Fills the children_ids array allocated above with exactly children_count entries.
            Marshal.Copy(p_sdkNode->children_ids, data.children_ids, 0, p_sdkNode->children_count);
            return data;
        }
        
        public unsafe Node GetNode(int p_id)
        {
            var ptr = _GetNode(m_sdk, p_id);
            var data = ConvertNode(ptr);
            _ReleaseNode(m_sdk, ptr);
            return data;
        }
        
        /// <summary>
        /// Always triangle topology with baseVertex 0, so submesh indices address the mesh's shared
        /// vertex buffer directly; bounds come from the native min and max corners.
        /// </summary>
        unsafe SubMeshDescriptor ConvertSubmesh(SdkSubmesh* p_sdkSubmesh)
        {
            return new SubMeshDescriptor()
            {
                topology = MeshTopology.Triangles,
                indexStart = p_sdkSubmesh->index_start,
                indexCount = p_sdkSubmesh->index_count,
                firstVertex = p_sdkSubmesh->vertex_start,
                vertexCount = p_sdkSubmesh->vertex_count,
                baseVertex = 0,
                bounds = new Bounds()
                {
                    min = new Vector3(p_sdkSubmesh->min_x, p_sdkSubmesh->min_y, p_sdkSubmesh->min_z),
                    max = new Vector3(p_sdkSubmesh->max_x, p_sdkSubmesh->max_y, p_sdkSubmesh->max_z)
                }
            };
        }

        public int MaterialCount()
        {
            return _MaterialCount(this.m_sdk);
        }

        /// <summary>
        /// alpha_mode is cast by number, so an out-of-range value becomes an unnamed enum value
        /// rather than an error.
        /// </summary>
        unsafe Material ConvertMaterial(SdkMaterial* p_sdkMaterial)
        {
            return new Material()
            {
                id = p_sdkMaterial->id,
                name = GetString(p_sdkMaterial->name),
                base_color = new Color(p_sdkMaterial->base_color_r, p_sdkMaterial->base_color_g,
                    p_sdkMaterial->base_color_b, p_sdkMaterial->base_color_a),
                base_texture_id = p_sdkMaterial->base_texture_id,
                normal_texture_id = p_sdkMaterial->normal_texture_id,
                normal_texture_scale = p_sdkMaterial->normal_texture_scale,
                metallic_factor = p_sdkMaterial->metallic_factor,
                smoothness_factor = p_sdkMaterial->smoothness_factor,
                alpha_mode = (Material.AlphaMode)p_sdkMaterial->alpha_mode,
                alpha_cutoff = p_sdkMaterial->alpha_cutoff,
            };
        }

        public unsafe Material GetMaterial(int p_id)
        {
            var ptr = _GetMaterial(m_sdk, p_id);
            var data = ConvertMaterial(ptr);
            _ReleaseMaterial(m_sdk, ptr);
            return data;
        }

        public int TextureCount()
        {
            return _TextureCount(this.m_sdk);
        }

        /// <summary>
        /// Bytes per pixel follow the format: for a 256 by 128 RGB24 image, 256 * 128 = 32768
        /// pixels times 3 gives 98304 bytes.
        /// </summary>
        unsafe int GetTextureByteSize(SdkTexture* p_sdkTexture)
        {
            int byteSize = p_sdkTexture->width * p_sdkTexture->height;
            switch ((SdkTexture.Format)p_sdkTexture->format)
            {
                case SdkTexture.Format.R8:
                    break;

                case SdkTexture.Format.RG16:
                    byteSize *= 2;
                    break;

                case SdkTexture.Format.RGB24:
                    byteSize *= 3;
                    break;

                case SdkTexture.Format.RGBA32:
                    byteSize *= 4;
                    break;

                // None and unknown formats report zero bytes.
                default:
                    byteSize = 0;
                    break;
            }

            return byteSize;
        }

        /// <summary>
        /// Maps the native format one to one onto Unity's TextureFormat; anything else throws
        /// InvalidCastException.
        /// </summary>
        unsafe TextureFormat ConvertTextureFormat(SdkTexture* p_sdkTexture)
        {
            switch ((SdkTexture.Format)p_sdkTexture->format)
            {
                case SdkTexture.Format.R8:
                    return TextureFormat.R8;

                case SdkTexture.Format.RG16:
                    return TextureFormat.RG16;

                case SdkTexture.Format.RGB24:
                    return TextureFormat.RGB24;

                case SdkTexture.Format.RGBA32:
                    return TextureFormat.RGBA32;

                default:
                    throw new InvalidCastException();
            }
        }

        unsafe TextureWrapMode ConvertTextureWrapMode(SdkTexture* p_sdkTexture)
        {
            switch ((SdkTexture.WrapMode)p_sdkTexture->warp_mode)
            {
                case SdkTexture.WrapMode.Clamp:
                    return TextureWrapMode.Clamp;

                case SdkTexture.WrapMode.Mirror:
                    return TextureWrapMode.Mirror;

                case SdkTexture.WrapMode.Repeat:
                    return TextureWrapMode.Repeat;

                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Nearest maps to point sampling and linear to bilinear; other values throw
        /// InvalidCastException.
        /// </summary>
        unsafe FilterMode ConvertTextureFilterMode(SdkTexture* p_sdkTexture)
        {
            switch ((SdkTexture.FilterMode)p_sdkTexture->filter_mode)
            {
                case SdkTexture.FilterMode.Nearest:
                    return FilterMode.Point;

                case SdkTexture.FilterMode.Linear:
                    return FilterMode.Bilinear;

                default:
                    throw new InvalidCastException();
            }
        }
        
        unsafe Texture2D ConvertTexture(SdkTexture* p_sdkTexture)
        {
            // A texture without a format produces no Texture2D, and GetTexture then returns null.
            if (p_sdkTexture->format == (int)SdkTexture.Format.None)
                return null;
            // Created without a mip chain, so only mip level 0 is filled later.
            var texture = new Texture2D(p_sdkTexture->width, p_sdkTexture->height,
                ConvertTextureFormat(p_sdkTexture), false, (p_sdkTexture->is_linear > 0));
            texture.name = GetString(p_sdkTexture->name);
            texture.wrapMode = ConvertTextureWrapMode(p_sdkTexture);
            texture.filterMode = ConvertTextureFilterMode(p_sdkTexture);
            return texture;
        }

        public unsafe Texture2D GetTexture(int p_id)
        {
            var ptr = _GetTexture(m_sdk, p_id);
            var data = ConvertTexture(ptr);
            // Uses Unity's object truthiness, which is false for a null reference; the native
            // texture is still released on this early return.
            if (!data)
            {
                _ReleaseTexture(m_sdk, ptr);
                return null;
            }
            
            // Sized by GetTextureByteSize so it matches what SetPixelData expects for mip 0 of
            // this width, height and format.
            var rawBuffer = new NativeArray<byte>(GetTextureByteSize(ptr), Allocator.Temp);
            _GetTextureData(m_sdk, ptr, rawBuffer.GetUnsafePtr());
            // SetPixelData copies the bytes into the texture, and Apply then uploads them; the
            // native texture is released in between, once its data is no longer needed.
            data.SetPixelData(rawBuffer, 0);
            _ReleaseTexture(m_sdk, ptr);
            data.Apply();
            
            return data;
        }

        public int MeshCount()
        {
            return _MeshCount(m_sdk);
        }

        /// <summary>
        /// All attributes share stream 0, making one interleaved vertex buffer. They are added in
        /// the order Unity requires: position, normal, tangent, color, then texture coordinates.
        /// With normals and one UV set the stride is 12 + 12 + 8 = 32 bytes.
        /// </summary>
        unsafe VertexAttributeDescriptor[] GetMeshLayout(SdkMesh* p_sdkMesh)
        {
            var layout = new System.Collections.Generic.List<VertexAttributeDescriptor>();
            layout.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0));
            if (p_sdkMesh->has_normals)
                layout.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0));
            if (p_sdkMesh->has_tangents)
                layout.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, 0));
            if (p_sdkMesh->has_colors)
                layout.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, 0));
            // UV channel i becomes TexCoord0 + i, which matches the channel index GetMesh passes
            // to _GetMeshUvs.
            for (int i = 0; i < p_sdkMesh->uv_count; i++)
                layout.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32,
                    2, 0));
            return layout.ToArray();
        }

        /// <summary>
        /// Builds a Unity mesh by having native code write each attribute straight into a writable
        /// MeshData buffer. It then fills 32-bit indices, sets submeshes from native ranges, and
        /// applies the data to the mesh. Missing normals and tangents are recalculated, and the
        /// native material id list is copied to p_materialIds. Every Profiler.BeginSample has a
        /// matching EndSample.
        /// </summary>
        public unsafe Mesh GetMesh(int p_id, out int[] p_materialIds)
        {
            Profiler.BeginSample("_GetMesh");
            var ptr = _GetMesh(m_sdk, p_id);
            Profiler.EndSample();
            Mesh data = new Mesh()
            {
                name = GetString(ptr->name),
            };

            // Reserves one writable mesh slot, which ApplyAndDisposeWritableMeshData later writes
            // into data and disposes.
            var meshDataArray = Mesh.AllocateWritableMeshData(1);
            var meshData = meshDataArray[0];
            var layout = GetMeshLayout(ptr);
            // Sizes the vertex buffer for vertex_count vertices using the layout from
            // GetMeshLayout, so the offsets and stride read next follow that layout.
            meshData.SetVertexBufferParams(ptr->vertex_count, layout);

            var vbuffer = meshData.GetVertexData<byte>(0);
            var vbufferMemory = vbuffer.GetUnsafePtr();
            // Byte size of one interleaved vertex. For a layout of position, normal and one UV,
            // position sits at offset 0, the normal at 12 and UV0 at 24, with a stride of 32.
            var stride = meshData.GetVertexBufferStride(0);
            Profiler.BeginSample("_GetMeshVertices");
            var positionOffset = meshData.GetVertexAttributeOffset(VertexAttribute.Position);
            // Offsets are looked up per attribute rather than computed, so the native writes
            // follow whatever layout was actually set.
            _GetMeshVertices(m_sdk, ptr, vbufferMemory, positionOffset, stride);
            Profiler.EndSample();
            if (ptr->has_normals)
            {
                Profiler.BeginSample("_GetMeshNormals");
                var normalsOffset = meshData.GetVertexAttributeOffset(VertexAttribute.Normal);
                _GetMeshNormals(m_sdk, ptr, vbufferMemory, normalsOffset, stride);
                Profiler.EndSample();
            }

            if (ptr->has_tangents)
            {
                Profiler.BeginSample("_GetMeshTangents");
                var tangentsOffset = meshData.GetVertexAttributeOffset(VertexAttribute.Tangent);
                _GetMeshTangents(m_sdk, ptr, vbufferMemory, tangentsOffset, stride);
                Profiler.EndSample();
            }

            for (int i = 0; i < ptr->uv_count; i++)
            {
                Profiler.BeginSample("_GetMeshUvs");
                var uvOffset = meshData.GetVertexAttributeOffset(VertexAttribute.TexCoord0 + i);
                _GetMeshUvs(m_sdk, ptr, i, vbufferMemory, uvOffset, stride);
                Profiler.EndSample();
            }

            if (ptr->has_colors)
            {
                Profiler.BeginSample("_GetMeshColors");
                var colorOffset = meshData.GetVertexAttributeOffset(VertexAttribute.Color);
                _GetMeshColors(m_sdk, ptr, vbufferMemory, colorOffset, stride);
                Profiler.EndSample();
            }

            // Always 32-bit indices, so index_count values can reference more than 65535 vertices.
            meshData.SetIndexBufferParams(ptr->index_count, IndexFormat.UInt32);
            Profiler.BeginSample("_GetMeshIndices");
            var ibuffer = meshData.GetIndexData<UInt32>();
            var ibufferMemory = ibuffer.GetUnsafePtr();
            _GetMeshIndices(m_sdk, ptr, ibufferMemory);
            Profiler.EndSample();

            // subMeshCount must be set before SetSubMesh is called for each index below it.
            meshData.subMeshCount = ptr->submesh_count;

            for (int i = 0; i < ptr->submesh_count; i++)
            {
                Profiler.BeginSample("_GetSubmesh");
                var sm = _GetSubmesh(m_sdk, ptr, i, true);
                var submesh = ConvertSubmesh(sm);
                // Bounds come precomputed from native code and index validation is skipped, so the
                // native ranges are taken as given.
                meshData.SetSubMesh(i, submesh,
                    MeshUpdateFlags.DontRecalculateBounds |
                    MeshUpdateFlags.DontValidateIndices);
                _ReleaseSubmesh(m_sdk, sm);
                Profiler.EndSample();
            }

            Profiler.BeginSample("ApplyAndDisposeWritableMeshData");
            // Transfers the written data to the Mesh and disposes meshDataArray; vbuffer and
            // ibuffer must not be touched after this.
            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, data, MeshUpdateFlags.Default);
            Profiler.EndSample();
            
            // Normals are rebuilt before tangents because Unity derives tangents from the normals
            // and UVs.
            if (!ptr->has_normals)
                data.RecalculateNormals();
            if (!ptr->has_tangents)
                data.RecalculateTangents();
            // Recomputes whole-mesh bounds from the final vertex positions after the data has been
            // applied.
            data.RecalculateBounds();
            // The material id list is copied while ptr is still valid, before _ReleaseMesh,
            // because material_ids points into native memory.
            p_materialIds = new int[ptr->material_count];
            Marshal.Copy(ptr->material_ids, p_materialIds, 0, ptr->material_count);

            _ReleaseMesh(m_sdk, ptr);

            return data;
        }

        /// <summary>
        /// These four setters forward import options to the native handle and return nothing, so
        /// the outcome is not visible here.
        /// </summary>
        public void SetScaleFactor(double p_scaleFactor)
        {
            _ScaleFactor(m_sdk, p_scaleFactor);
        }

        public void SetYUpAxis(bool p_isYUp)
        {
            _SetYUpAxis(m_sdk, p_isYUp);
        }

        public void OptimizeMeshMergeMaterials(bool p_flag)
        {
            _OptimizeMeshMergeMaterials(m_sdk, p_flag);
        }

        public void OptimizeMeshWeldVertices(bool p_flag)
        {
            _OptimizeMeshWeldVertices(m_sdk, p_flag);
        }
    }
}
