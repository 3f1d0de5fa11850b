/* Stand-in for the native "unity_mesh_importer" library that 012 (GARTATRO.FbxImporter.Sdk)
 * imports with DllImport. Written over Debian's libassimp: load() reads the file on a thread
 * and fires the ended callback after load() has returned; the scene is then served as flat
 * tables of nodes, meshes (one per node, its assimp meshes as submeshes), materials and
 * textures. ABI as the managed side reads it: bool inside structs is 1 byte, bool arguments
 * and returns are 4-byte ints, the end result is a signed byte (-1 failed, 0 ok, 1 canceled).
 * Textures: only embedded uncompressed ones carry pixels; others report format None. */
#include <assimp/cimport.h>
#include <assimp/scene.h>
#include <assimp/postprocess.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <unistd.h>

typedef void (*progress_cb)(void *sdk, float progress);
typedef void (*ended_cb)(void *sdk, int8_t result);

typedef struct { int id; const char *name; float metallic_factor, smoothness_factor;
    float base_color_r, base_color_g, base_color_b, base_color_a;
    int base_texture_id, normal_texture_id; float normal_texture_scale;
    int alpha_mode; float alpha_cutoff; } sdk_material;
typedef struct { int id; const char *name; int submesh_count, material_count; int *material_ids;
    int index_count, vertex_count; bool has_normals; int uv_count; bool has_tangents, has_colors; } sdk_mesh;
typedef struct { const char *version; } sdk_metadata;
typedef struct { int id; const char *name; int parent_id, children_count; int *children_ids;
    float px, py, pz, rw, rx, ry, rz, sx, sy, sz; int mesh_id; } sdk_node;
typedef struct { int id; const char *name; int root_count; int *root_ids; } sdk_scene;
typedef struct { int index_start, index_count, vertex_start, vertex_count;
    float min_x, min_y, min_z, max_x, max_y, max_z; } sdk_submesh;
typedef struct { int id; const char *name; const char *path; int width, height, format,
    filter_mode, warp_mode, is_linear; } sdk_texture;

typedef struct {
    const struct aiNode *node;  /* flattened depth-first */
    int parent, mesh;           /* mesh group id or -1 */
} node_entry;

typedef struct {
    char error[512];
    char path[4096];
    char name[256];
    double scale;
    int y_up, merge_materials, weld;
    volatile int cancel, returned;
    const struct aiScene *scene;
    progress_cb on_progress;
    ended_cb on_ended;
    pthread_t thread;
    int has_thread;
    node_entry *nodes; int node_count;
    int *mesh_nodes; int mesh_count;   /* node index of each mesh group */
    char **textures; int texture_count; /* unique texture paths */
} sdk_t;

static int zero_ids[1];

void *create_sdk_fbx(void)
{
    sdk_t *s = calloc(1, sizeof(sdk_t));
    s->scale = 1.0; s->y_up = 1;
    return s;
}

static void free_scene(sdk_t *s)
{
    if (s->scene) aiReleaseImport(s->scene);
    s->scene = NULL;
    free(s->nodes); free(s->mesh_nodes);
    for (int i = 0; i < s->texture_count; i++) free(s->textures[i]);
    free(s->textures);
    s->nodes = NULL; s->mesh_nodes = NULL; s->textures = NULL;
    s->node_count = s->mesh_count = s->texture_count = 0;
}

void destroy_sdk(void *p)
{
    sdk_t *s = p;
    if (!s) return;
    /* Destroyed from the ended callback itself: the thread touches nothing after it returns. */
    if (s->has_thread) {
        if (pthread_equal(s->thread, pthread_self())) pthread_detach(s->thread);
        else pthread_join(s->thread, NULL);
    }
    free_scene(s);
    free(s);
}

const char *get_error(void *p) { return ((sdk_t *)p)->error; }
void cancel(void *p) { ((sdk_t *)p)->cancel = 1; }
void scale_factor(void *p, double f) { ((sdk_t *)p)->scale = f; }
void set_y_up_axis(void *p, int y) { ((sdk_t *)p)->y_up = y; }
void optimize_mesh_merge_materials(void *p, int f) { ((sdk_t *)p)->merge_materials = f; }
void optimize_mesh_weld_vertices(void *p, int f) { ((sdk_t *)p)->weld = f; }

