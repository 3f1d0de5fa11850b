/*
 * Walks the elements of one drawing layer and turns them into coloured line geometry plus a list
 * of text records. The caller sets CurrentLayerColor, calls SetProgressScope with the layer, and
 * then lets the layer accept this visitor. Each Apply resolves the element's colour and gets the
 * mesh shared by that colour. It then appends sampled line segments, point markers, contour
 * closures or hatch lines to that mesh, while text goes into a separate list. Drawing X/Y
 * coordinates become Unity X/Z at height 0, scaled by m_scaleFactor. TryGetMeshesData and
 * TryGetTextsData hand the collected results over and empty the internal stores.
 */
namespace GARTATRO.CadExchanger.Visitor
{
    using System;
    using System.Collections.Generic;
    using cadex;
    using UnityEngine;

    public class DrawingLayerCreator : ModelData_DrawingElementVoidVisitor
    {
        /// <summary>
        /// Multiplied into m_scaleFactor in the constructor. Used unscaled, it is also the
        /// half-size of the point markers.
        /// </summary>
        private const float DEFAULT_SCALE = 0.001f;
        private const int UINT16 = 65536;
        private readonly ModelData_DrawingView m_view;
        /// <summary>
        /// One mesh per distinct colour. Elements of the same colour append into the same mesh, so
        /// the indices of any one element are offsets inside a shared list.
        /// </summary>
        private readonly Dictionary<Color, SimpleMesh> m_meshesData;
        private readonly List<DrawingTextData> m_texts;
        /// <summary>
        /// Parent for the per-element progress scopes opened by every Apply.
        /// </summary>
        private Base_ProgressScope m_progressScope;
        private readonly float m_scaleFactor;
        /// <summary>
        /// Index count of the shared mesh taken just before a contour's curves are appended.
        /// CloseContour reads the contour's first index from this position.
        /// </summary>
        private int m_contourIndexStart;

        /// <summary>
        /// Fallback colour for elements that have no appearance of their own in the view. It stays
        /// magenta until the caller sets it.
        /// </summary>
        public Color CurrentLayerColor { get; set; }

        public DrawingLayerCreator(ModelData_DrawingView p_view, float p_scaleFactor)
        {
            m_view = p_view;
            m_meshesData = new Dictionary<Color, SimpleMesh>();
            m_texts = new List<DrawingTextData>();
            // Example: p_scaleFactor 2 gives 0.002, so a drawing coordinate of 500 maps to 1.0.
            m_scaleFactor = DEFAULT_SCALE * p_scaleFactor;
            CurrentLayerColor = Color.magenta;
        }

        /// <summary>
        /// Lists the names of the six element kinds that have an Apply override in this class. Each
        /// call returns a new set.
        /// </summary>
        public static HashSet<string> GetImplementedTypes()
        {
            HashSet<string> l_set = new HashSet<string>();

            l_set.Add("DrawingCurveSet");
            l_set.Add("DrawingPointSet");
            l_set.Add("DrawingPiecewiseContour");
            l_set.Add("DrawingBandContour");
            l_set.Add("DrawingHatch");
            l_set.Add("DrawingText");

            return l_set;
        }

        /// <summary>
        /// Runs DrawingLayerCounter over the layer first, so the range equals its element count.
        /// Each Apply then opens a child scope of weight 1 under the stored scope, so this call
        /// must come before the layer is visited with this instance.
        /// </summary>
        public void SetProgressScope(Base_ProgressScope p_scope, ModelData_DrawingLayer p_layer)
        {
            m_progressScope = p_scope;
            DrawingLayerCounter l_counter = new DrawingLayerCounter();
            p_layer.Accept(l_counter);

            m_progressScope.SetRange(0, l_counter.ElementCount);
        }

