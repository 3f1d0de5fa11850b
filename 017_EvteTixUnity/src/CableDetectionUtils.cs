/*
 * Searches a GameObject hierarchy for the first mesh primitive that the medial-axis analysis
 * reports as a cable. On success it adds a line mesh under the root that traces the cable's centre
 * axis. DetectCableAndVisualize walks every MeshFilter, converts each shared mesh to a GeoMesh and
 * tests each primitive on its own. CreateLineMeshVisualization then builds the line object and
 * parents it to the root, and the caller positions it as the root's last child. Results and
 * timings go to the Unity console, and the bool return reports whether a cable was found.
 */
using System;
using System.Diagnostics;

using UnityEngine;

using EvteTix.GeoCore;
using EvteTix.MedialAxis;

namespace EvteTix.Unity
{
    public static class CableDetectionUtils
    {
        /// <summary>
        /// Throws on a null root, but any exception raised during the search is caught, logged with
        /// the elapsed time and turned into a false result.
        /// </summary>
        public static bool DetectCableAndVisualize(GameObject p_root)
        {
            if (p_root == null)
            {
                throw new ConversionException("Root GameObject is null", "Cannot detect cable on null GameObject");
            }

            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                // Gather all MeshFilter components in the hierarchy
                MeshFilter[] meshFilters = p_root.GetComponentsInChildren<MeshFilter>(true);

                // The true argument above also collects MeshFilters on inactive objects; if none
                // are found, an error is logged and the method returns false.
                if (meshFilters.Length == 0)
                {
                    UnityEngine.Debug.LogError("[EvteTix] Detect Cable: no MeshFilter found in hierarchy");
                    return false;
                }

                // Test each mesh and find the first one that is a cable
                foreach (MeshFilter meshFilter in meshFilters)
                {
                    Mesh unityMesh = meshFilter.sharedMesh;
                    if (unityMesh == null)
                    {
                        continue;
                    }

                    // Convert Unity mesh to GeoMesh
                    GeoMesh geoMesh;
                    try
                    {
                        // Conversion uses an empty name; a mesh it rejects only logs a warning,
                        // and the search moves on to the next filter.
                        geoMesh = MeshConverter.UnityMeshToGeoMesh(unityMesh, "");
                    }
                    catch (ConversionException ex)
                    {
                        UnityEngine.Debug.LogWarning($"[EvteTix] Detect Cable: Skipped mesh '{unityMesh.name}': {ex.Message}");
                        continue;
                    }


                    foreach (GeoPrimitive primitive in geoMesh.Primitives)
                    {
                        if (primitive.Positions is null) continue;

                        // Each primitive is wrapped in its own single-primitive mesh so that
                        // submeshes are analysed separately and a match points at exactly one of
                        // them.
                        GeoMesh prim_mesh = new GeoMesh();
                        prim_mesh.Primitives.Add(primitive);
                        // Run cable analysis
                        MedialAxisResult result = new CableMedialAxis(prim_mesh).Trace();

                        if (result.IsCable)
                        {
                            sw.Stop();

                            // Log success
                            UnityEngine.Debug.Log($"[EvteTix] Cable detected successfully in {sw.Elapsed.TotalMilliseconds:F2} ms");
                            UnityEngine.Debug.Log($"[EvteTix]   Diameter: {result.Diameter:F4}");
                            UnityEngine.Debug.Log($"[EvteTix]   Polyline points: {result.Polyline.Count}");
                            UnityEngine.Debug.Log($"[EvteTix]   Samples: {result.Samples.Count}");
                            UnityEngine.Debug.Log($"[EvteTix]   Tubular: {result.IsTubular}");

                            // Create visualization: line mesh
                            CreateLineMeshVisualization(result, p_root);
                            // Matches the early return in CreateLineMeshVisualization: with fewer
                            // than two polyline points no object was added, so there is nothing to
                            // place.
                            if (result.Polyline.Count >= 2)
                            {
                                // The polyline is in the mesh's local space, so the line takes the
                                // mesh transform relative to the root.
                                Transform vizTransform = p_root.transform.GetChild(p_root.transform.childCount - 1);
                                // Mesh-local to root-local is the filter's local-to-world followed
                                // by the root's world-to-local; column 3 holds the translation,
                                // and rotation and lossyScale are read back from the same matrix.
                                Matrix4x4 meshToRoot = p_root.transform.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix;
                                vizTransform.localPosition = meshToRoot.GetColumn(3);
                                vizTransform.localRotation = meshToRoot.rotation;
                                vizTransform.localScale = meshToRoot.lossyScale;
                            }


                            // Stops at the first cable, so later primitives and meshes are never
                            // tested.
                            return true;
                        }
                    }
                }

                sw.Stop();
                UnityEngine.Debug.LogError($"[EvteTix] Detect Cable: no cable found in any mesh or submesh in {sw.Elapsed.TotalMilliseconds:F2} ms");
                return false;
            }
            catch (Exception ex)
            {
                sw.Stop();
                UnityEngine.Debug.LogError($"[EvteTix] Detect Cable failed with exception in {sw.Elapsed.TotalMilliseconds:F2} ms: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds a line-topology mesh from the polyline and parents it to the root with an
        /// identity local transform, which the caller replaces with the mesh's.
        /// </summary>
        private static void CreateLineMeshVisualization(MedialAxisResult p_result, GameObject p_parent)
        {
            // Convert polyline to Unity Vector3 array
            int pointCount = p_result.Polyline.Count;
            // A line needs at least two points; with fewer, no object is created.
            if (pointCount < 2)
            {
                return;
            }

            Vector3[] points = new Vector3[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                System.Numerics.Vector3 p = p_result.Polyline[i];
                points[i] = new Vector3(p.X, p.Y, p.Z);
            }

            // Create indices for lines (each segment needs 2 indices)
            int[] indices = new int[(pointCount - 1) * 2];
            // Consecutive points form segments: for example, 4 points give indices 0,1, 1,2, 2,3
            // for 3 segments.
            for (int i = 0; i < pointCount - 1; i++)
            {
                indices[i * 2] = i;
                indices[i * 2 + 1] = i + 1;
            }

            // Create mesh for visualization
            Mesh visualizationMesh = new Mesh();
            visualizationMesh.name = p_parent.name + "_Cable_Medial_Axis_Mesh";
            visualizationMesh.vertices = points;
            // The indices go into submesh 0 with line topology, so the mesh draws as connected
            // segments rather than triangles.
            visualizationMesh.SetIndices(indices, MeshTopology.Lines, 0);
            visualizationMesh.RecalculateBounds();

            // Create GameObject for visualization
            GameObject vizObj = new GameObject(p_parent.name + "_Cable_Medial_Axis");
            // Passing false keeps the local transform set here instead of preserving a world pose.
            vizObj.transform.SetParent(p_parent.transform, false);
            vizObj.transform.localPosition = Vector3.zero;
            vizObj.transform.localRotation = Quaternion.identity;

            // Add MeshFilter
            var meshFilterViz = vizObj.AddComponent<MeshFilter>();
            meshFilterViz.mesh = visualizationMesh;

            // Add MeshRenderer with a Standard shader material
            var meshRendererViz = vizObj.AddComponent<MeshRenderer>();
            Material vizMaterial = new Material(Shader.Find("Standard"));
            vizMaterial.name = "CableMedialAxisMaterial";
            vizMaterial.SetColor("_Color", new Color(0.2f, 0.8f, 1f, 1f)); // Cyan color
            meshRendererViz.material = vizMaterial;

            UnityEngine.Debug.Log($"[EvteTix] Mesh created with {pointCount} points and {indices.Length / 2} line segments");
        }
    }
}
