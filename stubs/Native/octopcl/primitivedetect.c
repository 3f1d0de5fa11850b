/* Stand-in for the octopcl primitive-detection library (liboctopclprimitivedetect), called by
 * cysario.unity.octopcl.bindings.PrimitiveDetection. It reads the points a tree publishes in its
 * manager (a point count, then x, y, z floats per point, as OctopclTree.ExportNodes writes them; a
 * null manager is an empty cloud) and detects planes (primitive 1), cylinders (2) or both (3) with
 * RANSAC over the points and their normals:
 * - point spacing: the mean nearest-neighbour distance; the neighbourhood radius, which is also the
 *   distance tolerance of an inlier, is neighborhood_search_coef times the spacing;
 * - normals: the smallest principal axis of each point's neighbourhood, where that neighbourhood is
 *   a surface (its thickness against its width within angle_threshold; scattered points have none);
 * - an inlier lies within the tolerance of the shape and its normal within angle_threshold
 *   (radians) of the shape's normal; a cylinder is drawn from two points whose normals differ by
 *   more than angle_threshold and whose radii differ by at most max_radius_curvature_diff_perc
 *   (a fraction of the radius);
 * - each search stops after max_iteration_plane / max_iteration_cylinder draws, or sooner once the
 *   best shape so far would have been drawn with the given probability; the best shape is refitted
 *   to its inliers (plane: principal axes; cylinder: axis from the normals, circle by least squares);
 * - the larger of the best plane and best cylinder is kept if it has min_support inliers, its
 *   inliers leave the cloud, and the search repeats until proportion_not_segmented_points of the
 *   cloud is left.
 * A plane's mesh is its inliers' convex outline in the plane (plane_contour_2D: projected onto
 * it; otherwise at the outline points themselves), triangulated as a fan; a cylinder's mesh is a
 * tube over its inliers' extent along the axis. depth and max_height_coef steer the engine's
 * octree, which this stand-in does not build: they are unused. The random draws start from a fixed
 * seed, so a run repeats. releasePrimitiveMeshes frees the result. */
#include <math.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int nb_planes;
    int nb_cylinders;
    int *nb_vertices;
    float *vertices;
    int *nb_triangles;
    int *triangles;
} PrimitiveMeshes;

typedef struct { double x, y, z; } vec3;

