// GARTATRO.CadEx.ApplicationFramework: the alternative importer for FBX files, over the native
// importer wrapped by GARTATRO.FbxImporter.Sdk: nodes become GameObjects with their local
// transforms, meshes get Unity materials from the file's materials and textures.
using System;
using System.Collections.Generic;
using System.Threading;
using GARTATRO.CadEx.Data;
using GARTATRO.CadEx.Exception;
using GARTATRO.FbxImporter;
using UnityEngine;

namespace GARTATRO.CadEx.ApplicationFramework
{
    /// <summary>
    /// Import only starts the native load. The result arrives through the SDK's OnEnd callback,
    /// which hands that SDK to End, where GameObjects are built and the SDK is disposed.
    /// </summary>
    public class FbxModelImporter : IModelImporter
    {
        private Sdk m_sdk;
        private ImportData m_data;
        private SynchronizationContext m_context;
        /// <summary>
        /// The event is private, so only TrackProgress adds handlers to it. It relays the SDK's
        /// progress multiplied by 100.
        /// </summary>
        private event Action<float> ProgressUpdated;

        public event Action<ImportResult> ImportSucceed;
        public event Action<ExceptionResponse> ImportFailed;

        public bool IsZup { get; set; }
        /// <summary>FBX files hold meshes; no meshing quality applies.</summary>
        public MeshQuality MeshQuality { get; set; }
        public bool MergeTriangleSets { get; set; }
        public bool MergeVertices { get; set; }
        public bool UsePolyRepresentation { get; set; }
        public bool CreateLODs { get; set; }
        public bool ReadProperties { get; set; }
        public bool SubprocessMode { get; set; }
        public Shader ModelShader { get; set; }
        /// <summary>
        /// The scale factor defaults to 1 and is passed to the SDK at every Import.
        /// </summary>
        public float ScaleFactor { get; set; } = 1f;
        /// <summary>The FBX importer reads no properties.</summary>
        public Dictionary<int, PropertiesData> Properties { get; } = new Dictionary<int, PropertiesData>();
        /// <summary>
        /// The pattern list is fixed, so this importer offers only fbx.
        /// </summary>
        public string[] SupportedFormats { get; } = { "*.fbx" };

        public void TrackProgress(Action<float> p_progressHandler)
        {
            if (p_progressHandler != null) ProgressUpdated += p_progressHandler;
        }

        /// <summary>
        /// Starts the native load; the objects are built when it ends, on the synchronization
        /// context of the calling thread when it has one.
        /// </summary>
        public void Import(string p_filepath, ImportData p_data)
        {
            m_data = p_data;
            // The context is captured per import. On Unity's main thread this is Unity's
            // synchronization context, so End, which creates GameObjects and materials, is posted
            // back to that thread.
            m_context = SynchronizationContext.Current;
            m_sdk = new Sdk(Sdk.Format.FBX, p_filepath);
            m_sdk.SetScaleFactor(ScaleFactor);
            // The SDK is asked about Y-up, so the flag is inverted: IsZup false requests Y-up.
            m_sdk.SetYUpAxis(!IsZup);
            m_sdk.OptimizeMeshMergeMaterials(MergeTriangleSets);
            m_sdk.OptimizeMeshWeldVertices(MergeVertices);
            // A progress of 0.25 from the SDK reaches handlers as 25.
            m_sdk.OnProgress += p_progress => ProgressUpdated?.Invoke(100f * p_progress);
            // The local copy ties the callback to this SDK instance, even if a later Import
            // replaces m_sdk before this one ends.
            var l_sdk = m_sdk;
            m_sdk.OnEnd += p_result =>
            {
                // Without a context, for example when Import runs on a worker thread, End runs on
                // whichever thread raised OnEnd.
                if (m_context != null) m_context.Post(_ => End(l_sdk, p_result), null);
                else End(l_sdk, p_result);
            };
            try
            {
                m_sdk.Load();
            }
            catch (System.Exception l_exception)
            {
                // A load that throws is reported at once and its SDK is disposed. m_sdk is
                // cleared, so CancelImport then does nothing.
                m_sdk.Dispose();
                m_sdk = null;
                ImportFailed?.Invoke(new ExceptionResponse(l_exception.Message));
            }
        }