        public override void Apply(ModelData_DrawingCurveSet p_element)
        {
            using (new Base_ProgressScope(m_progressScope, 1))
            {
                Color l_elementColor = GetElementColor(p_element);
                SimpleMesh l_mesh = GetOrCreateColorMesh(l_elementColor);

                // The Curve method is passed as a delegate, so ProcessCurveCollection can fetch
                // the curves by index without knowing the element type.
                ProcessCurveCollection(p_element.NumberOfCurves(), p_element.Curve, l_mesh);
            }
        }

        public override void Apply(ModelData_DrawingPointSet p_element)
        {
            using (new Base_ProgressScope(m_progressScope, 1))
            {
                Color l_elementColor = GetElementColor(p_element);
                SimpleMesh l_mesh = GetOrCreateColorMesh(l_elementColor);

                ProcessPointCollection(p_element.NumberOfPoints(), p_element.Point, l_mesh);
            }
        }

        public override void Apply(ModelData_DrawingPiecewiseContour p_element)
        {
            using (new Base_ProgressScope(m_progressScope, 1))
            {
                Color l_elementColor = GetElementColor(p_element);
                SimpleMesh l_mesh = GetOrCreateColorMesh(l_elementColor);
                // Recorded before any curve is appended, so CloseContour can find where this
                // contour starts in the shared per-colour index list.
                m_contourIndexStart = l_mesh.Indices.Count;

                ProcessCurveCollection(p_element.NumberOfCurves(), p_element.Curve, l_mesh);
                
                // Для замкнутых контуров добавляем линию, замыкающую контур
                if (p_element.IsClosed())
                {
                    CloseContour(l_mesh);
                }
            }
        }

        public override void Apply(ModelData_DrawingBandContour p_element)
        {
            using (new Base_ProgressScope(m_progressScope, 1))
            {
                Color l_elementColor = GetElementColor(p_element);
                SimpleMesh l_mesh = GetOrCreateColorMesh(l_elementColor);
                m_contourIndexStart = l_mesh.Indices.Count;

                ProcessCurveCollection(p_element.NumberOfCurves(), p_element.Curve, l_mesh);
                
                // Для замкнутых контуров добавляем линию, замыкающую контур
                if (p_element.IsClosed())
                {
                    CloseContour(l_mesh);
                }
            }
        }

        public override void Apply(ModelData_DrawingHatch p_element)
        {
            using (new Base_ProgressScope(m_progressScope, 1))
            {
                Color l_elementColor = GetElementColor(p_element);
                SimpleMesh l_mesh = GetOrCreateColorMesh(l_elementColor);

                ProcessHatch(p_element, l_mesh);
            }
        }

        public override void Apply(ModelData_DrawingText p_element)
        {
            using (new Base_ProgressScope(m_progressScope, 1))
            {
                Color l_elementColor = GetElementColor(p_element);
                ModelData_Point2d l_textOrigin = p_element.TextOrigin();
                // The origin goes through the same mapping as geometry, so the text sits in the
                // same X/Z plane at the same scale.
                Vector3 l_textPosition = ConvertPoint2dToVector3(l_textOrigin);
                
                ModelData_TextProperties l_textProps = p_element.TextProperties();
                DrawingTextData.TextJustification l_justification = ConvertJustification(l_textProps.Justification());
                
                // The font size is scaled like positions, so text keeps its size relative to the
                // lines. The rotation is stored with its sign flipped.
                DrawingTextData l_textData = new DrawingTextData
                {
                    Text = p_element.Text().ToString(),
                    Position = l_textPosition,
                    FontSize = (float)p_element.FontSize() * m_scaleFactor,
                    Color = l_elementColor,
                    Rotation = -(float)l_textProps.Rotation(),
                    Justification = l_justification
                };
                
                m_texts.Add(l_textData);
            }
        }

        private Color GetElementColor(ModelData_DrawingElement p_element)
        {
            // Uses the view's generic appearance colour when the view has an appearance for this
            // element, otherwise CurrentLayerColor. The three-component Unity constructor gives
            // alpha 1. The result is used as a dictionary key, so only exactly equal components
            // share a mesh.
            Color l_elementColor = CurrentLayerColor;
            ModelData_Appearance l_appearance = m_view.ElementAppearance(p_element);
            if (l_appearance != null)
            {
                ModelData_Color l_color = l_appearance.GenericColor().Value();
                l_elementColor = new Color(l_color.R(), l_color.G(), l_color.B());
            }

            return l_elementColor;
        }