static vec3 add(vec3 a, vec3 b) { return (vec3){a.x + b.x, a.y + b.y, a.z + b.z}; }
static vec3 sub(vec3 a, vec3 b) { return (vec3){a.x - b.x, a.y - b.y, a.z - b.z}; }
static vec3 scale(vec3 a, double s) { return (vec3){a.x * s, a.y * s, a.z * s}; }
static double dot(vec3 a, vec3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static vec3 cross(vec3 a, vec3 b) { return (vec3){a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; }
static double norm(vec3 a) { return sqrt(dot(a, a)); }
static vec3 unit(vec3 a) { double l = norm(a); return l > 0 ? scale(a, 1 / l) : a; }

enum { PLANE = 1, CYLINDER = 2 };

/* A plane (c a point of it, d its normal) or a cylinder (c a point of its axis, d the axis, r the radius). */
typedef struct { int kind; vec3 c, d; double r; } Shape;

typedef struct {
    int n;
    vec3 *p;
    vec3 *normal;       /* unit; zero where a point's neighbourhood is no surface */
    int *free_points;   /* the points no primitive has taken yet */
    int nb_free;
    double tolerance;
    double cos_angle;
    unsigned long long rng;
} Cloud;

static int random_below(Cloud *cl, int n)
{
    cl->rng ^= cl->rng << 13;
    cl->rng ^= cl->rng >> 7;
    cl->rng ^= cl->rng << 17;
    return (int)(cl->rng % (unsigned long long)n);
}

static int random_free_point(Cloud *cl) { return cl->free_points[random_below(cl, cl->nb_free)]; }

static void add_outer(double m[3][3], vec3 v)
{
    double a[3] = {v.x, v.y, v.z};
    for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++)
            m[i][j] += a[i] * a[j];
}

/* The unit eigenvector of the symmetric matrix a for its smallest eigenvalue (Jacobi rotations; a is
 * left diagonal, holding the eigenvalues). */
static vec3 smallest_eigenvector(double a[3][3])
{
    double v[3][3] = {{1, 0, 0}, {0, 1, 0}, {0, 0, 1}};
    for (int sweep = 0; sweep < 50; sweep++) {
        if (a[0][1] * a[0][1] + a[0][2] * a[0][2] + a[1][2] * a[1][2] < 1e-30)
            break;
        for (int p = 0; p < 2; p++)
            for (int q = p + 1; q < 3; q++) {
                if (a[p][q] == 0)
                    continue;
                double theta = (a[q][q] - a[p][p]) / (2 * a[p][q]);
                double t = (theta >= 0 ? 1 : -1) / (fabs(theta) + sqrt(theta * theta + 1));
                double c = 1 / sqrt(t * t + 1), s = t * c;
                for (int k = 0; k < 3; k++) {
                    double kp = a[k][p], kq = a[k][q];
                    a[k][p] = c * kp - s * kq;
                    a[k][q] = s * kp + c * kq;
                }
                for (int k = 0; k < 3; k++) {
                    double pk = a[p][k], qk = a[q][k];
                    a[p][k] = c * pk - s * qk;
                    a[q][k] = s * pk + c * qk;
                }
                for (int k = 0; k < 3; k++) {
                    double kp = v[k][p], kq = v[k][q];
                    v[k][p] = c * kp - s * kq;
                    v[k][q] = s * kp + c * kq;
                }
            }
    }
    int m = 0;
    for (int k = 1; k < 3; k++)
        if (a[k][k] < a[m][m])
            m = k;
    return (vec3){v[0][m], v[1][m], v[2][m]};
}

/* Two unit vectors completing the unit vector n to an orthonormal frame. */
static void frame(vec3 n, vec3 *e1, vec3 *e2)
{
    *e1 = unit(cross(n, fabs(n.x) < 0.9 ? (vec3){1, 0, 0} : (vec3){0, 1, 0}));
    *e2 = cross(n, *e1);
}

static long long cell(double v, double low, double size) { return (long long)floor((v - low) / size); }

static unsigned bucket(long long x, long long y, long long z, unsigned mask)
{
    return (unsigned)((x * 73856093LL) ^ (y * 19349663LL) ^ (z * 83492791LL)) & mask;
}

/* Mean distance to the nearest other point, over up to 256 points spread through the cloud. */
static double point_spacing(const Cloud *cl)
{
    int step = cl->n / 256 + 1, count = 0;
    double sum = 0;
    for (int i = 0; i < cl->n; i += step) {
        double nearest = INFINITY;
        for (int j = 0; j < cl->n; j++) {
            double d = norm(sub(cl->p[j], cl->p[i]));
            if (d > 0 && d < nearest)
                nearest = d;
        }
        if (isfinite(nearest)) {
            sum += nearest;
            count++;
        }
    }
    return count ? sum / count : 0;
}

/* Each point's normal from its neighbours within radius, found through a hashed grid of that cell size. */
static void estimate_normals(Cloud *cl, double radius)
{
    vec3 low = cl->p[0];
    for (int i = 1; i < cl->n; i++) {
        low.x = fmin(low.x, cl->p[i].x);
        low.y = fmin(low.y, cl->p[i].y);
        low.z = fmin(low.z, cl->p[i].z);
    }
    unsigned size = 1;
    while (size < 2u * (unsigned)cl->n)
        size <<= 1;
    int *start = calloc(size + 1, sizeof(int)), *next = malloc(size * sizeof(int));
    int *order = malloc(cl->n * sizeof(int));
    unsigned *point_bucket = malloc(cl->n * sizeof(unsigned));
    for (int i = 0; i < cl->n; i++) {
        point_bucket[i] = bucket(cell(cl->p[i].x, low.x, radius), cell(cl->p[i].y, low.y, radius),
                                 cell(cl->p[i].z, low.z, radius), size - 1);
        start[point_bucket[i] + 1]++;
    }
    for (unsigned b = 0; b < size; b++)
        start[b + 1] += start[b];
    memcpy(next, start, size * sizeof(int));
    for (int i = 0; i < cl->n; i++)
        order[next[point_bucket[i]]++] = i;

    for (int i = 0; i < cl->n; i++) {
        long long cx = cell(cl->p[i].x, low.x, radius), cy = cell(cl->p[i].y, low.y, radius);
        long long cz = cell(cl->p[i].z, low.z, radius);
        double products[3][3] = {{0}};
        vec3 sum = {0, 0, 0};
        int count = 0;
        for (long long x = cx - 1; x <= cx + 1; x++)
            for (long long y = cy - 1; y <= cy + 1; y++)
                for (long long z = cz - 1; z <= cz + 1; z++) {
                    unsigned b = bucket(x, y, z, size - 1);
                    for (int k = start[b]; k < start[b + 1]; k++) {
                        vec3 q = cl->p[order[k]];
                        vec3 d = sub(q, cl->p[i]);
                        /* Another cell may share the bucket: count each neighbour from its own cell only. */
                        if (cell(q.x, low.x, radius) != x || cell(q.y, low.y, radius) != y ||
                            cell(q.z, low.z, radius) != z || norm(d) > radius)
                            continue;
                        add_outer(products, d);
                        sum = add(sum, d);
                        count++;
                    }
                }
        cl->normal[i] = (vec3){0, 0, 0};
        if (count < 3)
            continue;
        vec3 mean = scale(sum, 1.0 / count);
        double covariance[3][3];
        double m[3] = {mean.x, mean.y, mean.z};
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                covariance[r][c] = products[r][c] / count - m[r] * m[c];
        vec3 normal = smallest_eigenvector(covariance);
        double low = fmin(covariance[0][0], fmin(covariance[1][1], covariance[2][2]));
        double high = fmax(covariance[0][0], fmax(covariance[1][1], covariance[2][2]));
        double middle = covariance[0][0] + covariance[1][1] + covariance[2][2] - low - high;
        /* Only a surface has a normal: its neighbourhood's thickness against its width stays within the angle threshold. */
        if (low <= middle * (1 / (cl->cos_angle * cl->cos_angle) - 1))
            cl->normal[i] = unit(normal);
    }
    free(start);
    free(next);
    free(order);
    free(point_bucket);
}

static int fits(const Cloud *cl, int i, const Shape *s)
{
    vec3 d = sub(cl->p[i], s->c);
    if (s->kind == PLANE)
        return fabs(dot(d, s->d)) <= cl->tolerance && fabs(dot(cl->normal[i], s->d)) >= cl->cos_angle;
    vec3 radial = sub(d, scale(s->d, dot(d, s->d)));
    double distance = norm(radial);
    return distance > 0 && fabs(distance - s->r) <= cl->tolerance &&
           fabs(dot(cl->normal[i], radial)) >= cl->cos_angle * distance;
}

/* The free points the shape fits, written to inliers when it is not null; returns their count. */
static int inliers_of(const Cloud *cl, const Shape *s, int *inliers)
{
    int count = 0;
    for (int k = 0; k < cl->nb_free; k++)
        if (fits(cl, cl->free_points[k], s)) {
            if (inliers)
                inliers[count] = cl->free_points[k];
            count++;
        }
    return count;
}

static int sample_plane(Cloud *cl, Shape *s)
{
    vec3 a = cl->p[random_free_point(cl)], b = cl->p[random_free_point(cl)], c = cl->p[random_free_point(cl)];
    vec3 n = cross(sub(b, a), sub(c, a));
    if (norm(n) == 0)
        return 0;
    *s = (Shape){PLANE, a, unit(n), 0};
    return 1;
}

/* The cylinder whose axis is normal to both sampled normals, centred where the normal lines meet. */
static int sample_cylinder(Cloud *cl, double radius_difference, Shape *s)
{
    int i = random_free_point(cl), j = random_free_point(cl);
    vec3 n1 = cl->normal[i], n2 = cl->normal[j];
    vec3 axis = cross(n1, n2);
    if (norm(axis) < sqrt(1 - cl->cos_angle * cl->cos_angle))
        return 0;
    /* Closest points of the lines p1 + t n1 and p2 + u n2 (unit normals, both normal to the axis). */
    vec3 w = sub(cl->p[i], cl->p[j]);
    double b = dot(n1, n2), d = dot(n1, w), e = dot(n2, w);
    double t = (b * e - d) / (1 - b * b), u = (e - b * d) / (1 - b * b);
    double r = (fabs(t) + fabs(u)) / 2;
    if (r == 0 || fabs(fabs(t) - fabs(u)) > radius_difference * r)
        return 0;
    vec3 c = scale(add(add(cl->p[i], scale(n1, t)), add(cl->p[j], scale(n2, u))), 0.5);
    *s = (Shape){CYLINDER, c, unit(axis), r};
    return 1;
}

static double determinant(double m[3][3])
{
    return m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1]) - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0]) +
           m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
}

