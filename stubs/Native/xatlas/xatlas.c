/* Stand-in for the xatlas C API EvteTix's XAtlasNative/XAtlasWrapper call (xatlasCreate ...
 * xatlasPackCharts). Debian has no xatlas package. It charts each mesh by flood-filling
 * triangles that share a vertex and face within the chart options' normal threshold of the
 * chart's first triangle, projects each chart on the plane of that normal, and lays the charts
 * out on a square grid, one cell per chart, each scaled to fit its cell inside the padding.
 * UVs are normalised to [0,1]; a vertex used by several charts is split (xref = input vertex).
 * The struct layouts match the managed declarations in XAtlasNative.cs. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { const float *positionData, *normalData; const uint32_t *indexData;
                 uint32_t vertexCount, positionStride, normalStride, indexCount, indexFormat; } xmeshdecl;
typedef struct { float normalThreshold; } xchartoptions;
typedef struct { uint32_t resolution, padding, maxChartSize; } xpackoptions;
typedef struct { float u, v; uint32_t xref; } xvertex;
typedef struct { xvertex *vertexArray; uint32_t *indexArray; uint32_t vertexCount, indexCount, chartCount; } xmesh;
typedef int (*xprogress)(int category, int progress, void *user);

typedef struct { float n[3], u[3], v[3], min[2], max[2]; } chart;
typedef struct {
    float *pos; uint32_t *idx; uint32_t nv, ni;
    uint32_t *tri_chart, *chart_tris, *chart_begin; /* charts' triangles, grouped (CSR) */
    chart *charts; uint32_t ncharts;
} inmesh;
typedef struct {
    uint32_t width, height, atlasCount, meshCount; xmesh *meshes; /* read by the wrapper */
    inmesh *in; uint32_t nin; xprogress progress; void *user;
} xatlas;

enum { PROGRESS_ADD_MESH, PROGRESS_COMPUTE_CHARTS, PROGRESS_PACK_CHARTS, PROGRESS_BUILD_OUTPUT };

static void report(xatlas *a, int category)
{
    if (a->progress) a->progress(category, 100, a->user);
}

static void free_output(xatlas *a)
{
    for (uint32_t i = 0; i < a->meshCount; i++) { free(a->meshes[i].vertexArray); free(a->meshes[i].indexArray); }
    free(a->meshes);
    a->meshes = NULL; a->meshCount = 0; a->width = a->height = a->atlasCount = 0;
}

static void free_charts(inmesh *m)
{
    free(m->tri_chart); free(m->chart_tris); free(m->chart_begin); free(m->charts);
    m->tri_chart = m->chart_tris = m->chart_begin = NULL; m->charts = NULL; m->ncharts = 0;
}

xatlas *xatlasCreate(void) { return calloc(1, sizeof(xatlas)); }

void xatlasDestroy(xatlas *a)
{
    free_output(a);
    for (uint32_t i = 0; i < a->nin; i++) { free(a->in[i].pos); free(a->in[i].idx); free_charts(&a->in[i]); }
    free(a->in);
    free(a);
}

void xatlasMeshDeclInit(xmeshdecl *d) { memset(d, 0, sizeof(*d)); d->indexFormat = 1; }
void xatlasChartOptionsInit(xchartoptions *o) { o->normalThreshold = 0.7f; }
void xatlasPackOptionsInit(xpackoptions *o) { o->resolution = 1024; o->padding = 1; o->maxChartSize = 0; }
void xatlasSetProgressCallback(xatlas *a, xprogress cb, void *user) { a->progress = cb; a->user = user; }

const char *xatlasAddMeshErrorString(int error)
{
    return error == 0 ? "Success" : "Index out of range";
}

/* Copies the positions (any stride) and 32-bit indices; normals are not needed (charts follow face normals). */
int xatlasAddMesh(xatlas *a, const xmeshdecl *d, uint32_t hint)
{
    (void)hint;
    for (uint32_t i = 0; i < d->indexCount; i++)
        if (d->indexData[i] >= d->vertexCount) return 1;
    a->in = realloc(a->in, (a->nin + 1) * sizeof(inmesh));
    inmesh *m = &a->in[a->nin++];
    memset(m, 0, sizeof(*m));
    m->nv = d->vertexCount; m->ni = d->indexCount;
    m->pos = malloc((size_t)m->nv * 3 * sizeof(float));
    m->idx = malloc((size_t)m->ni * sizeof(uint32_t));
    for (uint32_t v = 0; v < m->nv; v++)
        memcpy(&m->pos[v * 3], (const char *)d->positionData + (size_t)v * d->positionStride, 3 * sizeof(float));
    memcpy(m->idx, d->indexData, (size_t)m->ni * sizeof(uint32_t));
    report(a, PROGRESS_ADD_MESH);
    return 0;
}