        private SimpleMesh GetOrCreateColorMesh(Color p_color)
        {
            // TryAdd leaves an existing entry in place, so only the first element of a colour
            // creates its mesh and later ones append to it.
            m_meshesData.TryAdd(p_color, new SimpleMesh());
            return m_meshesData[p_color];
        }

        private void ProcessCurveCollection(uint p_curveCount, Func<uint, ModelData_Curve2d> p_getCurve, SimpleMesh p_mesh)
        {
            // Curves are processed in index order from 0. A count of 0 adds nothing.
            for (uint l_curveIndex = 0; l_curveIndex < p_curveCount; l_curveIndex++)
            {
                ModelData_Curve2d l_curve = p_getCurve(l_curveIndex);
                PopulateMesh(l_curve, p_mesh);
            }
        }

        private void ProcessPointCollection(uint p_pointCount, Func<uint, ModelData_Point2d> p_getPoint, SimpleMesh p_mesh)
        {
            for (uint l_pointIndex = 0; l_pointIndex < p_pointCount; l_pointIndex++)
            {
                ModelData_Point2d l_point = p_getPoint(l_pointIndex);
                AddPointToMesh(l_point, p_mesh);
            }
        }

        /// <summary>
        /// Adds a segment from the last index back to the first index added for the current
        /// contour. Because the mesh is shared per colour, "first" is taken from m_contourIndexStart.
        /// </summary>
        private void CloseContour(SimpleMesh p_mesh)
        {
            // Does nothing unless this contour added at least one segment. Example: the contour
            // started at index count 0 and added indices [0,1,2,3]; the first is 0 and the last is
            // 3, so the pair (3,0) is appended as the closing segment.
            if (p_mesh.Vertices.Count < 2 || p_mesh.Indices.Count - m_contourIndexStart < 2)
            {
                return;
            }

                int l_firstIndex = p_mesh.Indices[m_contourIndexStart];
                int l_lastIndex = p_mesh.Indices[p_mesh.Indices.Count - 1];
            
            if (l_firstIndex != l_lastIndex)
            {
                p_mesh.Indices.Add(l_lastIndex);
                p_mesh.Indices.Add(l_firstIndex);
            }
        }

        /// <summary>
        /// Draws an X-shaped marker from two diagonal segments: (-,-) to (+,+) and (-,+) to (+,-),
        /// each offset by DEFAULT_SCALE. The offset is not multiplied by m_scaleFactor, so the
        /// marker size does not depend on the drawing scale.
        /// </summary>
        private void AddPointToMesh(ModelData_Point2d p_point, SimpleMesh p_mesh)
        {
            Vector3 l_position = ConvertPoint2dToVector3(p_point);
            
            int l_vertexIndex = p_mesh.Vertices.Count;
            p_mesh.Vertices.Add(l_position + new Vector3(-DEFAULT_SCALE, 0, -DEFAULT_SCALE));
            p_mesh.Vertices.Add(l_position + new Vector3(DEFAULT_SCALE, 0, DEFAULT_SCALE));
            p_mesh.Vertices.Add(l_position + new Vector3(-DEFAULT_SCALE, 0, DEFAULT_SCALE));
            p_mesh.Vertices.Add(l_position + new Vector3(DEFAULT_SCALE, 0, -DEFAULT_SCALE));

            p_mesh.Indices.Add(l_vertexIndex);
            p_mesh.Indices.Add(l_vertexIndex + 1);
            
            p_mesh.Indices.Add(l_vertexIndex + 2);
            p_mesh.Indices.Add(l_vertexIndex + 3);
        }

