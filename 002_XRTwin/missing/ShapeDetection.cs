// XRTwin's shape detection, missing from the first commit: finds the flat faces of a mesh (and
// among them the round ones) so the snapping, move-origin, measure and joint tools can pick a
// plane, a circle's centre or an axis, and draws what they picked as gizmos.
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XdeGeometry;
using XRTwin.Data;
using XRTwin.Settings;

namespace XRTwin
{
    /// <summary>
    /// Detects shapes in a mesh's local space: each set of coplanar triangles is a face holding a
    /// PLANE shape (its bounding rectangle, closed: 5 points) and, when its outline is round, a
    /// CIRCLE (centre, normal axis, radius). Results are kept per mesh. Detection runs only while
    /// IsActive (DESIGN mode); StopAllWorkers drops what was computed.
    /// </summary>
    public class ShapeDetectionController : IDisposable
    {
        private const float NORMAL_TOLERANCE = 0.999f;
        private const float DISTANCE_TOLERANCE = 1e-4f;
        private const float ROUND_TOLERANCE = 0.02f;
        private const int ROUND_MIN_POINTS = 8;

        private readonly Dictionary<Mesh, FaceTriangles[]> m_meshes = new Dictionary<Mesh, FaceTriangles[]>();

        private class FaceTriangles
        {
            public Face face;
            public HashSet<int> triangles = new HashSet<int>();
        }

        public ShapeDetectionController(XRApplication p_application, SettingsController p_settingsController)
        {
        }

        public bool IsActive { get; set; }

        /// <summary>The shape under the hit: the face of the hit triangle, its circle first; null when nothing is found.</summary>
        public Shape GetShape(UniversalRaycastHit p_hit)
        {
            Mesh l_mesh = GetMesh(p_hit.transform);
            if (l_mesh == null)
                return null;
            FaceTriangles[] l_faces = Detect(l_mesh);
            FaceTriangles l_face = p_hit.triangleIndex >= 0
                ? l_faces.FirstOrDefault(f => f.triangles.Contains(p_hit.triangleIndex))
                : ClosestFace(l_faces, p_hit.transform.InverseTransformPoint(p_hit.point));
            if (l_face == null)
                return null;
            return l_face.face.shapes.FirstOrDefault(s => s.type == Shape.Type.CIRCLE) ?? l_face.face.shapes[0];
        }

        /// <summary>The shape of the entity's mesh whose centre is nearest the hit point.</summary>
        public Shape GetClosestShape(SceneEntity p_entity, UniversalRaycastHit p_hit)
        {
            Transform l_transform = p_entity.ScenePart.transform;
            Mesh l_mesh = GetMesh(l_transform);
            if (l_mesh == null)
                return null;
            Vector3 l_local = l_transform.InverseTransformPoint(p_hit.point);
            return GetAllShapeOfMesh(l_mesh).OrderBy(s => (s.center - l_local).sqrMagnitude).FirstOrDefault();
        }

        public IEnumerable<Shape> GetAllShapeOfMesh(Mesh p_mesh)
        {
            return p_mesh == null ? Enumerable.Empty<Shape>() : Detect(p_mesh).SelectMany(f => f.face.shapes);
        }

        public void StopAllWorkers()
        {
            m_meshes.Clear();
        }

        public void Dispose()
        {
            IsActive = false;
            m_meshes.Clear();
        }

        private static Mesh GetMesh(Transform p_transform)
        {
            if (p_transform == null || !p_transform.TryGetComponent(out MeshFilter l_filter))
                return null;
            return l_filter.sharedMesh;
        }

        private static FaceTriangles ClosestFace(FaceTriangles[] p_faces, Vector3 p_localPoint)
        {
            return p_faces.OrderBy(f => Mathf.Abs(Vector3.Dot(p_localPoint - f.face.shapes[0].center, f.face.shapes[0].axis))
                                        + (p_localPoint - f.face.shapes[0].center).magnitude * 1e-3f).FirstOrDefault();
        }

        private FaceTriangles[] Detect(Mesh p_mesh)
        {
            if (m_meshes.TryGetValue(p_mesh, out FaceTriangles[] l_known))
                return l_known;
            if (!IsActive)
                return new FaceTriangles[0];

            Vector3[] l_vertices = p_mesh.vertices;
            int[] l_indices = p_mesh.triangles;
            var l_faces = new List<FaceTriangles>();
            var l_normals = new List<Vector3>();
            for (int l_t = 0; l_t < l_indices.Length / 3; l_t++)
            {
                Vector3 l_a = l_vertices[l_indices[l_t * 3]], l_b = l_vertices[l_indices[l_t * 3 + 1]], l_c = l_vertices[l_indices[l_t * 3 + 2]];
                Vector3 l_normal = Vector3.Cross(l_b - l_a, l_c - l_a);
                if (l_normal.sqrMagnitude < 1e-12f)
                    continue;
                l_normal.Normalize();
                int l_index = l_faces.FindIndex(f => Vector3.Dot(l_normals[l_faces.IndexOf(f)], l_normal) > NORMAL_TOLERANCE
                                                     && Mathf.Abs(Vector3.Dot(l_a - f.face.shapes[0].center, l_normal)) < DISTANCE_TOLERANCE);
                if (l_index < 0)
                {
                    l_faces.Add(new FaceTriangles { face = new Face { id = l_faces.Count, shapes = new[] { new Shape { center = l_a, axis = l_normal, type = Shape.Type.PLANE } } } });
                    l_normals.Add(l_normal);
                    l_index = l_faces.Count - 1;
                }
                l_faces[l_index].triangles.Add(l_t);
            }
            int l_shapeId = 0;
            foreach (FaceTriangles l_face in l_faces)
                l_face.face.shapes = BuildShapes(l_face, l_vertices, l_indices, ref l_shapeId);
            FaceTriangles[] l_result = l_faces.ToArray();
            m_meshes[p_mesh] = l_result;
            return l_result;
        }