/* Fits the shape to its inliers: a plane through their centroid along their principal axes; a
 * cylinder's axis normal to their normals and its circle by least squares (x² + y² + Dx + Ey + F = 0). */
static void refit(const Cloud *cl, Shape *s, const int *inliers, int count)
{
    double m[3][3] = {{0}};
    if (s->kind == PLANE) {
        vec3 centroid = {0, 0, 0};
        for (int k = 0; k < count; k++)
            centroid = add(centroid, scale(cl->p[inliers[k]], 1.0 / count));
        for (int k = 0; k < count; k++)
            add_outer(m, sub(cl->p[inliers[k]], centroid));
        s->c = centroid;
        s->d = unit(smallest_eigenvector(m));
        return;
    }
    for (int k = 0; k < count; k++)
        add_outer(m, cl->normal[inliers[k]]);
    vec3 axis = unit(smallest_eigenvector(m)), e1, e2;
    frame(axis, &e1, &e2);
    double a[3][3] = {{0}}, rhs[3] = {0};
    for (int k = 0; k < count; k++) {
        vec3 d = sub(cl->p[inliers[k]], s->c);
        double row[3] = {dot(d, e1), dot(d, e2), 1}, z = -(row[0] * row[0] + row[1] * row[1]);
        for (int r = 0; r < 3; r++) {
            for (int c = 0; c < 3; c++)
                a[r][c] += row[r] * row[c];
            rhs[r] += row[r] * z;
        }
    }
    double det = determinant(a), solution[3];
    if (det == 0)
        return;
    for (int c = 0; c < 3; c++) {
        double replaced[3][3];
        memcpy(replaced, a, sizeof a);
        for (int r = 0; r < 3; r++)
            replaced[r][c] = rhs[r];
        solution[c] = determinant(replaced) / det;
    }
    double x = -solution[0] / 2, y = -solution[1] / 2, r2 = x * x + y * y - solution[2];
    if (r2 <= 0)
        return;
    s->c = add(s->c, add(scale(e1, x), scale(e2, y)));
    s->d = axis;
    s->r = sqrt(r2);
}