        /// <summary>
        /// Example with m_scaleFactor 0.001: drawing point (1500, 200) becomes (1.5, 0, 0.2).
        /// </summary>
        private Vector3 ConvertPoint2dToVector3(ModelData_Point2d p_point)
        {
            return new Vector3(
                (float)p_point.X() * m_scaleFactor,
                0,
                (float)p_point.Y() * m_scaleFactor
            );
        }

        private void ProcessHatch(ModelData_DrawingHatch p_hatch, SimpleMesh p_mesh)
        {
            uint l_contourCount = p_hatch.NumberOfContours();
            if (l_contourCount == 0)
                return;

            // Only the first external boundary with at least three distinct points is kept, and
            // later external boundaries are dropped. Every other contour type becomes a hole.
            var l_boundaryPolygon = (Vector2[])null;
            var l_holePolygons = new List<Vector2[]>();

            for (uint i = 0; i < l_contourCount; i++)
            {
                ModelData_DrawingPiecewiseContour l_contour = p_hatch.Contour(i);
                Vector2[] l_polygon = GeometryUtils2D.ExtractContourPolygon(l_contour, m_scaleFactor);
                
                if (l_polygon.Length < 3)
                    continue;

                var l_contourType = p_hatch.TypeOfContour(i);
                if (l_contourType == ModelData_DrawingHatch.ContourType.ContourType_ExternalBoundary)
                {
                    if (l_boundaryPolygon == null)
                    {
                        l_boundaryPolygon = l_polygon;
                    }
                }
                else
                {
                    l_holePolygons.Add(l_polygon);
                }
            }

            // Without a usable boundary the hatch adds nothing to the mesh.
            if (l_boundaryPolygon == null)
                return;

            HatchPatternDefinition l_pattern;
            
            // Definition lines are used only for user-defined patterns that have any; every other
            // case gets the library pattern.
            if (p_hatch.Pattern() == ModelData_DrawingHatch.PatternType.PatternType_UserDefined && 
                p_hatch.NumberOfDefenitionLines() > 0)
            {
                l_pattern = HatchPatternLibrary.CreateFromDefinitionLines(p_hatch);
            }
            else
            {
                l_pattern = HatchPatternLibrary.GetPattern(p_hatch.Pattern());
            }

            float l_scale = (float)p_hatch.Scale();
            // A zero or negative scale from the drawing falls back to 1.
            if (l_scale <= 0)
            {
                l_scale = 1f;
            }

            float l_angleDegrees = (float)p_hatch.Angle();

            // The boundary, holes, pattern, scale and angle go to HatchGenerator together with the
            // colour mesh it appends into.
            HatchGenerator.GenerateHatchLines(
                l_boundaryPolygon,
                l_holePolygons,
                l_pattern,
                l_scale,
                l_angleDegrees,
                p_mesh
            );
        }

        /// <summary>
        /// Hands out only meshes that have both vertices and indices. On success the internal
        /// dictionary is cleared, so the next layer starts empty, and the returned dictionary holds
        /// the same SimpleMesh objects. On the false paths the internal dictionary is left as it
        /// is.
        /// </summary>
        public bool TryGetMeshesData(out Dictionary<Color, SimpleMesh> p_meshesData)
        {
            if (m_meshesData.Count == 0)
            {
                p_meshesData = null;
                return false;
            }

            p_meshesData = new Dictionary<Color, SimpleMesh>();
            
            foreach ((Color l_color, SimpleMesh l_mesh) in m_meshesData)
            {
                if (l_mesh.Vertices.Count > 0 && l_mesh.Indices.Count > 0)
                {
                    p_meshesData.Add(l_color, l_mesh);
                }
            }

            if (p_meshesData.Count == 0)
            {
                p_meshesData = null;
                return false;
            }

            m_meshesData.Clear();
            return true;
        }

