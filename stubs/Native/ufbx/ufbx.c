/* Stand-in for the ufbx C shim EvteTix's UfbxNative/UfbxWrapper call (ufbx_* functions), written
 * over Debian's libassimp: assimp reads the FBX (binary or ASCII) and triangulates polygons; this
 * layer lays the scene out the way the wrapper walks it (node tree, one mesh per node with its
 * per-corner positions/normals/UVs, faces, materials and textures). Everything a scene hands out
 * lives until ufbx_free_scene. */
#include <assimp/cimport.h>
#include <assimp/scene.h>
#include <assimp/postprocess.h>
#include <assimp/config.h>
#include <stdlib.h>
#include <string.h>

enum { T_BASE, T_DIFFUSE, T_NORMAL, T_EMISSION, T_METAL, T_ROUGH, T_COUNT };
static const enum aiTextureType s_tex_types[T_COUNT] = {
    aiTextureType_BASE_COLOR, aiTextureType_DIFFUSE, aiTextureType_NORMALS,
    aiTextureType_EMISSIVE, aiTextureType_METALNESS, aiTextureType_DIFFUSE_ROUGHNESS };

typedef struct { struct aiString path; const struct aiTexture *embedded; } utex;
typedef struct { const struct aiMaterial *m; struct aiString name; utex *tex[T_COUNT]; } umat;
typedef struct {
    const struct aiNode *key; /* first node using this mesh list (for sharing) */
    size_t nverts, nfaces, nidx, max_tris, ntris, nmat;
    size_t *face_begin, *face_count;
    double *pos, *nrm, *uv;
    umat **mats;
} umesh;
typedef struct unode { const struct aiNode *n; struct unode *children; umesh *mesh; } unode;
typedef struct {
    const struct aiScene *s; unode root; umat *mats;
    umesh **meshes; size_t nmeshes; void **allocs; size_t nallocs, capallocs;
} uscene;

static void *take(uscene *s, size_t n)
{
    void *p = calloc(1, n ? n : 1);
    if (s->nallocs == s->capallocs) {
        s->capallocs = s->capallocs ? s->capallocs * 2 : 64;
        s->allocs = realloc(s->allocs, s->capallocs * sizeof(void *));
    }
    return s->allocs[s->nallocs++] = p;
}

/* Distinct materials of a node's meshes, in first-use order. */
static umat **node_mats(uscene *s, const struct aiNode *n, size_t *count)
{
    umat **out = take(s, n->mNumMeshes * sizeof(umat *));
    *count = 0;
    for (unsigned i = 0; i < n->mNumMeshes; i++) {
        umat *m = &s->mats[s->s->mMeshes[n->mMeshes[i]]->mMaterialIndex];
        size_t k = 0;
        while (k < *count && out[k] != m) k++;
        if (k == *count) out[(*count)++] = m;
    }
    return out;
}

/* One mesh per node: the node's assimp meshes (split by material) joined, corner by corner.
 * Nodes listing the same assimp meshes share it. */