/* The best shape of the kind over the free points (RANSAC, then refitted to its inliers); returns
 * the refitted shape's inlier count. */
static int find_shape(Cloud *cl, int kind, int max_iteration, double probability, double radius_difference,
                      int *inliers, Shape *best)
{
    int best_count = 0, sample_size = kind == PLANE ? 3 : 2;
    double needed = INFINITY;
    for (int iteration = 0; iteration < max_iteration && iteration < needed; iteration++) {
        Shape s;
        if (!(kind == PLANE ? sample_plane(cl, &s) : sample_cylinder(cl, radius_difference, &s)))
            continue;
        int count = inliers_of(cl, &s, NULL);
        if (count > best_count) {
            best_count = count;
            *best = s;
            double missed = 1 - pow((double)count / cl->nb_free, sample_size);
            needed = missed > 0 ? log(1 - probability) / log(missed) : 0;
        }
    }
    if (best_count == 0)
        return 0;
    refit(cl, best, inliers, inliers_of(cl, best, inliers));
    return inliers_of(cl, best, NULL);
}

/* Meshes of one kind, packed as the binding reads them. */
typedef struct {
    int count;
    int *nb_vertices, *nb_triangles;
    float *vertices;
    int nb_vertex_floats, vertex_capacity;
    int *triangles;
    int nb_triangle_ints, triangle_capacity;
} MeshList;