        public bool TryGetTextsData(out List<DrawingTextData> p_textsData)
        {
            if (m_texts.Count == 0)
            {
                p_textsData = null;
                return false;
            }

            // Copies the list before clearing, so the caller's list is not emptied by the Clear
            // call.
            p_textsData = new List<DrawingTextData>(m_texts);
            m_texts.Clear();
            return true;
        }

        /// <summary>
        /// Конвертация выравнивания текста CADExchanger во внутреннюю форму
        /// </summary>
        private static DrawingTextData.TextJustification ConvertJustification(ModelData_TextProperties.JustificationType p_justification)
        {
            // Each corner or side value maps to its same-named internal value. Anything else
            // becomes MiddleLeft, and Left, Center and Right are never produced here.
            switch (p_justification)
            {
                case ModelData_TextProperties.JustificationType.JustificationType_TopLeft:
                    return DrawingTextData.TextJustification.TopLeft;
                case ModelData_TextProperties.JustificationType.JustificationType_TopCenter:
                    return DrawingTextData.TextJustification.TopCenter;
                case ModelData_TextProperties.JustificationType.JustificationType_TopRight:
                    return DrawingTextData.TextJustification.TopRight;
                case ModelData_TextProperties.JustificationType.JustificationType_MiddleLeft:
                    return DrawingTextData.TextJustification.MiddleLeft;
                case ModelData_TextProperties.JustificationType.JustificationType_MiddleCenter:
                    return DrawingTextData.TextJustification.MiddleCenter;
                case ModelData_TextProperties.JustificationType.JustificationType_MiddleRight:
                    return DrawingTextData.TextJustification.MiddleRight;
                case ModelData_TextProperties.JustificationType.JustificationType_BottomLeft:
                    return DrawingTextData.TextJustification.BottomLeft;
                case ModelData_TextProperties.JustificationType.JustificationType_BottomCenter:
                    return DrawingTextData.TextJustification.BottomCenter;
                case ModelData_TextProperties.JustificationType.JustificationType_BottomRight:
                    return DrawingTextData.TextJustification.BottomRight;
                default:
                    return DrawingTextData.TextJustification.MiddleLeft;
            }
        }

