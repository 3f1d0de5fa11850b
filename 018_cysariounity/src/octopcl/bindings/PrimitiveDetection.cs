/*
 * Wraps the native primitive detection library. Each public compute method calls a native function
 * that fills a PrimitiveMeshes block, copies that block into Unity Mesh objects, and then asks the
 * library to free it. The two compute methods differ only in the native entry point and the kind
 * of manager handle they pass. convert walks the packed native arrays with running cursors, builds
 * all plane meshes first and then all cylinder meshes, and appends them to the caller's lists. The
 * native block must not be released before convert has finished reading it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace cysario.unity.octopcl.bindings
{
    public class PrimitiveDetection
    {
        /// <summary>
        /// Sequential layout keeps the fields in the native struct order. nb_vertices and
        /// nb_triangles each point to nb_planes + nb_cylinders ints, planes first. vertices holds 3
        /// floats per vertex and triangles 3 ints per triangle, both concatenated across all meshes
        /// in that same order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PrimitiveMeshes
        {
            public int nb_planes;
            public int nb_cylinders;
            public IntPtr nb_vertices;
            public IntPtr vertices;
            public IntPtr nb_triangles;
            public IntPtr triangles;
        };

        /// <summary>
        /// The native side writes the address of its results block through results_ptr, and the
        /// double pointer is why these declarations need an unsafe context.
        /// </summary>
        [DllImport("octopclprimitivedetect", EntryPoint = "primitiveDetection")]
        private static extern unsafe void _primitiveDetection(
            IntPtr octree_manager,
            int primitive_to_detect,
            bool plane_contour_2D,
            int depth,
            float neighborhood_search_coef,
            float max_height_coef,
            float proportion_not_segmented_points,
            float max_radius_curvature_diff_perc,
            int min_support,
            int max_iteration_plane,
            int max_iteration_cylinder,
            float angle_threshold,
            float probability,
            PrimitiveMeshes** results_ptr
            );

        [DllImport("octopclprimitivedetect", EntryPoint = "primitiveDetectionServer")]
        private static extern unsafe void _primitiveDetectionServer(
            IntPtr octree_server_manager,
            int primitive_to_detect,
            bool plane_contour_2D,
            int depth,
            float neighborhood_search_coef,
            float max_height_coef,
            float proportion_not_segmented_points,
            float max_radius_curvature_diff_perc,
            int min_support,
            int max_iteration_plane,
            int max_iteration_cylinder,
            float angle_threshold,
            float probability,
            PrimitiveMeshes** results_ptr
            );

        /// <summary>
        /// Frees a block produced by either detection function. It receives the address of the same
        /// variable that the detection call filled.
        /// </summary>
        [DllImport("octopclprimitivedetect", EntryPoint = "releasePrimitiveMeshes")]
        private static extern unsafe void _releasePrimitiveMeshes(PrimitiveMeshes** results_ptr);

        /// <summary>
        /// Appends to the given lists without clearing them, so callers must clear them first if
        /// they want only this run's meshes.
        /// </summary>
        public static unsafe void compute_octree(
            IntPtr manager,
            int primitive_to_detect,
            bool plane_contour_2D,
            int depth,
            float neighborhood_search_coef,
            float max_height_coef,
            float proportion_not_segmented_points,
            float max_radius_curvature_diff_perc,
            int min_support,
            int max_iteration_plane,
            int max_iteration_cylinder,
            float angle_threshold,
            float probability,
            ref List<Mesh> plane_meshes,
            ref List<Mesh> cylinder_meshes
           )
        {
            PrimitiveMeshes* results_ptr;

            _primitiveDetection(
                manager,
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
                &results_ptr
               );

            // Copies the results into managed arrays and meshes while the native memory is still
            // valid.
            convert(results_ptr, ref plane_meshes, ref cylinder_meshes);

            // After this call results_ptr must not be read again, since the Mesh objects hold
            // managed copies of the data.
            _releasePrimitiveMeshes(&results_ptr);
        }


        /// <summary>
        /// Follows the same flow as compute_octree but uses the server entry point, which Extract
        /// calls with the Manager of an OctopclTreeServer.
        /// </summary>
        public static unsafe void compute_octree_server(
            IntPtr manager,
            int primitive_to_detect,
            bool plane_contour_2D,
            int depth,
            float neighborhood_search_coef,
            float max_height_coef,
            float proportion_not_segmented_points,
            float max_radius_curvature_diff_perc,
            int min_support,
            int max_iteration_plane,
            int max_iteration_cylinder,
            float angle_threshold,
            float probability,
            ref List<Mesh> plane_meshes,
            ref List<Mesh> cylinder_meshes
           )
        {
            PrimitiveMeshes* results_ptr;


            _primitiveDetectionServer(
                manager,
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
                &results_ptr
               );

            convert(results_ptr, ref plane_meshes, ref cylinder_meshes);

            _releasePrimitiveMeshes(&results_ptr);
        }


        /// <summary>
        /// Counts of zero for both planes and cylinders yield empty arrays and no meshes. Entry k
        /// of the count arrays is plane k for k &lt; nb_planes and cylinder k - nb_planes after
        /// that.
        /// </summary>
        private static unsafe void convert(PrimitiveMeshes* primitive_meshes, ref List<Mesh> plane_meshes, ref List<Mesh> cylinder_meshes)
        {
            int count = primitive_meshes->nb_planes + primitive_meshes->nb_cylinders;

            int[] nb_vertices = new int[count];
            // Copies all per-mesh vertex counts in one block, and the ToInt64 round trip rebuilds
            // the same address.
            IntPtr nb_vertices_ptr = new IntPtr(primitive_meshes->nb_vertices.ToInt64());
            Marshal.Copy(nb_vertices_ptr, nb_vertices, 0, count);

            int[] nb_triangles = new int[count];
            IntPtr nb_triangles_ptr = new IntPtr(primitive_meshes->nb_triangles.ToInt64());
            Marshal.Copy(nb_triangles_ptr, nb_triangles, 0, count);

            // v_pos and t_pos are global cursors into the packed vertex and triangle arrays and
            // are never reset, so each mesh starts where the previous one ended. For example,
            // planes with 4 and 6 vertices put the first cylinder's vertices at v_pos 10, which is
            // byte offset 120.
            int v_pos = 0;
            int t_pos = 0;
            for (int i = 0; i < primitive_meshes->nb_planes; i++)
            {
                Mesh mesh = new Mesh();
                mesh.name = "plane_" + i;

                // Vertices
                Vector3[] vertices = new Vector3[nb_vertices[i]];
                float[] vertex = new float[3];
                for (int j = 0; j < nb_vertices[i]; j++)
                {
                    // Each vertex takes 12 bytes: three 4-byte floats.
                    IntPtr vertex_ptr = new IntPtr(primitive_meshes->vertices.ToInt64() + (12) * v_pos);
                    Marshal.Copy(vertex_ptr, vertex, 0, 3); //x,y,z

                    // Indexing an array element of a struct type writes straight into the stored
                    // Vector3.
                    vertices[j][0] = vertex[0];
                    vertices[j][1] = vertex[1];
                    vertices[j][2] = vertex[2];
                    v_pos++;
                }
                // The default 16-bit index format cannot address this many vertices, so 32-bit
                // indices are set before the vertices, which Unity would otherwise reject.
                if (vertices.Length >= 65534)
                    mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = vertices;

                // Triangles
                int[] triangles = new int[(nb_triangles[i])*3];

                for (int j = 0; j < nb_triangles[i]; j++)
                {
                    // Triangle t_pos starts at byte t_pos * 12, with its three indices at +0, +4
                    // and +8, so t_pos 5 reads bytes 60, 64 and 68. Indices are copied unchanged,
                    // so they must already count from this mesh's own first vertex.
                    triangles[j*3] = Marshal.ReadInt32(primitive_meshes->triangles, t_pos * 3 * 4);
                    triangles[j*3+1] = Marshal.ReadInt32(primitive_meshes->triangles, (t_pos * 3 * 4) + 4);
                    triangles[j*3+2] = Marshal.ReadInt32(primitive_meshes->triangles, (t_pos * 3 * 4) + 8);
                    t_pos++;
                }
                // Assigned after the vertices, because Unity rejects indices outside the current
                // vertex array.
                mesh.triangles = triangles;

                mesh.RecalculateBounds();

                plane_meshes.Add(mesh);
            }

            // Cylinder names restart at cylinder_0, while both cursors carry on from the last
            // plane.
            for (int i = 0; i < primitive_meshes->nb_cylinders; i++)
            {
                Mesh mesh = new Mesh();
                mesh.name = "cylinder_" + i;

                // Vertices
                int vertices_nb = nb_vertices[i+primitive_meshes->nb_planes];
                Vector3[] vertices = new Vector3[vertices_nb];
                float[] vertex = new float[3];
                for (int j = 0; j < vertices_nb; j++)
                {
                    IntPtr vertex_ptr = new IntPtr(primitive_meshes->vertices.ToInt64() + (12) * v_pos);
                    Marshal.Copy(vertex_ptr, vertex, 0, 3); //x,y,z

                    vertices[j][0] = vertex[0];
                    vertices[j][1] = vertex[1];
                    vertices[j][2] = vertex[2];
                    v_pos++;
                }
                // The same switch to 32-bit indices as for planes, and it must come before the
                // vertices are assigned.
                if (vertices.Length >= 65534)
                    mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = vertices;

                // Triangles
                int triangles_nb = nb_triangles[i+primitive_meshes->nb_planes];
                int[] triangles = new int[(triangles_nb)*3];

                for (int j = 0; j < triangles_nb; j++)
                {
                    triangles[j*3] = Marshal.ReadInt32(primitive_meshes->triangles, t_pos * 3 * 4);
                    triangles[j*3+1] = Marshal.ReadInt32(primitive_meshes->triangles, (t_pos * 3 * 4) + 4);
                    triangles[j*3+2] = Marshal.ReadInt32(primitive_meshes->triangles, (t_pos * 3 * 4) + 8);
                    t_pos++;
                }
                mesh.triangles = triangles;

                mesh.RecalculateBounds();

                cylinder_meshes.Add(mesh);
            }
        }
    }
}