        public void CancelImport()
        {
            // The null-conditional call means cancelling with no import in progress does nothing.
            m_sdk?.Cancel();
        }

        private void End(Sdk p_sdk, SdkResult p_result)
        {
            // The field is cleared only when it still refers to this SDK, so ending an older
            // import does not drop a newer one that is still loading.
            if (m_sdk == p_sdk) m_sdk = null;
            try
            {
                // The finally block disposes the SDK only after Build has read everything from it.
                // It also runs when Build or an event handler throws.
                if (p_result == SdkResult.SUCCEED)
                    ImportSucceed?.Invoke(new ImportResult(m_data) { model = Build(p_sdk) });
                else
                    ImportFailed?.Invoke(new ExceptionResponse(p_result == SdkResult.CANCELED ? "Import canceled" : $"FBX importer can't read file {p_sdk.FileName}"));
            }
            finally
            {
                p_sdk.Dispose();
            }
        }

        private GameObject Build(Sdk p_sdk)
        {
            var l_root = new GameObject(p_sdk.FileName);

            var l_textures = new Dictionary<int, Texture2D>();
            // Materials are built first so that meshes can refer to them by index. Each one uses
            // ModelShader or, when that is not set, the Standard shader.
            var l_materials = new UnityEngine.Material[p_sdk.MaterialCount()];
            for (int i = 0; i < l_materials.Length; i++)
            {
                var l_data = p_sdk.GetMaterial(i);
                var l_material = new UnityEngine.Material(ModelShader != null ? ModelShader : Shader.Find("Standard"))
                {
                    name = l_data.name,
                    color = l_data.base_color
                };
                if (l_data.base_texture_id >= 0)
                {
                    // Textures are cached by id, so materials that share a texture share one
                    // Texture2D. A null result is cached too and not requested again.
                    if (!l_textures.TryGetValue(l_data.base_texture_id, out var l_texture))
                        l_textures[l_data.base_texture_id] = l_texture = p_sdk.GetTexture(l_data.base_texture_id);
                    if (l_texture != null) l_material.mainTexture = l_texture;
                }
                l_materials[i] = l_material;
            }

            var l_meshes = new Mesh[p_sdk.MeshCount()];
            var l_meshMaterials = new UnityEngine.Material[l_meshes.Length][];
            for (int i = 0; i < l_meshes.Length; i++)
            {
                l_meshes[i] = p_sdk.GetMesh(i, out int[] l_ids);
                // Material ids outside the material array become null entries in the renderer's
                // material list.
                l_meshMaterials[i] = Array.ConvertAll(l_ids, id => id >= 0 && id < l_materials.Length ? l_materials[id] : null);
            }

            // There are two passes: every GameObject is created first, so a node can be parented
            // to one that comes later in the list.
            var l_nodes = new Node[p_sdk.NodeCount()];
            var l_objects = new GameObject[l_nodes.Length];
            for (int i = 0; i < l_nodes.Length; i++)
            {
                l_nodes[i] = p_sdk.GetNode(i);
                l_objects[i] = new GameObject(l_nodes[i].name);
            }
            for (int i = 0; i < l_nodes.Length; i++)
            {
                var l_node = l_nodes[i];
                var l_transform = l_objects[i].transform;
                // worldPositionStays false keeps the node's transform local to its parent. Nodes
                // with a negative parent id hang directly from the root object named after the
                // file.
                l_transform.SetParent(l_node.parent_id >= 0 ? l_objects[l_node.parent_id].transform : l_root.transform, false);
                l_transform.localPosition = l_node.local_position;
                l_transform.localRotation = l_node.local_rotation;
                l_transform.localScale = l_node.local_scale;
                if (l_node.mesh_id >= 0)
                {
                    // Nodes with the same mesh id share one Mesh through sharedMesh, and one
                    // material array through sharedMaterials.
                    l_objects[i].AddComponent<MeshFilter>().sharedMesh = l_meshes[l_node.mesh_id];
                    l_objects[i].AddComponent<MeshRenderer>().sharedMaterials = l_meshMaterials[l_node.mesh_id];
                }
            }
            return l_root;
        }
    }
}