static umesh *build_mesh(uscene *s, const struct aiNode *n)
{
    if (n->mNumMeshes == 0) return NULL;
    for (size_t i = 0; i < s->nmeshes; i++) {
        const struct aiNode *k = s->meshes[i]->key;
        if (k->mNumMeshes == n->mNumMeshes && !memcmp(k->mMeshes, n->mMeshes, n->mNumMeshes * sizeof(unsigned)))
            return s->meshes[i];
    }
    umesh *m = take(s, sizeof(umesh));
    m->key = n;
    int has_n = 1, has_uv = 1;
    for (unsigned i = 0; i < n->mNumMeshes; i++) {
        const struct aiMesh *am = s->s->mMeshes[n->mMeshes[i]];
        m->nverts += am->mNumVertices;
        m->nfaces += am->mNumFaces;
        for (unsigned f = 0; f < am->mNumFaces; f++) m->nidx += am->mFaces[f].mNumIndices;
        has_n &= am->mNormals != NULL;
        has_uv &= am->mTextureCoords[0] != NULL;
    }
    m->face_begin = take(s, m->nfaces * sizeof(size_t));
    m->face_count = take(s, m->nfaces * sizeof(size_t));
    m->pos = take(s, m->nidx * 3 * sizeof(double));
    m->nrm = has_n ? take(s, m->nidx * 3 * sizeof(double)) : NULL;
    m->uv = has_uv ? take(s, m->nidx * 2 * sizeof(double)) : NULL;
    size_t face = 0, corner = 0;
    for (unsigned i = 0; i < n->mNumMeshes; i++) {
        const struct aiMesh *am = s->s->mMeshes[n->mMeshes[i]];
        for (unsigned f = 0; f < am->mNumFaces; f++, face++) {
            const struct aiFace *af = &am->mFaces[f];
            m->face_begin[face] = corner;
            m->face_count[face] = af->mNumIndices;
            size_t tris = af->mNumIndices >= 3 ? af->mNumIndices - 2 : 0;
            m->ntris += tris;
            if (tris > m->max_tris) m->max_tris = tris;
            for (unsigned c = 0; c < af->mNumIndices; c++, corner++) {
                unsigned v = af->mIndices[c];
                m->pos[corner * 3] = am->mVertices[v].x;
                m->pos[corner * 3 + 1] = am->mVertices[v].y;
                m->pos[corner * 3 + 2] = am->mVertices[v].z;
                if (m->nrm) {
                    m->nrm[corner * 3] = am->mNormals[v].x;
                    m->nrm[corner * 3 + 1] = am->mNormals[v].y;
                    m->nrm[corner * 3 + 2] = am->mNormals[v].z;
                }
                if (m->uv) {
                    m->uv[corner * 2] = am->mTextureCoords[0][v].x;
                    m->uv[corner * 2 + 1] = am->mTextureCoords[0][v].y;
                }
            }
        }
    }
    m->mats = node_mats(s, n, &m->nmat);
    s->meshes = realloc(s->meshes, (s->nmeshes + 1) * sizeof(umesh *));
    s->meshes[s->nmeshes++] = m;
    return m;
}

static void build_node(uscene *s, unode *u, const struct aiNode *n)
{
    u->n = n;
    u->mesh = build_mesh(s, n);
    u->children = take(s, n->mNumChildren * sizeof(unode));
    for (unsigned i = 0; i < n->mNumChildren; i++) build_node(s, &u->children[i], n->mChildren[i]);
}

static utex *build_texture(uscene *s, const struct aiMaterial *m, enum aiTextureType type)
{
    struct aiString path;
    if (aiGetMaterialTexture(m, type, 0, &path, NULL, NULL, NULL, NULL, NULL, NULL) != aiReturn_SUCCESS) return NULL;
    utex *t = take(s, sizeof(utex));
    t->path = path;
    const char *base = strrchr(path.data, '/') ? strrchr(path.data, '/') + 1 : path.data;
    for (unsigned i = 0; i < s->s->mNumTextures; i++) {
        const struct aiTexture *e = s->s->mTextures[i];
        const char *eb = strrchr(e->mFilename.data, '/') ? strrchr(e->mFilename.data, '/') + 1 : e->mFilename.data;
        if ((path.data[0] == '*' && (unsigned)atoi(path.data + 1) == i) || !strcmp(eb, base)) t->embedded = e;
    }
    if (path.data[0] == '*') t->path.length = 0; /* "*N" names an embedded texture, not a file */
    return t;
}

