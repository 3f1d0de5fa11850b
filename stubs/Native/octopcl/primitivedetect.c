/* Stand-in for the octopcl primitive-detection library (liboctopclprimitivedetect), called by
 * cysario.unity.octopcl.bindings.PrimitiveDetection. A plain stand-in: plane and cylinder fitting
 * is the point-cloud engine's work and is not part of this build, so every detection returns an
 * empty result (no planes, no cylinders); releasePrimitiveMeshes frees it. */
#include <stdlib.h>

typedef struct {
    int nb_planes;
    int nb_cylinders;
    int *nb_vertices;
    float *vertices;
    int *nb_triangles;
    int *triangles;
} PrimitiveMeshes;

/* The arrays are allocated even when empty: the caller copies from them with a zero count. */
static PrimitiveMeshes *empty_result(void)
{
    PrimitiveMeshes *result = calloc(1, sizeof *result);
    result->nb_vertices = calloc(1, sizeof(int));
    result->vertices = calloc(3, sizeof(float));
    result->nb_triangles = calloc(1, sizeof(int));
    result->triangles = calloc(3, sizeof(int));
    return result;
}

/* bool arguments arrive as 4-byte ints (the default .NET marshalling). */
void primitiveDetection(void *octree_manager, int primitive_to_detect, int plane_contour_2D,
                        int depth, float neighborhood_search_coef, float max_height_coef,
                        float proportion_not_segmented_points, float max_radius_curvature_diff_perc,
                        int min_support, int max_iteration_plane, int max_iteration_cylinder,
                        float angle_threshold, float probability, PrimitiveMeshes **results_ptr)
{
    *results_ptr = empty_result();
}

void primitiveDetectionServer(void *octree_server_manager, int primitive_to_detect,
                              int plane_contour_2D, int depth, float neighborhood_search_coef,
                              float max_height_coef, float proportion_not_segmented_points,
                              float max_radius_curvature_diff_perc, int min_support,
                              int max_iteration_plane, int max_iteration_cylinder,
                              float angle_threshold, float probability,
                              PrimitiveMeshes **results_ptr)
{
    *results_ptr = empty_result();
}

void releasePrimitiveMeshes(PrimitiveMeshes **results_ptr)
{
    PrimitiveMeshes *result = *results_ptr;
    if (result == NULL)
        return;
    free(result->nb_vertices);
    free(result->vertices);
    free(result->nb_triangles);
    free(result->triangles);
    free(result);
    *results_ptr = NULL;
}