static int count_nodes(const struct aiNode *n)
{
    int c = 1;
    for (unsigned i = 0; i < n->mNumChildren; i++) c += count_nodes(n->mChildren[i]);
    return c;
}

static void flatten(sdk_t *s, const struct aiNode *n, int parent)
{
    int id = s->node_count++;
    s->nodes[id].node = n;
    s->nodes[id].parent = parent;
    s->nodes[id].mesh = -1;
    if (n->mNumMeshes > 0) { s->nodes[id].mesh = s->mesh_count; s->mesh_nodes[s->mesh_count++] = id; }
    for (unsigned i = 0; i < n->mNumChildren; i++) flatten(s, n->mChildren[i], id);
}

static int texture_id(sdk_t *s, const struct aiMaterial *m, enum aiTextureType type, int add)
{
    struct aiString path;
    if (aiGetMaterialTexture(m, type, 0, &path, NULL, NULL, NULL, NULL, NULL, NULL) != aiReturn_SUCCESS)
        return -1;
    for (int i = 0; i < s->texture_count; i++)
        if (strcmp(s->textures[i], path.data) == 0) return i;
    if (!add) return -1;
    s->textures = realloc(s->textures, sizeof(char *) * (s->texture_count + 1));
    s->textures[s->texture_count] = strdup(path.data);
    return s->texture_count++;
}

static void *load_thread(void *p)
{
    sdk_t *s = p;
    while (!s->returned) usleep(1000);
    usleep(20000); /* let the caller store load()'s result before the end is reported */
    if (s->on_progress) s->on_progress(s, 0.0f);
    unsigned flags = aiProcess_Triangulate | aiProcess_SortByPType | aiProcess_MakeLeftHanded |
                     aiProcess_FlipWindingOrder;
    if (s->weld) flags |= aiProcess_JoinIdenticalVertices;
    if (s->merge_materials) flags |= aiProcess_RemoveRedundantMaterials;
    struct aiPropertyStore *props = aiCreatePropertyStore();
    aiSetImportPropertyInteger(props, AI_CONFIG_PP_SBP_REMOVE, aiPrimitiveType_POINT | aiPrimitiveType_LINE);
    const struct aiScene *scene = aiImportFileExWithProperties(s->path, flags, NULL, props);
    aiReleasePropertyStore(props);
    int8_t result = 0;
    if (s->cancel) { if (scene) aiReleaseImport(scene); result = 1; }
    else if (!scene || !scene->mRootNode) {
        snprintf(s->error, sizeof s->error, "%s", aiGetErrorString());
        if (scene) aiReleaseImport(scene);
        result = -1;
    } else {
        s->scene = scene;
        struct aiNode *root = scene->mRootNode;
        if (!s->y_up) { /* source is Z-up, now mirrored on z (up = -z): turn it 90 degrees about X into Y-up */
            struct aiMatrix4x4 rot, t = root->mTransformation;
            struct aiVector3D axis = { 1, 0, 0 };
            aiMatrix4FromRotationAroundAxis(&rot, &axis, (float)(M_PI / 2));
            aiMultiplyMatrix4(&rot, &t);
            root->mTransformation = rot;
        }
        int n = count_nodes(root);
        s->nodes = calloc(n, sizeof(node_entry));
        s->mesh_nodes = calloc(n, sizeof(int));
        flatten(s, root, -1);
        for (unsigned i = 0; i < scene->mNumMaterials; i++) {
            texture_id(s, scene->mMaterials[i], aiTextureType_DIFFUSE, 1);
            texture_id(s, scene->mMaterials[i], aiTextureType_NORMALS, 1);
        }
        if (s->on_progress) s->on_progress(s, 1.0f);
    }
    if (s->on_ended) s->on_ended(s, result);
    return NULL;
}

int load(void *p, const char *path, progress_cb progress, ended_cb ended)
{
    sdk_t *s = p;
    if (s->has_thread) { pthread_join(s->thread, NULL); s->has_thread = 0; }
    free_scene(s);
    s->error[0] = 0;
    FILE *f = fopen(path, "rb");
    if (!f) { snprintf(s->error, sizeof s->error, "Cannot open file %s", path); return 0; }
    fclose(f);
    snprintf(s->path, sizeof s->path, "%s", path);
    const char *base = strrchr(path, '/');
    snprintf(s->name, sizeof s->name, "%s", base ? base + 1 : path);
    s->on_progress = progress; s->on_ended = ended;
    s->cancel = 0; s->returned = 0;
    if (pthread_create(&s->thread, NULL, load_thread, s) != 0) {
        snprintf(s->error, sizeof s->error, "Cannot start the load thread");
        return 0;
    }
    s->has_thread = 1;
    s->returned = 1;
    return 1;
}