static void begin_mesh(MeshList *m)
{
    m->nb_vertices = realloc(m->nb_vertices, (m->count + 1) * sizeof(int));
    m->nb_triangles = realloc(m->nb_triangles, (m->count + 1) * sizeof(int));
    m->nb_vertices[m->count] = m->nb_triangles[m->count] = 0;
    m->count++;
}

static void add_vertex(MeshList *m, vec3 v)
{
    if (m->nb_vertex_floats + 3 > m->vertex_capacity) {
        m->vertex_capacity = 2 * m->vertex_capacity + 96;
        m->vertices = realloc(m->vertices, m->vertex_capacity * sizeof(float));
    }
    float *f = m->vertices + m->nb_vertex_floats;
    f[0] = (float)v.x, f[1] = (float)v.y, f[2] = (float)v.z;
    m->nb_vertex_floats += 3;
    m->nb_vertices[m->count - 1]++;
}

static void add_triangle(MeshList *m, int a, int b, int c)
{
    if (m->nb_triangle_ints + 3 > m->triangle_capacity) {
        m->triangle_capacity = 2 * m->triangle_capacity + 96;
        m->triangles = realloc(m->triangles, m->triangle_capacity * sizeof(int));
    }
    int *t = m->triangles + m->nb_triangle_ints;
    t[0] = a, t[1] = b, t[2] = c;
    m->nb_triangle_ints += 3;
    m->nb_triangles[m->count - 1]++;
}

typedef struct { double x, y; int point; } Point2;

static int by_x_then_y(const void *a, const void *b)
{
    const Point2 *p = a, *q = b;
    return p->x < q->x ? -1 : p->x > q->x ? 1 : p->y < q->y ? -1 : p->y > q->y ? 1 : 0;
}

static double turn(Point2 o, Point2 a, Point2 b) { return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x); }

/* The plane's inliers' convex outline (monotone chain in the plane's frame), as a triangle fan. */
static void plane_mesh(const Cloud *cl, const Shape *s, const int *inliers, int count, int contour_2D, MeshList *m)
{
    vec3 e1, e2;
    frame(s->d, &e1, &e2);
    Point2 *points = malloc(count * sizeof(Point2)), *hull = malloc((2 * count + 1) * sizeof(Point2));
    for (int k = 0; k < count; k++) {
        vec3 d = sub(cl->p[inliers[k]], s->c);
        points[k] = (Point2){dot(d, e1), dot(d, e2), inliers[k]};
    }
    qsort(points, count, sizeof(Point2), by_x_then_y);
    int h = 0;
    for (int k = 0; k < count; k++) {
        while (h >= 2 && turn(hull[h - 2], hull[h - 1], points[k]) <= 0)
            h--;
        hull[h++] = points[k];
    }
    for (int k = count - 2, lower = h + 1; k >= 0; k--) {
        while (h >= lower && turn(hull[h - 2], hull[h - 1], points[k]) <= 0)
            h--;
        hull[h++] = points[k];
    }
    h--; /* the last point repeats the first */
    if (h >= 3) {
        begin_mesh(m);
        for (int k = 0; k < h; k++)
            add_vertex(m, contour_2D ? add(s->c, add(scale(e1, hull[k].x), scale(e2, hull[k].y))) : cl->p[hull[k].point]);
        for (int k = 1; k + 1 < h; k++)
            add_triangle(m, 0, k, k + 1);
    }
    free(points);
    free(hull);
}