static void tri_normal(const inmesh *m, uint32_t t, float n[3])
{
    const float *p0 = &m->pos[m->idx[t * 3] * 3], *p1 = &m->pos[m->idx[t * 3 + 1] * 3], *p2 = &m->pos[m->idx[t * 3 + 2] * 3];
    float e1[3] = { p1[0] - p0[0], p1[1] - p0[1], p1[2] - p0[2] }, e2[3] = { p2[0] - p0[0], p2[1] - p0[1], p2[2] - p0[2] };
    n[0] = e1[1] * e2[2] - e1[2] * e2[1]; n[1] = e1[2] * e2[0] - e1[0] * e2[2]; n[2] = e1[0] * e2[1] - e1[1] * e2[0];
    float l = sqrtf(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
    for (int k = 0; k < 3; k++) n[k] = l > 0 ? n[k] / l : 0;
}

static float dot3(const float *a, const float *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

static void compute_charts(inmesh *m, float threshold)
{
    uint32_t nt = m->ni / 3;
    free_charts(m);
    float *normals = malloc((size_t)nt * 3 * sizeof(float));
    for (uint32_t t = 0; t < nt; t++) tri_normal(m, t, &normals[t * 3]);
    /* vertex -> triangles (CSR) */
    uint32_t *vbegin = calloc(m->nv + 1, sizeof(uint32_t)), *vtris = malloc((size_t)m->ni * sizeof(uint32_t));
    for (uint32_t i = 0; i < m->ni; i++) vbegin[m->idx[i] + 1]++;
    for (uint32_t v = 0; v < m->nv; v++) vbegin[v + 1] += vbegin[v];
    uint32_t *fill = malloc((size_t)(m->nv + 1) * sizeof(uint32_t));
    memcpy(fill, vbegin, (size_t)(m->nv + 1) * sizeof(uint32_t));
    for (uint32_t i = 0; i < m->ni; i++) vtris[fill[m->idx[i]]++] = i / 3;
    /* flood fill: the queue is the chart's triangle list, so charts come out grouped */
    m->tri_chart = malloc((size_t)nt * sizeof(uint32_t));
    m->chart_tris = malloc((size_t)nt * sizeof(uint32_t));
    m->chart_begin = malloc((size_t)(nt + 1) * sizeof(uint32_t));
    m->charts = calloc(nt ? nt : 1, sizeof(chart));
    for (uint32_t t = 0; t < nt; t++) m->tri_chart[t] = UINT32_MAX;
    uint32_t tail = 0;
    for (uint32_t seed = 0; seed < nt; seed++) {
        if (m->tri_chart[seed] != UINT32_MAX) continue;
        uint32_t c = m->ncharts++, head = tail;
        chart *ch = &m->charts[c];
        memcpy(ch->n, &normals[seed * 3], sizeof(ch->n));
        m->chart_begin[c] = tail;
        m->tri_chart[seed] = c;
        m->chart_tris[tail++] = seed;
        for (; head < tail; head++)
            for (int k = 0; k < 3; k++) {
                uint32_t v = m->idx[m->chart_tris[head] * 3 + k];
                for (uint32_t j = vbegin[v]; j < vbegin[v + 1]; j++) {
                    uint32_t s = vtris[j];
                    if (m->tri_chart[s] == UINT32_MAX && dot3(&normals[s * 3], ch->n) >= threshold) {
                        m->tri_chart[s] = c;
                        m->chart_tris[tail++] = s;
                    }
                }
            }
        /* projection plane of the chart and its extent in it */
        const float *n = ch->n;
        float ref[3] = { fabsf(n[0]) < 0.9f ? 1.f : 0.f, fabsf(n[0]) < 0.9f ? 0.f : 1.f, 0.f };
        ch->u[0] = n[1] * ref[2] - n[2] * ref[1]; ch->u[1] = n[2] * ref[0] - n[0] * ref[2]; ch->u[2] = n[0] * ref[1] - n[1] * ref[0];
        float l = sqrtf(dot3(ch->u, ch->u));
        if (l == 0) { ch->u[0] = 1; l = 1; } /* degenerate triangle: any axis */
        for (int k = 0; k < 3; k++) ch->u[k] /= l;
        ch->v[0] = n[1] * ch->u[2] - n[2] * ch->u[1]; ch->v[1] = n[2] * ch->u[0] - n[0] * ch->u[2]; ch->v[2] = n[0] * ch->u[1] - n[1] * ch->u[0];
        if (dot3(ch->v, ch->v) == 0) ch->v[1] = 1;
        ch->min[0] = ch->min[1] = INFINITY; ch->max[0] = ch->max[1] = -INFINITY;
        for (uint32_t j = m->chart_begin[c]; j < tail; j++)
            for (int k = 0; k < 3; k++) {
                const float *p = &m->pos[m->idx[m->chart_tris[j] * 3 + k] * 3];
                float uv[2] = { dot3(p, ch->u), dot3(p, ch->v) };
                for (int a = 0; a < 2; a++) { if (uv[a] < ch->min[a]) ch->min[a] = uv[a]; if (uv[a] > ch->max[a]) ch->max[a] = uv[a]; }
            }
    }
    m->chart_begin[m->ncharts] = tail;
    free(normals); free(vbegin); free(vtris); free(fill);
}

void xatlasComputeCharts(xatlas *a, const xchartoptions *o)
{
    for (uint32_t i = 0; i < a->nin; i++) compute_charts(&a->in[i], o->normalThreshold);
    report(a, PROGRESS_COMPUTE_CHARTS);
}

/* Grid layout: cell = 1/n of the atlas side for n*n >= all charts; padding (texels) inside each cell. */
void xatlasPackCharts(xatlas *a, const xpackoptions *o)
{
    free_output(a);
    uint32_t total = 0, res = o->resolution ? o->resolution : 1024;
    for (uint32_t i = 0; i < a->nin; i++) total += a->in[i].ncharts;
    uint32_t n = (uint32_t)ceil(sqrt((double)(total ? total : 1)));
    double cell = 1.0 / n, pad = (double)o->padding / res;
    if (cell - 2 * pad <= 0) pad = 0;
    double size = cell - 2 * pad;
    if (o->maxChartSize && size * res > o->maxChartSize) size = (double)o->maxChartSize / res;
    a->width = a->height = res; a->atlasCount = 1;
    a->meshCount = a->nin;
    a->meshes = calloc(a->nin ? a->nin : 1, sizeof(xmesh));
    uint32_t cellIndex = 0;
    for (uint32_t i = 0; i < a->nin; i++) {
        inmesh *m = &a->in[i];
        xmesh *out = &a->meshes[i];
        out->indexCount = m->ni; out->chartCount = m->ncharts;
        out->indexArray = malloc((size_t)(m->ni ? m->ni : 1) * sizeof(uint32_t));
        out->vertexArray = malloc((size_t)(m->ni ? m->ni : 1) * sizeof(xvertex)); /* at most one per corner */
        uint32_t *slot = malloc((size_t)(m->nv ? m->nv : 1) * sizeof(uint32_t)), *owner = malloc((size_t)(m->nv ? m->nv : 1) * sizeof(uint32_t));
        for (uint32_t v = 0; v < m->nv; v++) owner[v] = UINT32_MAX;
        for (uint32_t c = 0; c < m->ncharts; c++, cellIndex++) {
            const chart *ch = &m->charts[c];
            double extent = fmax(fmax(ch->max[0] - ch->min[0], ch->max[1] - ch->min[1]), 1e-12), scale = size / extent;
            double ou = (cellIndex % n) * cell + pad, ov = (cellIndex / n) * cell + pad;
            for (uint32_t j = m->chart_begin[c]; j < m->chart_begin[c + 1]; j++)
                for (int k = 0; k < 3; k++) {
                    uint32_t t = m->chart_tris[j], v = m->idx[t * 3 + k];
                    if (owner[v] != c) {
                        const float *p = &m->pos[v * 3];
                        xvertex *xv = &out->vertexArray[out->vertexCount];
                        xv->u = (float)fmin(1.0, ou + (dot3(p, ch->u) - ch->min[0]) * scale);
                        xv->v = (float)fmin(1.0, ov + (dot3(p, ch->v) - ch->min[1]) * scale);
                        xv->xref = v;
                        owner[v] = c;
                        slot[v] = out->vertexCount++;
                    }
                    out->indexArray[t * 3 + k] = slot[v];
                }
        }
        free(slot); free(owner);
    }
    report(a, PROGRESS_PACK_CHARTS);
    report(a, PROGRESS_BUILD_OUTPUT);
}

void xatlasGenerate(xatlas *a, const xchartoptions *c, const xpackoptions *p)
{
    xatlasComputeCharts(a, c);
    xatlasPackCharts(a, p);
}