sdk_metadata *get_metadata(void *p)
{
    sdk_t *s = p;
    sdk_metadata *m = calloc(1, sizeof *m);
    m->version = "";
    if (s->scene && s->scene->mMetaData) {
        const struct aiMetadata *md = s->scene->mMetaData;
        for (unsigned i = 0; i < md->mNumProperties; i++)
            if (strcmp(md->mKeys[i].data, "SourceAsset_FormatVersion") == 0 && md->mValues[i].mType == AI_AISTRING)
                m->version = ((const struct aiString *)md->mValues[i].mData)->data;
    }
    return m;
}
void release_metadata(void *p, sdk_metadata *m) { free(m); }

int scene_count(void *p) { return ((sdk_t *)p)->scene ? 1 : 0; }
sdk_scene *get_scene(void *p, int id)
{
    sdk_t *s = p;
    sdk_scene *sc = calloc(1, sizeof *sc);
    sc->id = id; sc->name = s->name;
    sc->root_count = s->node_count > 0 ? 1 : 0;
    sc->root_ids = zero_ids;
    return sc;
}
void release_scene(void *p, sdk_scene *sc) { free(sc); }

int node_count(void *p) { return ((sdk_t *)p)->node_count; }
sdk_node *get_node(void *p, int id)
{
    sdk_t *s = p;
    const node_entry *e = &s->nodes[id];
    sdk_node *n = calloc(1, sizeof *n);
    n->id = id; n->name = e->node->mName.data; n->parent_id = e->parent; n->mesh_id = e->mesh;
    n->children_count = (int)e->node->mNumChildren;
    n->children_ids = n->children_count ? calloc(n->children_count, sizeof(int)) : zero_ids;
    for (int i = 0, c = 0; i < s->node_count && c < n->children_count; i++)
        if (s->nodes[i].parent == id) n->children_ids[c++] = i;
    struct aiVector3D sc, pos; struct aiQuaternion q;
    aiDecomposeMatrix(&e->node->mTransformation, &sc, &q, &pos);
    n->px = (float)(pos.x * s->scale); n->py = (float)(pos.y * s->scale); n->pz = (float)(pos.z * s->scale);
    n->rw = q.w; n->rx = q.x; n->ry = q.y; n->rz = q.z;
    n->sx = sc.x; n->sy = sc.y; n->sz = sc.z;
    return n;
}
void release_node(void *p, sdk_node *n) { if (n->children_ids != zero_ids) free(n->children_ids); free(n); }

int material_count(void *p) { sdk_t *s = p; return s->scene ? (int)s->scene->mNumMaterials : 0; }
sdk_material *get_material(void *p, int id)
{
    sdk_t *s = p;
    const struct aiMaterial *m = s->scene->mMaterials[id];
    sdk_material *r = calloc(1, sizeof *r);
    static __thread struct aiString name;
    r->id = id;
    r->name = aiGetMaterialString(m, AI_MATKEY_NAME, &name) == aiReturn_SUCCESS ? name.data : "";
    struct aiColor4D c = { 1, 1, 1, 1 };
    if (aiGetMaterialColor(m, AI_MATKEY_BASE_COLOR, &c) != aiReturn_SUCCESS)
        aiGetMaterialColor(m, AI_MATKEY_COLOR_DIFFUSE, &c);
    ai_real opacity = 1, metallic = 0, roughness = 0.5f;
    aiGetMaterialFloatArray(m, AI_MATKEY_OPACITY, &opacity, NULL);
    aiGetMaterialFloatArray(m, AI_MATKEY_METALLIC_FACTOR, &metallic, NULL);
    aiGetMaterialFloatArray(m, AI_MATKEY_ROUGHNESS_FACTOR, &roughness, NULL);
    r->base_color_r = c.r; r->base_color_g = c.g; r->base_color_b = c.b; r->base_color_a = c.a * opacity;
    r->metallic_factor = metallic; r->smoothness_factor = 1 - roughness;
    r->base_texture_id = texture_id(s, m, aiTextureType_DIFFUSE, 0);
    r->normal_texture_id = texture_id(s, m, aiTextureType_NORMALS, 0);
    r->normal_texture_scale = 1;
    r->alpha_mode = r->base_color_a < 1 ? 2 : 0;
    r->alpha_cutoff = 0.5f;
    return r;
}
void release_material(void *p, sdk_material *m) { free(m); }