/* A tube of the cylinder's radius from its lowest to its highest inlier along the axis. */
static void cylinder_mesh(const Cloud *cl, const Shape *s, const int *inliers, int count, MeshList *m)
{
    enum { SIDES = 32 };
    double low = INFINITY, high = -INFINITY;
    for (int k = 0; k < count; k++) {
        double t = dot(sub(cl->p[inliers[k]], s->c), s->d);
        low = fmin(low, t);
        high = fmax(high, t);
    }
    vec3 e1, e2;
    frame(s->d, &e1, &e2);
    begin_mesh(m);
    for (int k = 0; k < SIDES; k++) {
        double angle = 2 * M_PI * k / SIDES;
        vec3 radial = scale(add(scale(e1, cos(angle)), scale(e2, sin(angle))), s->r);
        add_vertex(m, add(add(s->c, scale(s->d, low)), radial));
        add_vertex(m, add(add(s->c, scale(s->d, high)), radial));
    }
    for (int k = 0; k < SIDES; k++) {
        int a = 2 * k, b = 2 * ((k + 1) % SIDES);
        add_triangle(m, a, b, a + 1);
        add_triangle(m, a + 1, b, b + 1);
    }
}

/* Planes first, then cylinders, as the binding reads them. The arrays are allocated even when
 * empty: the caller copies from them with a zero count. */
static PrimitiveMeshes *pack(const MeshList *planes, const MeshList *cylinders)
{
    PrimitiveMeshes *result = calloc(1, sizeof *result);
    int meshes = planes->count + cylinders->count;
    int floats = planes->nb_vertex_floats + cylinders->nb_vertex_floats;
    int ints = planes->nb_triangle_ints + cylinders->nb_triangle_ints;
    result->nb_planes = planes->count;
    result->nb_cylinders = cylinders->count;
    result->nb_vertices = calloc(meshes + 1, sizeof(int));
    result->nb_triangles = calloc(meshes + 1, sizeof(int));
    result->vertices = calloc(floats + 3, sizeof(float));
    result->triangles = calloc(ints + 3, sizeof(int));
    const MeshList *lists[2] = {planes, cylinders};
    for (int l = 0, at = 0, at_floats = 0, at_ints = 0; l < 2; l++) {
        const MeshList *m = lists[l];
        if (m->count == 0)
            continue;
        memcpy(result->nb_vertices + at, m->nb_vertices, m->count * sizeof(int));
        memcpy(result->nb_triangles + at, m->nb_triangles, m->count * sizeof(int));
        memcpy(result->vertices + at_floats, m->vertices, m->nb_vertex_floats * sizeof(float));
        memcpy(result->triangles + at_ints, m->triangles, m->nb_triangle_ints * sizeof(int));
        at += m->count;
        at_floats += m->nb_vertex_floats;
        at_ints += m->nb_triangle_ints;
    }
    return result;
}

static void free_mesh_list(MeshList *m)
{
    free(m->nb_vertices);
    free(m->nb_triangles);
    free(m->vertices);
    free(m->triangles);
}

