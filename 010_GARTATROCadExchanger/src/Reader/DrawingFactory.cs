/*
 * Builds a Unity GameObject from the drawing in a CAD model in two phases run by a
 * BackgroundWorker. The work step walks every layer of the drawing with one DrawingLayerCreator,
 * tied to the first view of the first sheet, and collects per-layer mesh data grouped by color
 * plus per-layer text data into two dictionaries. The completion step turns that data into Unity
 * meshes, TextMeshPro-generated text meshes and child objects under one parent. The phases share
 * state only through fields, and Unity objects are created only in the completion step. That step
 * checks cancellation first, then a failure already reported by the work step, then empty results,
 * before building anything.
 */
using cadex;

using GARTATRO.CadEx.Exception;
using GARTATRO.CadExchanger.Visitor;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using TMPro;

using UnityEngine;

namespace GARTATRO.CadExchanger.Reader
{
    using static GARTATRO.Tools.ApplyTransform;

    /// <summary>
    /// Create a Unity gameobject from a drawing
    /// </summary>
    public class DrawingFactory
    {
        /// <summary>
        /// On creation canceled
        /// </summary>
        public delegate void CreationCanceledHandler();

        /// <summary>
        /// On creation completed
        /// </summary>
        /// <param name="p_drawing">The created drawing gameobject</param>
        public delegate void CreationCompletedHandler(GameObject p_drawing);

        /// <summary>
        /// On creation failed
        /// </summary>
        /// <param name="p_response">The exception response</param>
        public delegate void CreationFailedHandler(ExceptionResponse p_response);

        /// <summary>
        /// Polled for cancellation before parsing, between layers and again at completion.
        /// </summary>
        private readonly Base_ProgressStatus m_progressStatus;
        /// <summary>
        /// Parent scope created in the constructor, given one step per drawing layer in CreateAsync
        /// and disposed at the start of CreateDrawing; each parsed layer opens a child scope of one
        /// step on it.
        /// </summary>
        private readonly Base_ProgressScope m_progressScope;
        private readonly ModelData_Model m_model;
        /// <summary>
        /// Handed only to DrawingLayerCreator; the meshes and texts built here are not scaled
        /// again.
        /// </summary>
        private readonly float m_scaleFactor;

        /// <summary>
        /// Name of the parent GameObject, taken from each CreateAsync call.
        /// </summary>
        private string m_name;

        private CreationCompletedHandler m_completedCallback;
        private CreationFailedHandler m_failedCallback;
        private CreationCanceledHandler m_canceledCallback;

        /// <summary>
        /// Set when ParseDrawing has already invoked the failed callback, so CreateDrawing returns
        /// without a second report; reset by every CreateAsync.
        /// </summary>
        private bool m_parseFailed;

        // Contains meshes for each layer
        private Dictionary<string, Dictionary<Color, DrawingLayerCreator.SimpleMesh>> m_meshesData;
        /// <summary>
        /// Text data per layer name, filled alongside m_meshesData; a layer gets an entry only when
        /// the layer creator reports texts for it.
        /// </summary>
        private Dictionary<string, List<DrawingTextData>> m_textsData;

        /// <summary>
        /// DrawingFactory constructor
        /// </summary>
        /// <param name="p_model">The model containing the drawing</param>
        /// <param name="p_progressStatus">The drawing progress</param>
        /// <param name="p_scaleFactor">The factor to change drawing scale to m</param>
        public DrawingFactory(
            ModelData_Model p_model,
            Base_ProgressStatus p_progressStatus,
            float p_scaleFactor)
        {
            m_model = p_model;

            m_progressStatus = p_progressStatus;
            m_progressScope = new Base_ProgressScope(p_progressStatus, -1);

            m_scaleFactor = p_scaleFactor;
        }