void *ufbx_load_file_threaded(const char *path, size_t opts, size_t threads, int *error_type, char *error, int error_size)
{
    (void)opts; (void)threads;
    struct aiPropertyStore *props = aiCreatePropertyStore();
    aiSetImportPropertyInteger(props, AI_CONFIG_IMPORT_FBX_PRESERVE_PIVOTS, 0);
    const struct aiScene *sc = aiImportFileExWithProperties(path, aiProcess_Triangulate, NULL, props);
    aiReleasePropertyStore(props);
    if (!sc || !sc->mRootNode) {
        *error_type = 1;
        strncpy(error, aiGetErrorString(), error_size - 1);
        error[error_size - 1] = 0;
        if (sc) aiReleaseImport(sc);
        return NULL;
    }
    uscene *s = calloc(1, sizeof(uscene));
    s->s = sc;
    s->mats = take(s, sc->mNumMaterials * sizeof(umat));
    for (unsigned i = 0; i < sc->mNumMaterials; i++) {
        s->mats[i].m = sc->mMaterials[i];
        aiGetMaterialString(sc->mMaterials[i], AI_MATKEY_NAME, &s->mats[i].name);
        for (int t = 0; t < T_COUNT; t++) s->mats[i].tex[t] = build_texture(s, sc->mMaterials[i], s_tex_types[t]);
    }
    build_node(s, &s->root, sc->mRootNode);
    *error_type = 0;
    return s;
}

void ufbx_free_scene(uscene *s)
{
    for (size_t i = 0; i < s->nallocs; i++) free(s->allocs[i]);
    free(s->allocs);
    free(s->meshes);
    aiReleaseImport(s->s);
    free(s);
}

/* Nodes */
unode *ufbx_scene_get_root_node(uscene *s) { return &s->root; }
size_t ufbx_node_get_child_count(unode *n) { return n->n->mNumChildren; }
unode *ufbx_node_get_child(unode *n, size_t i) { return i < n->n->mNumChildren ? &n->children[i] : NULL; }
const char *ufbx_node_get_name(unode *n) { return n->n->mName.data; }
size_t ufbx_node_get_name_length(unode *n) { return n->n->mName.length; }
umesh *ufbx_node_get_mesh(unode *n) { return n->mesh; }
size_t ufbx_node_get_material_count(unode *n) { return n->mesh ? n->mesh->nmat : 0; }
umat *ufbx_node_get_material(unode *n, size_t i) { return n->mesh && i < n->mesh->nmat ? n->mesh->mats[i] : NULL; }

void ufbx_node_get_local_transform(unode *n, double *tx, double *ty, double *tz, double *qx, double *qy, double *qz, double *qw,
                                   double *sx, double *sy, double *sz)
{
    struct aiVector3D t, sc;
    struct aiQuaternion q;
    aiDecomposeMatrix(&n->n->mTransformation, &sc, &q, &t);
    *tx = t.x; *ty = t.y; *tz = t.z;
    *qx = q.x; *qy = q.y; *qz = q.z; *qw = q.w;
    *sx = sc.x; *sy = sc.y; *sz = sc.z;
}

/* Meshes: corners are numbered across all faces; positions, normals and UVs are per corner. */
size_t ufbx_mesh_get_num_vertices(umesh *m) { return m->nverts; }
size_t ufbx_mesh_get_num_faces(umesh *m) { return m->nfaces; }
size_t ufbx_mesh_get_num_triangles(umesh *m) { return m->ntris; }
size_t ufbx_mesh_get_num_indices(umesh *m) { return m->nidx; }
size_t ufbx_mesh_get_face_num_indices(umesh *m, size_t f) { return m->face_count[f]; }
size_t ufbx_mesh_get_face_index_begin(umesh *m, size_t f) { return m->face_begin[f]; }
size_t ufbx_mesh_get_max_face_triangles(umesh *m) { return m->max_tris; }
int ufbx_mesh_has_vertex_normals(umesh *m) { return m->nrm != NULL; }
int ufbx_mesh_has_vertex_uvs(umesh *m) { return m->uv != NULL; }
size_t ufbx_mesh_get_material_count(umesh *m) { return m->nmat; }
umat *ufbx_mesh_get_material(umesh *m, size_t i) { return i < m->nmat ? m->mats[i] : NULL; }

void ufbx_mesh_get_vertex_position(umesh *m, size_t c, double *x, double *y, double *z)
{
    *x = m->pos[c * 3]; *y = m->pos[c * 3 + 1]; *z = m->pos[c * 3 + 2];
}