static const struct aiTexture *embedded(sdk_t *s, int id)
{
    const char *path = s->textures[id];
    if (path[0] == '*') { unsigned i = (unsigned)atoi(path + 1); return i < s->scene->mNumTextures ? s->scene->mTextures[i] : NULL; }
    for (unsigned i = 0; i < s->scene->mNumTextures; i++)
        if (strcmp(s->scene->mTextures[i]->mFilename.data, path) == 0) return s->scene->mTextures[i];
    return NULL;
}

int texture_count(void *p) { return ((sdk_t *)p)->texture_count; }
sdk_texture *get_texture(void *p, int id)
{
    sdk_t *s = p;
    sdk_texture *t = calloc(1, sizeof *t);
    t->id = id; t->name = s->textures[id]; t->path = s->textures[id];
    const struct aiTexture *e = embedded(s, id);
    if (e && e->mHeight > 0) { t->width = (int)e->mWidth; t->height = (int)e->mHeight; t->format = 4; t->filter_mode = 1; }
    return t;
}
void get_texture_data(void *p, sdk_texture *t, unsigned char *data)
{
    const struct aiTexture *e = embedded(p, t->id);
    if (!e || e->mHeight == 0) return;
    for (unsigned i = 0; i < e->mWidth * e->mHeight; i++) {
        data[4 * i] = e->pcData[i].r; data[4 * i + 1] = e->pcData[i].g;
        data[4 * i + 2] = e->pcData[i].b; data[4 * i + 3] = e->pcData[i].a;
    }
}
void release_texture(void *p, sdk_texture *t) { free(t); }

int mesh_count(void *p) { return ((sdk_t *)p)->mesh_count; }

static const struct aiMesh *part(sdk_t *s, int mesh_id, int i)
{
    return s->scene->mMeshes[s->nodes[s->mesh_nodes[mesh_id]].node->mMeshes[i]];
}

sdk_mesh *get_mesh(void *p, int id)
{
    sdk_t *s = p;
    const struct aiNode *node = s->nodes[s->mesh_nodes[id]].node;
    sdk_mesh *m = calloc(1, sizeof *m);
    m->id = id; m->name = node->mName.data;
    m->submesh_count = m->material_count = (int)node->mNumMeshes;
    m->material_ids = calloc(node->mNumMeshes, sizeof(int));
    m->has_normals = m->has_tangents = m->has_colors = true;
    m->uv_count = AI_MAX_NUMBER_OF_TEXTURECOORDS;
    for (unsigned i = 0; i < node->mNumMeshes; i++) {
        const struct aiMesh *a = part(s, id, (int)i);
        m->material_ids[i] = (int)a->mMaterialIndex;
        m->vertex_count += (int)a->mNumVertices;
        m->index_count += 3 * (int)a->mNumFaces;
        m->has_normals &= a->mNormals != NULL;
        m->has_tangents &= a->mTangents != NULL && a->mBitangents != NULL;
        m->has_colors &= a->mColors[0] != NULL;
        int uv = 0;
        while (uv < AI_MAX_NUMBER_OF_TEXTURECOORDS && a->mTextureCoords[uv]) uv++;
        if (uv < m->uv_count) m->uv_count = uv;
    }
    if (node->mNumMeshes == 0) m->uv_count = 0;
    return m;
}
void release_mesh(void *p, sdk_mesh *m) { free(m->material_ids); free(m); }