static PrimitiveMeshes *detect(const void *manager, int primitive_to_detect, int plane_contour_2D,
                               float neighborhood_search_coef, float proportion_not_segmented_points,
                               float max_radius_curvature_diff_perc, int min_support, int max_iteration_plane,
                               int max_iteration_cylinder, float angle_threshold, float probability)
{
    Cloud cl = {0};
    MeshList planes = {0}, cylinders = {0};
    if (manager != NULL)
        memcpy(&cl.n, manager, sizeof(int));
    if (cl.n < 0)
        cl.n = 0;
    cl.p = malloc((cl.n + 1) * sizeof(vec3));
    cl.normal = malloc((cl.n + 1) * sizeof(vec3));
    cl.free_points = malloc((cl.n + 1) * sizeof(int));
    int *inliers = malloc((cl.n + 1) * sizeof(int));
    for (int i = 0; i < cl.n; i++) {
        float xyz[3];
        memcpy(xyz, (const char *)manager + sizeof(int) + i * sizeof xyz, sizeof xyz);
        cl.p[i] = (vec3){xyz[0], xyz[1], xyz[2]};
        cl.free_points[i] = i;
    }
    cl.nb_free = cl.n;
    cl.tolerance = neighborhood_search_coef * point_spacing(&cl);
    cl.cos_angle = cos(angle_threshold);
    cl.rng = 0x9E3779B97F4A7C15ULL;
    if (cl.tolerance > 0)
        estimate_normals(&cl, cl.tolerance);

    while (cl.tolerance > 0 && cl.nb_free >= 3 && cl.nb_free >= min_support &&
           cl.nb_free > proportion_not_segmented_points * cl.n) {
        Shape plane, cylinder;
        int on_plane = 0, on_cylinder = 0;
        if (primitive_to_detect & PLANE)
            on_plane = find_shape(&cl, PLANE, max_iteration_plane, probability, 0, inliers, &plane);
        if (primitive_to_detect & CYLINDER)
            on_cylinder = find_shape(&cl, CYLINDER, max_iteration_cylinder, probability,
                                     max_radius_curvature_diff_perc, inliers, &cylinder);
        const Shape *best = on_plane >= on_cylinder ? &plane : &cylinder;
        int count = on_plane >= on_cylinder ? on_plane : on_cylinder;
        if (count == 0 || count < min_support)
            break;
        inliers_of(&cl, best, inliers);
        if (best->kind == PLANE)
            plane_mesh(&cl, best, inliers, count, plane_contour_2D, &planes);
        else
            cylinder_mesh(&cl, best, inliers, count, &cylinders);
        /* The inliers leave the free points. */
        int kept = 0;
        for (int k = 0; k < cl.nb_free; k++)
            if (!fits(&cl, cl.free_points[k], best))
                cl.free_points[kept++] = cl.free_points[k];
        cl.nb_free = kept;
    }

    PrimitiveMeshes *result = pack(&planes, &cylinders);
    free_mesh_list(&planes);
    free_mesh_list(&cylinders);
    free(cl.p);
    free(cl.normal);
    free(cl.free_points);
    free(inliers);
    return result;
}

/* bool arguments arrive as 4-byte ints (the default .NET marshalling). */
void primitiveDetection(void *octree_manager, int primitive_to_detect, int plane_contour_2D,
                        int depth, float neighborhood_search_coef, float max_height_coef,
                        float proportion_not_segmented_points, float max_radius_curvature_diff_perc,
                        int min_support, int max_iteration_plane, int max_iteration_cylinder,
                        float angle_threshold, float probability, PrimitiveMeshes **results_ptr)
{
    *results_ptr = detect(octree_manager, primitive_to_detect, plane_contour_2D, neighborhood_search_coef,
                          proportion_not_segmented_points, max_radius_curvature_diff_perc, min_support,
                          max_iteration_plane, max_iteration_cylinder, angle_threshold, probability);
}

/* The server's manager holds its points the same way. */
void primitiveDetectionServer(void *octree_server_manager, int primitive_to_detect,
                              int plane_contour_2D, int depth, float neighborhood_search_coef,
                              float max_height_coef, float proportion_not_segmented_points,
                              float max_radius_curvature_diff_perc, int min_support,
                              int max_iteration_plane, int max_iteration_cylinder,
                              float angle_threshold, float probability,
                              PrimitiveMeshes **results_ptr)
{
    *results_ptr = detect(octree_server_manager, primitive_to_detect, plane_contour_2D, neighborhood_search_coef,
                          proportion_not_segmented_points, max_radius_curvature_diff_perc, min_support,
                          max_iteration_plane, max_iteration_cylinder, angle_threshold, probability);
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