        /// <summary>
        /// Samples the curve at 11 evenly spaced parameters (step (uMax-uMin)/10). If no sample has
        /// curvature above float.Epsilon, only the two end samples are emitted as one segment.
        /// Otherwise runs of near-zero curvature collapse to a single segment from the run's first
        /// to its last sample, and the other samples are joined as a polyline.
        /// </summary>
        private void PopulateMesh(ModelData_Curve2d p_curve, SimpleMesh p_mesh)
        {
            int l_meshVertexStartIndex = p_mesh.Vertices.Count;
            
            double l_uMin = p_curve.UMin();
            double l_uMax = p_curve.UMax();
            double l_uStep = (l_uMax - l_uMin) / 10;
            double l_curvePosition = l_uMin;

            var l_vertices = new List<Vector3>();
            var l_curvatures = new List<double>();
            bool l_isNotLineCurve = false;

            for (int l_sampleIndex = 0; l_sampleIndex <= 10; l_sampleIndex++)
            {
                ModelData_Point2d l_point = p_curve.Value(l_curvePosition);
                Vector3 l_vertex = ConvertPoint2dToVector3(l_point);
                l_vertices.Add(l_vertex);

                double l_curvature = p_curve.Curvature(l_curvePosition);
                l_curvatures.Add(l_curvature);

                if (!l_isNotLineCurve)
                {
                    // Once one curved sample is seen the flag stays true, so the straight-line
                    // shortcut applies only when all 11 samples are flat.
                    l_isNotLineCurve = l_curvature > float.Epsilon;
                }

                l_curvePosition += l_uStep;
            }

            if (!l_isNotLineCurve)
            {
                Vector3 l_startVertex = l_vertices[0];
                Vector3 l_endVertex = l_vertices[l_vertices.Count - 1];

                p_mesh.Vertices.Add(l_startVertex);
                p_mesh.Vertices.Add(l_endVertex);

                p_mesh.Indices.Add(l_meshVertexStartIndex);
                p_mesh.Indices.Add(l_meshVertexStartIndex + 1);
            }
            else
            {
                var l_zeroSegments = GetConsecutiveZeros(l_curvatures);
                // Counts the vertices this curve has appended, so indices are
                // l_meshVertexStartIndex plus this offset.
                int l_currentMeshIndex = 0;
                int l_segmentIndex = 0;

                for (int l_vertexIndex = 0; l_vertexIndex < l_vertices.Count; l_vertexIndex++)
                {
                    // Example: run (1,3). Sample 0 becomes vertex 0. At sample 1, samples 1 and 3
                    // are added as vertices 1 and 2 with segment (1,2). Sample 2 is skipped.
                    // Sample 4 becomes vertex 3, joined to vertex 2.
                    if (l_segmentIndex < l_zeroSegments.Count &&
                        l_vertexIndex >= l_zeroSegments[l_segmentIndex].Item1 &&
                        l_vertexIndex <= l_zeroSegments[l_segmentIndex].Item2)
                    {
                        if (l_vertexIndex == l_zeroSegments[l_segmentIndex].Item1)
                        {
                            p_mesh.Vertices.Add(l_vertices[l_zeroSegments[l_segmentIndex].Item1]);
                            p_mesh.Vertices.Add(l_vertices[l_zeroSegments[l_segmentIndex].Item2]);

                            p_mesh.Indices.Add(l_meshVertexStartIndex + l_currentMeshIndex);
                            p_mesh.Indices.Add(l_meshVertexStartIndex + l_currentMeshIndex + 1);

                            l_currentMeshIndex += 2;
                        }

                        if (l_vertexIndex == l_zeroSegments[l_segmentIndex].Item2)
                        {
                            l_segmentIndex++;
                        }
                    }
                    else
                    {
                        p_mesh.Vertices.Add(l_vertices[l_vertexIndex]);

                        // Joins this sample to whatever vertex was appended last, which after a
                        // run is that run's end sample.
                        if (l_vertexIndex > 0)
                        {
                            p_mesh.Indices.Add(l_meshVertexStartIndex + l_currentMeshIndex - 1);
                            p_mesh.Indices.Add(l_meshVertexStartIndex + l_currentMeshIndex);
                        }

                        l_currentMeshIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns inclusive (start, end) sample ranges of curvature below float.Epsilon that are
        /// at least two samples long; single flat samples are not reported. Example: curvatures
        /// [0.5, 0, 0, 0, 0.3, …] give (1,3).
        /// </summary>
        private static List<(int, int)> GetConsecutiveZeros(List<double> p_curvatures)
        {
            var l_result = new List<(int, int)>();
            int l_segmentStart = -1;

            for (int l_index = 0; l_index < p_curvatures.Count; l_index++)
            {
                if (p_curvatures[l_index] < float.Epsilon)
                {
                    if (l_segmentStart == -1)
                    {
                        l_segmentStart = l_index;
                    }

                    // A run that reaches the last sample is closed here because no curved sample
                    // follows to end it.
                    if (l_index == p_curvatures.Count - 1 && l_index - l_segmentStart > 0)
                    {
                        l_result.Add((l_segmentStart, l_index));
                    }
                }
                else
                {
                    if (l_segmentStart != -1 && l_index - l_segmentStart > 1)
                    {
                        l_result.Add((l_segmentStart, l_index - 1));
                    }

                    l_segmentStart = -1;
                }
            }

            return l_result;
        }

        /// <summary>
        /// Line geometry container. Every producer in this class appends indices in pairs, each
        /// pair one segment between two vertices.
        /// </summary>
        public class SimpleMesh
        {
            private List<Vector3> m_vertices;
            private List<int> m_indices;

            public List<Vector3> Vertices => m_vertices;

            public List<int> Indices => m_indices;

            public SimpleMesh()
            {
                m_vertices = new List<Vector3>();
                m_indices = new List<int>();
            }
        }
    }
}