sdk_submesh *get_submesh(void *p, sdk_mesh *m, int id, int compute_bounds)
{
    sdk_t *s = p;
    sdk_submesh *r = calloc(1, sizeof *r);
    for (int i = 0; i < id; i++) {
        const struct aiMesh *a = part(s, m->id, i);
        r->index_start += 3 * (int)a->mNumFaces;
        r->vertex_start += (int)a->mNumVertices;
    }
    const struct aiMesh *a = part(s, m->id, id);
    r->index_count = 3 * (int)a->mNumFaces;
    r->vertex_count = (int)a->mNumVertices;
    if (compute_bounds && a->mNumVertices > 0) {
        r->min_x = r->min_y = r->min_z = INFINITY; r->max_x = r->max_y = r->max_z = -INFINITY;
        for (unsigned v = 0; v < a->mNumVertices; v++) {
            float x = (float)(a->mVertices[v].x * s->scale), y = (float)(a->mVertices[v].y * s->scale),
                  z = (float)(a->mVertices[v].z * s->scale);
            r->min_x = fminf(r->min_x, x); r->min_y = fminf(r->min_y, y); r->min_z = fminf(r->min_z, z);
            r->max_x = fmaxf(r->max_x, x); r->max_y = fmaxf(r->max_y, y); r->max_z = fmaxf(r->max_z, z);
        }
    }
    return r;
}
void release_submesh(void *p, sdk_submesh *r) { free(r); }

void get_mesh_indices(void *p, sdk_mesh *m, uint32_t *out)
{
    sdk_t *s = p;
    uint32_t base = 0;
    for (int i = 0; i < m->submesh_count; i++) {
        const struct aiMesh *a = part(s, m->id, i);
        for (unsigned f = 0; f < a->mNumFaces; f++)
            for (unsigned k = 0; k < 3; k++) *out++ = base + a->mFaces[f].mIndices[k];
        base += a->mNumVertices;
    }
}

enum { POS, NORMAL, COLOR, UV, TANGENT };

/* Writes one attribute per vertex into the interleaved buffer at offset, stepping by stride. */
static void fill(sdk_t *s, sdk_mesh *m, int kind, int channel, unsigned char *buf, int offset, int stride)
{
    unsigned char *dst = buf + offset;
    for (int i = 0; i < m->submesh_count; i++) {
        const struct aiMesh *a = part(s, m->id, i);
        for (unsigned v = 0; v < a->mNumVertices; v++, dst += stride) {
            float *o = (float *)dst;
            switch (kind) {
            case POS:
                o[0] = (float)(a->mVertices[v].x * s->scale); o[1] = (float)(a->mVertices[v].y * s->scale);
                o[2] = (float)(a->mVertices[v].z * s->scale); break;
            case NORMAL: o[0] = a->mNormals[v].x; o[1] = a->mNormals[v].y; o[2] = a->mNormals[v].z; break;
            case COLOR:
                o[0] = a->mColors[0][v].r; o[1] = a->mColors[0][v].g; o[2] = a->mColors[0][v].b; o[3] = a->mColors[0][v].a;
                break;
            case UV: o[0] = a->mTextureCoords[channel][v].x; o[1] = a->mTextureCoords[channel][v].y; break;
            case TANGENT: {
                struct aiVector3D t = a->mTangents[v], b = a->mBitangents[v], n = a->mNormals ? a->mNormals[v] : b;
                float cx = n.y * t.z - n.z * t.y, cy = n.z * t.x - n.x * t.z, cz = n.x * t.y - n.y * t.x;
                o[0] = t.x; o[1] = t.y; o[2] = t.z; o[3] = (cx * b.x + cy * b.y + cz * b.z) < 0 ? -1.0f : 1.0f;
                break;
            }
            }
        }
    }
}

void get_mesh_vertices(void *p, sdk_mesh *m, unsigned char *b, int o, int st) { fill(p, m, POS, 0, b, o, st); }
void get_mesh_normals(void *p, sdk_mesh *m, unsigned char *b, int o, int st) { fill(p, m, NORMAL, 0, b, o, st); }
void get_mesh_colors(void *p, sdk_mesh *m, unsigned char *b, int o, int st) { fill(p, m, COLOR, 0, b, o, st); }
void get_mesh_tangents(void *p, sdk_mesh *m, unsigned char *b, int o, int st) { fill(p, m, TANGENT, 0, b, o, st); }
void get_mesh_uvs(void *p, sdk_mesh *m, int ch, unsigned char *b, int o, int st) { fill(p, m, UV, ch, b, o, st); }
