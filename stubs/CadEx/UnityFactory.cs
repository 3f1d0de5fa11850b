// Stand-in for the CAD Exchanger SDK's Unity object factory (cadex.Unity_ObjectFactory and its
// parameters): builds a GameObject tree from the model, one child with MeshFilter and
// MeshRenderer per indexed triangle set (one per part when triangle sets are merged).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace cadex
{
    public class Unity_ObjectFactoryParameters
    {
        private bool m_adapt = true, m_pmi, m_meshOptimization, m_mergeTriangleSets, m_lods;
        private Shader m_shader;
        private float m_scale = 1f;
        private float m_lodsCulled;

        public bool AdaptToUnityCoordinateSystem() => m_adapt;
        public void SetAdaptToUnityCoordinateSystem(bool p_value) { m_adapt = p_value; }
        public Shader Shader() => m_shader;
        public void SetShader(Shader p_value) { m_shader = p_value; }
        public bool ImportPMI() => m_pmi;
        public void SetImportPMI(bool p_value) { m_pmi = p_value; }
        public float ScaleFactor() => m_scale;
        public void SetScaleFactor(float p_value) { m_scale = p_value; }
        public bool MeshOptimization() => m_meshOptimization;
        public void SetMeshOptimization(bool p_value) { m_meshOptimization = p_value; }
        public bool MergeTriangleSets() => m_mergeTriangleSets;
        public void SetMergeTriangleSets(bool p_value) { m_mergeTriangleSets = p_value; }
        public bool ImportLODs() => m_lods;
        public void SetImportLODs(bool p_value) { m_lods = p_value; }
        public void SetLODsCulledTransitionValue(float p_value) { m_lodsCulled = p_value; }
    }

    public class Unity_ObjectFactory
    {
        private Unity_ObjectFactoryParameters m_parameters = new Unity_ObjectFactoryParameters();
        private readonly Base_ProgressStatus m_status = new Base_ProgressStatus();

        public void SetParameters(Unity_ObjectFactoryParameters p_parameters) { m_parameters = p_parameters; }
        public void SetProgressStatusObserver(Base_ProgressStatus.Observer p_observer) { m_status.Register(p_observer); }
        public Base_ProgressStatus ProgressStatus() => m_status;

        /// <summary>
        /// Builds the objects, recording each one's model element in p_elements when given, and
        /// calls p_completed with the root (named p_name), unless the status was canceled.
        /// </summary>
        public void CreateAsync(ModelData_Model p_model, string p_name, Action<GameObject> p_completed,
            Dictionary<GameObject, ModelData_SceneGraphElement> p_elements)
        {
            var l_root = new GameObject(p_name);
            var l_roots = p_model.Roots();
            using (var l_scope = new Base_ProgressScope(m_status))
            {
                l_scope.SetRange(0, l_roots.Count);
                foreach (var l_element in l_roots)
                {
                    if (m_status.WasCanceled()) break;
                    using (new Base_ProgressScope(l_scope, 1)) Create(l_element, l_root.transform, p_elements);
                }
            }
            if (m_status.WasCanceled())
            {
                UnityEngine.Object.DestroyImmediate(l_root);
                return;
            }
            p_completed?.Invoke(l_root);
        }

        private void Create(ModelData_SceneGraphElement p_element, Transform p_parent, Dictionary<GameObject, ModelData_SceneGraphElement> p_elements)
        {
            var l_object = new GameObject(p_element.Name().ToString());
            l_object.transform.SetParent(p_parent, false);
            if (p_elements != null) p_elements[l_object] = p_element;
            switch (p_element)
            {
                case ModelData_Assembly l_assembly:
                    foreach (var l_instance in l_assembly.Instances) Create(l_instance, l_object.transform, p_elements);
                    break;
                case ModelData_Instance l_instance when l_instance.Reference() != null:
                    if (l_object.name.Length == 0) l_object.name = l_instance.Reference().Name().ToString();
                    Create(l_instance.Reference(), l_object.transform, p_elements);
                    break;
                case ModelData_Part l_part:
                    CreateMeshes(l_part, l_object.transform);
                    break;
            }
        }

        private void CreateMeshes(ModelData_Part p_part, Transform p_parent)
        {
            var l_poly = p_part.PolyRepresentation(ModelData_RepresentationMask.ModelData_RM_Any);
            if (l_poly == null) return;
            var l_sets = new List<ModelData_IndexedTriangleSet>();
            for (uint i = 0; i < l_poly.Get().Size(); i++)
            {
                var l_set = ModelData_IndexedTriangleSet.Cast(l_poly.Get().Element(i));
                if (l_set != null) l_sets.Add(l_set);
            }
            if (m_parameters.MergeTriangleSets() && l_sets.Count > 1)
            {
                var l_points = new List<Vector3>();
                var l_indices = new List<int>();
                foreach (var l_set in l_sets)
                {
                    foreach (int l_index in l_set.Indices) l_indices.Add(l_index + l_points.Count);
                    l_points.AddRange(l_set.Coordinates);
                }
                l_sets = new List<ModelData_IndexedTriangleSet> { new ModelData_IndexedTriangleSet(l_points.ToArray(), l_indices.ToArray()) };
            }
            for (int i = 0; i < l_sets.Count; i++)
            {
                var l_object = new GameObject(l_sets.Count == 1 ? p_parent.name : $"{p_parent.name}_{i}");
                l_object.transform.SetParent(p_parent, false);
                l_object.AddComponent<MeshFilter>().sharedMesh = CreateMesh(l_sets[i], l_object.name);
                l_object.AddComponent<MeshRenderer>().sharedMaterial = new Material(m_parameters.Shader() ?? UnityEngine.Shader.Find("Standard"));
            }
        }

        /// <summary>
        /// Scales the points; adapting to Unity turns right-handed Z-up into left-handed Y-up by
        /// swapping Y and Z, which mirrors, so the triangles' winding is reversed as well.
        /// </summary>
        private Mesh CreateMesh(ModelData_IndexedTriangleSet p_set, string p_name)
        {
            bool l_adapt = m_parameters.AdaptToUnityCoordinateSystem();
            float l_scale = m_parameters.ScaleFactor();
            var l_vertices = new Vector3[p_set.Coordinates.Length];
            for (int i = 0; i < l_vertices.Length; i++)
            {
                var p = p_set.Coordinates[i] * l_scale;
                l_vertices[i] = l_adapt ? new Vector3(p.x, p.z, p.y) : p;
            }
            var l_triangles = (int[])p_set.Indices.Clone();
            if (l_adapt)
                for (int i = 0; i + 2 < l_triangles.Length; i += 3)
                    (l_triangles[i + 1], l_triangles[i + 2]) = (l_triangles[i + 2], l_triangles[i + 1]);
            var l_mesh = new Mesh { name = p_name };
            if (l_vertices.Length > 65535) l_mesh.indexFormat = IndexFormat.UInt32;
            l_mesh.vertices = l_vertices;
            l_mesh.triangles = l_triangles;
            l_mesh.RecalculateNormals();
            l_mesh.RecalculateBounds();
            return l_mesh;
        }
    }
}