        /// <summary>
        /// Create a drawing object asynchronously
        /// </summary>
        /// <param name="p_name">The game object name</param>
        /// <param name="p_completedCallback">On completed</param>
        /// <param name="p_failedCallback">On failed</param>
        /// <param name="p_canceledHandler">On canceled</param>
        public void CreateAsync(
            string p_name,
            CreationCompletedHandler p_completedCallback,
            CreationFailedHandler p_failedCallback,
            CreationCanceledHandler p_canceledHandler)
        {
            m_name = p_name;

            m_completedCallback = p_completedCallback;
            m_failedCallback = p_failedCallback;
            m_canceledCallback = p_canceledHandler;
            m_parseFailed = false;

            // Checked on the calling thread so a model without a drawing fails at once, without
            // starting a worker.
            var drawing = m_model.Drawing();
            if (drawing is null)
            {
                m_failedCallback?.Invoke(new ExceptionResponse("No drawing found in model"));
                return;
            }

            // Each drawing layer counts as one step of the progress range.
            m_progressScope.SetRange(0, drawing.NumberOfLayers());

            // ParseDrawing runs as DoWork on a worker thread and touches no Unity objects;
            // CreateDrawing runs on RunWorkerCompleted and does all the Unity object creation.
            var worker = new BackgroundWorker();
            worker.DoWork += ParseDrawing;
            worker.RunWorkerCompleted += CreateDrawing;

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Visit and parse each element of the drawing
        /// </summary>
        /// <param name="p_sender">Event sender</param>
        /// <param name="p_args">Event arguments</param>
        private void ParseDrawing(
            object p_sender,
            object p_args)
        {
            // A cancel before parsing clears the mesh data so nothing is created later; the
            // canceled callback fires from the completion step.
            if (m_progressStatus.WasCanceled())
            {
                m_meshesData = null;
                return;
            }

            var drawing = m_model.Drawing();
            if (drawing is null)
            {
                m_meshesData = null;
                return;
            }

            // Only this first view of the first sheet feeds the layer creator, while the layers
            // iterated below come from the whole drawing.
            var mainDrawingView = GetMainDrawingView(drawing);
            if (mainDrawingView is null)
            {
                // A missing drawing or view leaves no mesh data, which CreateDrawing then treats
                // like an empty drawing.
                m_meshesData = null;
                return;
            }

            try
            {
                // One creator serves all layers; its progress scope and current color are reset
                // before each layer is visited.
                var drawingLayerCreator = new DrawingLayerCreator(mainDrawingView, m_scaleFactor);

                var layerIter = new ModelData_Drawing.LayerIterator(drawing);

                // Both dictionaries are rebuilt here so data from an earlier parse is not kept.
                m_meshesData = new Dictionary<string, Dictionary<Color, DrawingLayerCreator.SimpleMesh>>();
                m_textsData = new Dictionary<string, List<DrawingTextData>>();

                while (layerIter.HasNext())
                {
                    // A cancel is noticed only between layers, so the layer being visited always
                    // finishes first.
                    if (m_progressStatus.WasCanceled())
                    {
                        m_meshesData = null;
                        return;
                    }

                    // Closing this one-step child scope after each layer advances the parent range
                    // by one of its NumberOfLayers steps.
                    using (var progress = new Base_ProgressScope(m_progressScope, 1))
                    {
                        var drawingLayer = layerIter.Next();

                        drawingLayerCreator.SetProgressScope(progress, drawingLayer);

                        var layerColor = drawingLayer.Appearance().GenericColor().Value();

                        // The layer's generic color is set on the creator before Accept so
                        // geometry visited in this layer starts from that color.
                        drawingLayerCreator.CurrentLayerColor = new Color(layerColor.R(), layerColor.G(), layerColor.B(), layerColor.A());

                        drawingLayer.Accept(drawingLayerCreator);

                        var layerName = drawingLayer.Name().ToString();

                        if (drawingLayerCreator.TryGetMeshesData(out var simpleMeshes))
                        {
                            // Dictionary.Add throws on a layer name already present; that
                            // exception is caught below and reported as a parse failure.
                            m_meshesData.Add(layerName, simpleMeshes);
                        }
                        if (drawingLayerCreator.TryGetTextsData(out var texts))
                        {
                            m_textsData.Add(layerName, texts);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure reported here is marked so the completion step reports nothing more.
                m_parseFailed = true;
                m_failedCallback?.Invoke(new ExceptionResponse(e.Message));
            }
        }

        /// <summary>
        /// Create the game object with all the elements as childs
        /// </summary>
        /// <param name="p_sender">Event sender</param>
        /// <param name="p_args">Event arguments</param>
        private void CreateDrawing(
            object p_sender,
            object p_args)
        {
            // Disposed first so the progress range is closed whatever the outcome below.
            m_progressScope.Dispose();

            if (m_progressStatus.WasCanceled())
            {
                // Cancellation wins over every other outcome, even when parsing had already
                // failed.
                m_canceledCallback?.Invoke();
                return;
            }

            if (m_parseFailed)
            {
                return;
            }

            // Fails only when both meshes and texts are empty, so a drawing with only geometry or
            // only text still builds.
            if ((m_meshesData is null || m_meshesData.Count == 0) && (m_textsData is null || m_textsData.Count == 0))
            {
                m_failedCallback?.Invoke(new ExceptionResponse("No drawing found in model"));
                return;
            }

            try
            {
                var layersMeshData = new Dictionary<string, (Mesh mesh, List<Material> materials)>();

                // Each layer's color groups become one Unity mesh with one material per color.
                foreach ((string layerName, Dictionary<Color, DrawingLayerCreator.SimpleMesh> layerMeshData) in m_meshesData)
                {
                    layersMeshData.Add(layerName, CreateUnityMesh(layerMeshData));
                }

                // The parent is handed to the completed callback only after all its children are
                // built; any exception goes to the failed callback instead.
                var parent = CreateGo(layersMeshData);

                m_completedCallback?.Invoke(parent);
            }
            catch (Exception e)
            {
                m_failedCallback?.Invoke(new ExceptionResponse(e.Message));
            }
        }

        /// <summary>
        /// Merges a layer's color groups into one mesh with one submesh and material per color, in
        /// dictionary order. For example, a red group of 4 vertices and 6 indices followed by a
        /// blue group of 3 vertices and 3 indices gives 7 vertices, indices 0 to 5 for red and 4,
        /// 5, 6 for blue, submesh 0 covering index range 0 to 6 and submesh 1 covering 6 to 9.
        /// </summary>
        private (Mesh, List<Material>) CreateUnityMesh(Dictionary<Color, DrawingLayerCreator.SimpleMesh> p_data)
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            var subMeshesIndices = new List<int[]>();
            var materials = new List<Material>();

            foreach ((Color color, DrawingLayerCreator.SimpleMesh colorMeshData) in p_data)
            {
                // Each group's indices are local to its own vertices, so they are shifted by the
                // number of vertices already merged.
                int index = vertices.Count;

                vertices.AddRange(colorMeshData.Vertices);
                var meshIndices = new List<int>();
                foreach (int i in colorMeshData.Indices)
                {
                    meshIndices.Add(i + index);
                }
                subMeshesIndices.Add(meshIndices.ToArray());

                // Materials are added in the same order as the submeshes, so renderer material i
                // colors submesh i.
                var material = new Material(Shader.Find("Unlit/Color"));
                material.color = color;
                materials.Add(material);

                indices.AddRange(meshIndices);
            }

            var mesh = new Mesh();

            // 16-bit indices address at most 65535 vertices, so from 65536 vertices on the mesh
            // switches to 32-bit indices.
            mesh.indexFormat = vertices.Count >= 65536
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;

            mesh.SetVertices(vertices);
            // All triangles are first set as submesh 0, giving the mesh its full index buffer; the
            // submesh descriptors below then split that buffer per color.
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, calculateBounds: true);

            mesh.subMeshCount = p_data.Count;
            int subMeshIndexStart = 0;
            for (int i = 0; i < subMeshesIndices.Count; i++)
            {
                // Each descriptor starts where the previous one ended, so the ranges cover the
                // index buffer in order without overlap.
                mesh.SetSubMesh(i, new UnityEngine.Rendering.SubMeshDescriptor(subMeshIndexStart, subMeshesIndices[i].Length)
                {
                    firstVertex = subMeshesIndices[i][0]
                });

                subMeshIndexStart += subMeshesIndices[i].Length;
            }

            mesh.RecalculateBounds();

            return (mesh, materials);
        }

        /// <summary>
        /// Returns the first view of the first sheet, or null when the drawing has no sheet or that
        /// sheet has no view.
        /// </summary>
        private ModelData_DrawingView GetMainDrawingView(ModelData_Drawing p_drawing)
        {
            var sheetIter = new ModelData_Drawing.SheetIterator(p_drawing);

            ModelData_DrawingSheet sheet = null;
            ModelData_DrawingView drawingView = null;

            if (sheetIter.HasNext())
            {
                sheet = sheetIter.Next();
            }
            if (sheet is null)
            {
                return null;
            }

            var viewIter = new ModelData_DrawingSheet.ViewIterator(sheet);

            if (viewIter.HasNext())
            {
                drawingView = viewIter.Next();
            }
            if (drawingView is null)
            {
                return null;
            }

            return drawingView;
        }

        /// <summary>
        /// Builds the parent object, adds one text object per layer with texts, then one child per
        /// mesh layer, each recentered on its own bounds and given a box collider.
        /// </summary>
        private GameObject CreateGo(Dictionary<string, (Mesh mesh, List<Material> materials)> p_meshesData)
        {
            var parent = new GameObject(m_name);

            // Text objects are created and parented before the layer meshes, so they come first
            // among the parent's children.
            if (!(m_textsData is null) && m_textsData.Count > 0)
            {
                var textsObjects = CreateTextObjects(parent, m_textsData);
                foreach (var textGo in textsObjects)
                {
                    var meshFilter = textGo.GetComponent<MeshFilter>();
                    var meshRenderer = textGo.GetComponent<MeshRenderer>();
                    RecenterMesh(meshFilter, meshRenderer);

                    // Added after recentering so the collider is fitted to the recentered mesh
                    // around the object's new position.
                    textGo.AddComponent<BoxCollider>();
                }
            }

            foreach ((string layerName, var layerData) in p_meshesData)
            {
                var layerGo = new GameObject(layerName);

                var meshFilter = layerGo.AddComponent<MeshFilter>();
                meshFilter.mesh = layerData.mesh;

                var meshRenderer = layerGo.AddComponent<MeshRenderer>();
                meshRenderer.materials = layerData.materials.ToArray();

                RecenterMesh(meshFilter, meshRenderer);

                layerGo.AddComponent<BoxCollider>();

                // SetParent keeps world position by default, so the recentered layer stays where
                // its geometry was.
                layerGo.transform.SetParent(parent.transform);
            }

            return parent;
        }

        /// <summary>
        /// Moves a mesh's pivot to the center of its world bounds: the mesh is passed a translation
        /// by the negated center and the object is moved to that center, leaving the geometry in
        /// place in world space.
        /// </summary>
        private void RecenterMesh(
            MeshFilter p_filter,
            MeshRenderer p_renderer)
        {
            var position = p_renderer.bounds.center;

            ChangeMeshReferential(p_filter.sharedMesh, Matrix4x4.Translate(-position));

            p_renderer.gameObject.transform.position = position;
            p_renderer.ResetBounds();
        }

        private List<GameObject> CreateTextObjects(
            GameObject p_parent,
            Dictionary<string, List<DrawingTextData>> p_textsData)
        {
            // One temporary TextMeshPro component generates glyph geometry for every text and is
            // destroyed once all text meshes are copied out.
            var go = new GameObject("TempTextGenerator");
            var tmp = go.AddComponent<TextMeshPro>();
            tmp.enableAutoSizing = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;

            var textsObjects = new List<GameObject>();

            foreach ((string layerName, var textsData) in p_textsData)
            {
                var textObject = CreateTMPObjects(layerName, textsData, p_parent, tmp);
                // Layers with an empty text list return null and get no object.
                if (textObject != null)
                {
                    textsObjects.Add(textObject);
                }
            }

            UnityEngine.Object.DestroyImmediate(go);

            return textsObjects;
        }

        /// <summary>
        /// Builds one object per layer holding all its texts: each text is rendered by the shared
        /// TextMeshPro component, its geometry copied, laid flat, rotated and placed, then all
        /// texts are merged into one mesh with one submesh and material per text color.
        /// </summary>
        private GameObject CreateTMPObjects(string p_layerName, List<DrawingTextData> p_texts, GameObject p_parent, TextMeshPro p_tmpComponent)
        {
            if (p_texts.Count == 0) return null;

            string textsLayerName = p_layerName + "_Texts";
            var go = new GameObject(textsLayerName);

            var textMeshesByColor = new Dictionary<Color, List<CombineInstance>>();

            int vertexCount = 0;

            foreach (var text in p_texts)
            {
                p_tmpComponent.text = text.Text;
                p_tmpComponent.fontSize = text.FontSize * 12;

                // The first update only measures the rendered size, from which the anchor offset
                // is computed.
                p_tmpComponent.ForceMeshUpdate();

                // Bottom left to top right in local space of the text container
                var size = p_tmpComponent.GetRenderedValues();

                // Relative offset to the anchor of the text bounding box
                var relativeOffset = (GetAnchor(text.Justification) * 2 - Vector2.one) * (size / 2);

                // Relative offset turned with the text
                var offset = Quaternion.Euler(90, text.Rotation, 0) * new Vector3(relativeOffset.x, relativeOffset.y, 0);

                // Set the size of the container for rendering
                if (p_tmpComponent.transform is RectTransform container)
                {
                    container.sizeDelta = size;
                }

                // The mesh is regenerated after the container is resized, so the copied geometry
                // matches the measured size.
                p_tmpComponent.ForceMeshUpdate();

                // Geometry is copied from the component's first mesh info into a new mesh because
                // the component's buffers are rewritten for the next text.
                var meshInfo = p_tmpComponent.textInfo.meshInfo[0];

                var mesh = new Mesh();
                mesh.vertices = meshInfo.vertices;
                mesh.triangles = meshInfo.triangles;
                // Only the xy part of TextMeshPro's four-component UVs is kept.
                mesh.uv = meshInfo.uvs0.Select(p_vec4 => new Vector2(p_vec4.x, p_vec4.y)).ToArray();

                // Rotating 90 degrees about X lays the text's XY plane into the horizontal XZ
                // plane, then the text turns by its Rotation in degrees about Y, matching the
                // rotated offset.
                var rotationMatrix = Matrix4x4.Rotate(Quaternion.Euler(90, text.Rotation, 0));

                var tmpVertices = new Vector3[mesh.vertices.Length];

                for (int i = 0; i < tmpVertices.Length; i++)
                {
                    tmpVertices[i] = rotationMatrix.MultiplyPoint3x4(mesh.vertices[i]);
                }

                mesh.vertices = tmpVertices;

                // Translating by Position minus the rotated offset puts the justification anchor
                // on Position. For a rendered size of 10 by 4, TopRight gives anchor (1, 1) and
                // relative offset (5, 2), Center gives (0, 0) and BottomLeft gives (-5, -2).
                var ci = new CombineInstance
                {
                    mesh = mesh,
                    transform = Matrix4x4.Translate(text.Position - offset)
                };

                if (!textMeshesByColor.ContainsKey(text.Color))
                {
                    textMeshesByColor.Add(text.Color, new List<CombineInstance>());
                }

                textMeshesByColor[text.Color].Add(ci);

                // The summed vertex count of all texts decides the index format of the merged
                // mesh, with the same 65536 threshold as layer meshes.
                vertexCount += mesh.vertexCount;
            }

            var finalMesh = new Mesh();

            finalMesh.indexFormat = vertexCount >= 65536
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var materials = new List<Material>();
            var indicesPerMaterial = new List<int[]>();
            foreach ((Color color, var meshesByColor) in textMeshesByColor)
            {
                // Triangle indices of each text mesh are shifted by the vertices merged before it,
                // and the offset advances after every mesh.
                int vertexOffset = vertices.Count;
                var indices = new List<int>();
                foreach (var textMesh in meshesByColor)
                {
                    var mesh = textMesh.mesh;
                    var matrix = textMesh.transform;
                    foreach(var vertex in mesh.vertices)
                    {
                        vertices.Add(matrix.MultiplyPoint3x4(vertex));
                    }
                    // UVs are appended per mesh in the same order as its vertices, keeping both
                    // lists aligned.
                    uvs.AddRange(mesh.uv);

                    foreach(int triangle in mesh.triangles)
                    {
                        indices.Add(triangle + vertexOffset);
                    }
                    vertexOffset = vertices.Count;
                }
                // All texts of one color form one submesh, in dictionary order.
                indicesPerMaterial.Add(indices.ToArray());

                // Each color gets a copy of the font material with a distance-field shader and its
                // color, so the colors do not share one material.
                var material = new Material(p_tmpComponent.fontSharedMaterial);
                material.shader = Shader.Find("GARTATRO/TextMeshPro/Mobile/Distance Field");
                material.color = color;
                materials.Add(material);

            }

            finalMesh.SetVertices(vertices);
            finalMesh.SetUVs(0, uvs);
            // The submesh count is set before SetTriangles fills each submesh by index.
            finalMesh.subMeshCount = indicesPerMaterial.Count;

            for (int i = 0; i < indicesPerMaterial.Count; i++)
            {
                finalMesh.SetTriangles(indicesPerMaterial[i], i);
            }
            finalMesh.RecalculateBounds();
            finalMesh.RecalculateNormals();

            var meshFilter = go.AddComponent<MeshFilter>();
            meshFilter.mesh = finalMesh;

            var meshRenderer = go.AddComponent<MeshRenderer>();
            meshRenderer.materials = materials.ToArray();

            // Parented with world position kept so each text stays at the drawing coordinates it
            // was placed at.
            go.transform.SetParent(p_parent.transform, true); // position should be kept since it will be child of a recentered mesh

            return go;
        }

        /// <summary>
        /// Maps a justification to an anchor inside the text box: x is 0 for left, 0.5 for center
        /// and 1 for right, y is 1 for top, 0.5 for middle and 0 for bottom.
        /// </summary>
        private Vector2 GetAnchor(DrawingTextData.TextJustification p_justification)
        {
            switch (p_justification)
            {
                case DrawingTextData.TextJustification.TopLeft: return new Vector2(0.0f, 1.0f);
                case DrawingTextData.TextJustification.TopCenter: return new Vector2(0.5f, 1.0f);
                case DrawingTextData.TextJustification.TopRight: return new Vector2(1.0f, 1.0f);
                case DrawingTextData.TextJustification.Left: return new Vector2(0.0f, 0.5f);
                case DrawingTextData.TextJustification.Center: return new Vector2(0.5f, 0.5f);
                case DrawingTextData.TextJustification.Right: return new Vector2(1.0f, 0.5f);
                // Left, Center and Right return the same anchors as their Middle variants.
                case DrawingTextData.TextJustification.MiddleLeft: return new Vector2(0.0f, 0.5f);
                case DrawingTextData.TextJustification.MiddleCenter: return new Vector2(0.5f, 0.5f);
                case DrawingTextData.TextJustification.MiddleRight: return new Vector2(1.0f, 0.5f);
                case DrawingTextData.TextJustification.BottomLeft: return new Vector2(0.0f, 0.0f);
                case DrawingTextData.TextJustification.BottomCenter: return new Vector2(0.5f, 0.0f);
                case DrawingTextData.TextJustification.BottomRight: return new Vector2(1.0f, 0.0f);

                // Unlisted values fall back to the middle-left anchor.
                default: return new Vector2(0.0f, 0.5f);
            }
        }
    }
}
