/*
 * Runs primitive detection on a point cloud octree and turns the detected planes and cylinders
 * into scene objects. Extract clears the cached mesh lists and destroys the previous result
 * groups, which it finds by name. It then calls the native binding that matches the exact runtime
 * type of pointcloud, passing every serialized tuning field, and the binding appends meshes to the
 * two lists by ref. createGameObjectsFromMeshes then builds one group per non-empty list, with one
 * child per mesh and a randomly coloured double-sided material. The groups are created at the
 * scene root under fixed names, so the next Extract can find and replace them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using cysario.unity.octopcl.bindings;


namespace cysario.unity
{
    public class OctopclPrimitiveDetection : MonoBehaviour
    {
        // Start is called before the first frame update
        private void Start()
        {

        }

        // Update is called once per frame
        private void Update()
        {

        }

        /// <summary>
        /// Re-runs detection from scratch, so calling it again replaces the earlier planes and
        /// cylinders groups instead of adding to them.
        /// </summary>
        public void Extract()
        {
            if (pointcloud == null) return;

            // This is an exact type comparison, so a subclass of OctopclTree takes neither this
            // branch nor the detection branch below. ExportNodes runs on the local octree before
            // its Manager is handed to native detection.
            if (pointcloud.GetType() == typeof(OctopclTree))
            {
                OctopclTree octree = pointcloud as OctopclTree;
                octree.ExportNodes();
            }

            // The bindings append to these lists instead of replacing them, so without clearing,
            // meshes from the previous run would be turned into objects again.
            plane_meshes.Clear();
            cylinder_meshes.Clear();

            // Remove previous planes_go and cylinders_go
            GameObject planes_go = GameObject.Find(planes_go_name);
            // DestroyImmediate removes the old group at once, before new groups with the same
            // names are created below. GameObject.Find only sees active objects, so an inactive
            // old group stays in place.
            if (planes_go != null)
                DestroyImmediate(planes_go, false);
            GameObject cylinders_go = GameObject.Find(cylinders_go_name);
            if (cylinders_go != null)
                DestroyImmediate(cylinders_go, false);

            // The enum values 1, 2 and 3 are passed unchanged as the native primitive selector.
            int primitive_to_detect = (int)this.primitive_to_detect;
            // If pointcloud is neither exact type, no detection runs and the lists stay empty.
            // Only the removal of the old groups above takes effect, and no new groups are
            // created.
            if (pointcloud.GetType() == typeof(OctopclTree))
            {
                PrimitiveDetection.compute_octree(
                pointcloud.Manager,
                primitive_to_detect,
                plane_contour_2D,
                depth,
                neighborhood_search_coef,
                max_height_coef,
                proportion_not_segmented_points,
                max_radius_curvature_diff_perc,
                min_support,
                max_iteration_plane,
                max_iteration_cylinder,
                angle_threshold,
                probability,
                ref plane_meshes,
                ref cylinder_meshes
                );
            }
            else if (pointcloud.GetType() == typeof(OctopclTreeServer))
            {
                PrimitiveDetection.compute_octree_server(
                pointcloud.Manager,
                primitive_to_detect,
                plane_contour_2D,
                depth,
                neighborhood_search_coef,
                max_height_coef,
                proportion_not_segmented_points,
                max_radius_curvature_diff_perc,
                min_support,
                max_iteration_plane,
                max_iteration_cylinder,
                angle_threshold,
                probability,
                ref plane_meshes,
                ref cylinder_meshes
                );
            }

            // Create planes_go and cylinders_go
            createGameObjectsFromMeshes(null, ref plane_meshes, ref cylinder_meshes);
        }



        /// <summary>
        /// It is static, so it needs no component instance. A null transform places both groups at
        /// the scene root, which is where Extract later looks for them by name. Meshes are attached
        /// by reference through sharedMesh, not duplicated.
        /// </summary>
        public static void createGameObjectsFromMeshes(Transform transform, ref List<Mesh> plane_meshes, ref List<Mesh> cylinder_meshes)
        {
            // A single generator serves every mesh in this call, so consecutive meshes get
            // separate draws.
            System.Random r = new System.Random();

            // Create the planes GameObject
            if (plane_meshes.Count != 0)
            {
                // A group is built only when its list has at least one mesh. Parent and children
                // keep identity local transforms, so the vertex positions come through unchanged
                // in the parent's space.
                GameObject planes_go = new GameObject(planes_go_name);
                planes_go.transform.parent = transform;
                planes_go.transform.localPosition = Vector3.zero;
                planes_go.transform.localRotation = Quaternion.identity;
                planes_go.transform.localScale = Vector3.one;

                foreach (Mesh mesh in plane_meshes)
                {
                    GameObject plane_go = new GameObject(mesh.name);
                    plane_go.transform.parent = planes_go.transform;
                    plane_go.transform.localPosition = Vector3.zero;
                    plane_go.transform.localRotation = Quaternion.identity;
                    plane_go.transform.localScale = Vector3.one;
                    MeshFilter meshFilter = plane_go.AddComponent<MeshFilter>();
                    meshFilter.sharedMesh = mesh;
                    MeshRenderer meshRenderer = plane_go.AddComponent<MeshRenderer>();
                    // Every mesh gets its own Material instance, so the colour set below
                    // affects only this mesh.
                    meshRenderer.sharedMaterial = new Material(Shader.Find(doubleSidedMaterialName));
                    // Random.Next excludes its upper bound, so red and blue fall in 0–254 and
                    // green is held to 0–127, while alpha is fixed at 255.
                    byte a = (byte)r.Next(0, 255);
                    byte b = (byte)r.Next(0, 128);
                    byte c = (byte)r.Next(0, 255);
                    byte d = 255;
                    meshRenderer.sharedMaterial.color = new Color32(a, b, c, d);
                }
            }

            // Create the cylinders GameObject
            if (cylinder_meshes.Count != 0)
            {
                GameObject cylinders_go = new GameObject(cylinders_go_name);
                cylinders_go.transform.parent = transform;
                cylinders_go.transform.localPosition = Vector3.zero;
                cylinders_go.transform.localRotation = Quaternion.identity;
                cylinders_go.transform.localScale = Vector3.one;

                foreach (Mesh mesh in cylinder_meshes)
                {
                    GameObject cylinder_go = new GameObject(mesh.name);
                    cylinder_go.transform.parent = cylinders_go.transform;
                    cylinder_go.transform.localPosition = Vector3.zero;
                    cylinder_go.transform.localRotation = Quaternion.identity;
                    cylinder_go.transform.localScale = Vector3.one;
                    MeshFilter meshFilter = cylinder_go.AddComponent<MeshFilter>();
                    meshFilter.sharedMesh = mesh;
                    MeshRenderer meshRenderer = cylinder_go.AddComponent<MeshRenderer>();
                    meshRenderer.sharedMaterial = new Material(Shader.Find(doubleSidedMaterialName));
                    // Cylinder colours have no red component, green and blue in 0–254, and alpha
                    // limited to 0–127, unlike the plane colours whose alpha is 255.
                    byte a = 0;
                    byte b = (byte)r.Next(0, 255);
                    byte c = (byte)r.Next(0, 255);
                    byte d = (byte)r.Next(0, 128);
                    meshRenderer.sharedMaterial.color = new Color32(a, b, c, d);
                }
            }
        }

        /// <summary>
        /// Extract passes every serialized field below straight through to native detection, in
        /// declaration order, and none of them is range-checked here.
        /// </summary>
        [SerializeField] public OctopclAbstractTree pointcloud = null;
        [SerializeField] public PRIMITIVE_TYPE primitive_to_detect = PRIMITIVE_TYPE.Plane;
        [SerializeField] public bool plane_contour_2D = true;
        [SerializeField] public int depth = 1;
        [SerializeField] public float neighborhood_search_coef = 5.0f;
        [SerializeField] public float max_height_coef = 4.0f;
        [SerializeField] public float proportion_not_segmented_points = 0.1f;
        [SerializeField] public float max_radius_curvature_diff_perc = 0.2f;
        [SerializeField] public int min_support = 200;
        [SerializeField] public int max_iteration_plane = 100;
        [SerializeField] public int max_iteration_cylinder = 200;
        [SerializeField] public float angle_threshold = 0.3f;
        [SerializeField] public float probability = 0.99f;
        private List<Mesh> plane_meshes = new List<Mesh>();
        private List<Mesh> cylinder_meshes = new List<Mesh>();

        /// <summary>
        /// PlaneAndCylinder equals the bitwise OR of Plane and Cylinder.
        /// </summary>
        public enum PRIMITIVE_TYPE
        {
            Plane = 1,
            Cylinder = 2,
            PlaneAndCylinder = 3
        };

        /// <summary>
        /// The shader is looked up by this name for every mesh created. The two group names are
        /// what Extract searches for when it removes earlier results.
        /// </summary>
        private const string doubleSidedMaterialName = "Custom/DoubleSidedSurfaceShader";
        private const string planes_go_name = "planes";
        private const string cylinders_go_name = "cylinders";
    }
}