        /// <summary>The face's plane (bounding rectangle in the plane) and, for a round outline, its circle.</summary>
        private static Shape[] BuildShapes(FaceTriangles p_face, Vector3[] p_vertices, int[] p_indices, ref int p_shapeId)
        {
            Vector3 l_normal = p_face.face.shapes[0].axis;
            List<Vector3> l_points = p_face.triangles.SelectMany(t => new[] { p_indices[t * 3], p_indices[t * 3 + 1], p_indices[t * 3 + 2] })
                                                    .Distinct().Select(i => p_vertices[i]).ToList();
            Vector3 l_u = Vector3.Cross(l_normal, Mathf.Abs(l_normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 l_v = Vector3.Cross(l_normal, l_u);
            Vector3 l_origin = l_points[0];
            float l_minU = l_points.Min(p => Vector3.Dot(p - l_origin, l_u)), l_maxU = l_points.Max(p => Vector3.Dot(p - l_origin, l_u));
            float l_minV = l_points.Min(p => Vector3.Dot(p - l_origin, l_v)), l_maxV = l_points.Max(p => Vector3.Dot(p - l_origin, l_v));
            Vector3 Corner(float p_u, float p_v) => l_origin + l_u * p_u + l_v * p_v;
            Vector3 l_center = Corner((l_minU + l_maxU) * 0.5f, (l_minV + l_maxV) * 0.5f);
            var l_plane = new Shape
            {
                id = p_shapeId++,
                type = Shape.Type.PLANE,
                center = l_center,
                axis = l_normal,
                lines = new[] { Corner(l_minU, l_minV), Corner(l_maxU, l_minV), Corner(l_maxU, l_maxV), Corner(l_minU, l_maxV), Corner(l_minU, l_minV) },
            };

            // Round: enough outline points, all at the same distance from the centre of the rectangle.
            List<Vector3> l_outline = l_points.Where(p => (p - l_center).sqrMagnitude > 1e-10f).ToList();
            if (l_outline.Count >= ROUND_MIN_POINTS)
            {
                float l_radius = l_outline.Max(p => (p - l_center).magnitude);
                List<Vector3> l_rim = l_outline.Where(p => Mathf.Abs((p - l_center).magnitude - l_radius) <= l_radius * ROUND_TOLERANCE).ToList();
                if (l_rim.Count >= ROUND_MIN_POINTS && l_rim.Count >= l_outline.Count / 2)
                {
                    var l_circle = new Shape { id = p_shapeId++, type = Shape.Type.CIRCLE, center = l_center, axis = l_normal, radius = l_radius, lines = new[] { l_rim[0] } };
                    return new[] { l_circle, l_plane };
                }
            }
            return new[] { l_plane };
        }
    }

    /// <summary>Gizmos and preview meshes for detected shapes.</summary>
    public static class ShapeUtility
    {
        /// <summary>
        /// A rotation gizmo for a circle, a translation gizmo for an axis, a plane gizmo for a
        /// plane, at the shape's centre along its axis (reversed with p_inverted). With p_local the
        /// gizmo follows p_transform (centre and axis stay local); otherwise they are given in world
        /// space. Null for an unknown shape.
        /// </summary>
        public static Gizmo GetGizmoFromShape(Shape p_shape, Transform p_transform, bool p_local = true, bool p_inverted = false)
        {
            if (p_shape == null)
                return null;
            Gizmo.GizmoTypes l_type;
            switch (p_shape.type)
            {
                case Shape.Type.CIRCLE: l_type = Gizmo.GizmoTypes.Rotation; break;
                case Shape.Type.AXIS: l_type = Gizmo.GizmoTypes.Translation; break;
                case Shape.Type.PLANE: l_type = Gizmo.GizmoTypes.LIMITEDPLANE; break;
                default: return null;
            }
            Vector3 l_axis = p_inverted ? -p_shape.axis : p_shape.axis;
            return new Gizmo(l_type)
            {
                Parent = p_local ? p_transform : null,
                Center = p_local ? p_shape.center : p_transform.TransformPoint(p_shape.center),
                Axis = p_local ? l_axis : p_transform.TransformDirection(l_axis),
            };
        }

        /// <summary>The shape's outline points in world space.</summary>
        public static Vector3[] RetrieveShapePoints(Shape p_shape, GameObject p_gameObject)
        {
            Transform l_transform = p_gameObject.transform;
            return (p_shape.lines ?? new Vector3[0]).Select(p => l_transform.TransformPoint(p)).ToArray();
        }

        /// <summary>A fan of triangles from p_center through the points, wound to face p_forward.</summary>
        public static Mesh GetPlaneMesh(Vector3[] p_points, Vector3 p_forward, Vector3 p_center)
        {
            var l_vertices = new List<Vector3> { p_center };
            l_vertices.AddRange(p_points);
            var l_triangles = new List<int>();
            for (int l_i = 1; l_i < p_points.Length; l_i++)
            {
                int l_a = l_i, l_b = l_i + 1;
                bool l_facing = Vector3.Dot(Vector3.Cross(l_vertices[l_a] - p_center, l_vertices[l_b] - p_center), p_forward) >= 0f;
                l_triangles.AddRange(l_facing ? new[] { 0, l_a, l_b } : new[] { 0, l_b, l_a });
            }
            var l_mesh = new Mesh { vertices = l_vertices.ToArray(), triangles = l_triangles.ToArray() };
            l_mesh.RecalculateNormals();
            l_mesh.RecalculateBounds();
            return l_mesh;
        }
    }
}