void ufbx_mesh_get_vertex_normal(umesh *m, size_t c, double *x, double *y, double *z)
{
    *x = m->nrm[c * 3]; *y = m->nrm[c * 3 + 1]; *z = m->nrm[c * 3 + 2];
}

void ufbx_mesh_get_vertex_uv(umesh *m, size_t c, double *u, double *v)
{
    *u = m->uv[c * 2]; *v = m->uv[c * 2 + 1];
}

/* Fan-triangulates face f into corner indices; returns how many indices it wrote. */
unsigned ufbx_triangulate_mesh_face(umesh *m, size_t f, unsigned *indices, size_t capacity)
{
    size_t b = m->face_begin[f], n = m->face_count[f], k = 0;
    for (size_t i = 1; i + 1 < n && k + 3 <= capacity; i++) {
        indices[k++] = (unsigned)b;
        indices[k++] = (unsigned)(b + i);
        indices[k++] = (unsigned)(b + i + 1);
    }
    return (unsigned)k;
}

/* Materials: assimp's PBR keys stand for ufbx's pbr.*, its classic keys for ufbx's fbx.*. */
const char *ufbx_material_get_name(umat *m) { return m->name.data; }
size_t ufbx_material_get_name_length(umat *m) { return m->name.length; }

static int color(umat *m, const char *key, double *r, double *g, double *b)
{
    struct aiColor4D c;
    if (aiGetMaterialColor(m->m, key, 0, 0, &c) != aiReturn_SUCCESS) return 0;
    *r = c.r; *g = c.g; *b = c.b;
    return 1;
}

static int scalar(umat *m, const char *key, double *v)
{
    ai_real f;
    if (aiGetMaterialFloatArray(m->m, key, 0, 0, &f, NULL) != aiReturn_SUCCESS) return 0;
    *v = f;
    return 1;
}

int ufbx_material_try_get_pbr_base_color(umat *m, double *r, double *g, double *b) { return color(m, "$clr.base", r, g, b); }
int ufbx_material_try_get_fbx_diffuse_color(umat *m, double *r, double *g, double *b) { return color(m, "$clr.diffuse", r, g, b); }
int ufbx_material_try_get_pbr_metalness(umat *m, double *v) { return scalar(m, "$mat.metallicFactor", v); }
int ufbx_material_try_get_pbr_roughness(umat *m, double *v) { return scalar(m, "$mat.roughnessFactor", v); }
int ufbx_material_try_get_pbr_opacity(umat *m, double *v) { return scalar(m, "$mat.opacity", v); }
int ufbx_material_try_get_fbx_transparency_factor(umat *m, double *v) { return scalar(m, "$mat.transparencyfactor", v); }

utex *ufbx_material_get_pbr_base_color_texture(umat *m) { return m->tex[T_BASE]; }
utex *ufbx_material_get_fbx_diffuse_color_texture(umat *m) { return m->tex[T_DIFFUSE]; }
utex *ufbx_material_get_pbr_normal_map_texture(umat *m) { return m->tex[T_NORMAL]; }
utex *ufbx_material_get_pbr_emission_color_texture(umat *m) { return m->tex[T_EMISSION]; }
utex *ufbx_material_get_pbr_metalness_texture(umat *m) { return m->tex[T_METAL]; }
utex *ufbx_material_get_pbr_roughness_texture(umat *m) { return m->tex[T_ROUGH]; }

/* Textures */
const char *ufbx_texture_get_relative_filename(utex *t) { return t->path.data; }
size_t ufbx_texture_get_relative_filename_length(utex *t) { return t->path.length; }

/* Embedded (compressed, e.g. PNG) bytes of the texture, or NULL. */
const void *ufbx_texture_get_content(utex *t, size_t *size)
{
    *size = 0;
    if (!t->embedded || t->embedded->mHeight != 0) return NULL;
    *size = t->embedded->mWidth;
    return t->embedded->pcData;
}
