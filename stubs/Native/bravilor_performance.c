/*
 * libbravilor_performance.so: a plain stand-in for BrileRio's own native helper library (ABI 9),
 * with the cdecl rr_ exports src/Native.cs binds. It replays terrain edits, merges registered
 * meshes with their instance matrices, builds reduced index lists by vertex clustering, estimates
 * arrival times, keeps a lag history and judges hits against it, and reports and pins hybrid CPU
 * cores from Linux sysfs. Jobs run to completion inside their start call, so a poll after a
 * successful start always reports done.
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <sched.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*log_fn)(int level, const char *utf8, int len);

static log_fn logf_cb;
static int threads, hybrid;
static cpu_set_t perf_set, eff_set;
static int perf_cores, eff_cores;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void say(int level, const char *fmt, ...)
{
    char buf[256];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    if (logf_cb && n > 0) logf_cb(level, buf, n < (int)sizeof buf ? n : (int)sizeof buf - 1);
}

EXPORT uint32_t rr_abi_version(void) { return 9; }

/* ---- CPU: Linux lists an Intel hybrid CPU's two core kinds in cpu_core and cpu_atom ---- */

/* Reads a cpulist such as "0-7,12" into set; returns the number of CPUs, 0 when absent. */
static int read_cpulist(const char *path, cpu_set_t *set)
{
    char buf[1024];
    FILE *f = fopen(path, "r");
    CPU_ZERO(set);
    if (!f) return 0;
    size_t len = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[len] = 0;
    for (char *p = buf; *p >= '0' && *p <= '9';) {
        long a = strtol(p, &p, 10), b = a;
        if (*p == '-') b = strtol(p + 1, &p, 10);
        for (long c = a; c <= b && c < CPU_SETSIZE; c++) CPU_SET(c, set);
        if (*p == ',') p++;
    }
    return CPU_COUNT(set);
}

/* Physical cores in set: CPUs that are the lowest-numbered thread of their core. */
static int count_cores(cpu_set_t *set)
{
    int n = 0;
    for (int c = 0; c < CPU_SETSIZE; c++) {
        if (!CPU_ISSET(c, set)) continue;
        char path[96];
        cpu_set_t sib;
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/thread_siblings_list", c);
        int first = -1;
        if (read_cpulist(path, &sib))
            for (int s = 0; s < CPU_SETSIZE && first < 0; s++) if (CPU_ISSET(s, &sib)) first = s;
        if (first < 0 || first == c) n++;
    }
    return n;
}

static void detect_cpus(void)
{
    perf_cores = eff_cores = 0;
    if (read_cpulist("/sys/devices/cpu_core/cpus", &perf_set) && read_cpulist("/sys/devices/cpu_atom/cpus", &eff_set)) {
        perf_cores = count_cores(&perf_set);
        eff_cores = count_cores(&eff_set);
    }
}

EXPORT void rr_set_hybrid(int on) { hybrid = on != 0; }

EXPORT int rr_init(log_fn log, int nthreads)
{
    logf_cb = log;
    threads = nthreads > 0 ? nthreads : 1;
    detect_cpus();
    say(0, "native helper ready: jobs run on the calling thread (%d threads offered), %d performance + %d "
        "efficiency cores, hybrid pinning %s", threads, perf_cores, eff_cores, hybrid && perf_cores ? "on" : "off");
    return 0;
}

/* Counts for a hybrid CPU; both 0 on a CPU with one core kind. */
EXPORT int rr_cpu_info(int *perf, int *eff)
{
    if (!perf || !eff) return -1;
    *perf = perf_cores;
    *eff = eff_cores;
    return 0;
}

/* kind 0 performance, 1 efficiency, 2 any. Returns 1 when the calling thread was pinned, 0 when
 * pinning is off or the CPU has no distinct core kinds, -1 when the system refused. */
EXPORT int rr_cpu_pin_current(int kind)
{
    if (!hybrid || !perf_cores || kind < 0 || kind > 2) return 0;
    cpu_set_t set;
    if (kind == 0) set = perf_set;
    else if (kind == 1) set = eff_set;
    else CPU_OR(&set, &perf_set, &eff_set);
    if (!CPU_COUNT(&set)) return 0;
    return sched_setaffinity(0, sizeof set, &set) == 0 ? 1 : -1;
}

/* ---- Terrain edits: the game's replay of saved height and paint edits ---- */

/* Each modified point gets heights[i] + (levelDelta[i] + smoothDelta[i]). */
EXPORT int rr_terrain_edit_heights(float *heights, uint8_t *modified, float *levelDelta, float *smoothDelta, int n)
{
    if (n < 0 || (n > 0 && (!heights || !modified || !levelDelta || !smoothDelta))) return -1;
    for (int i = 0; i < n; i++)
        if (modified[i]) heights[i] += levelDelta[i] + smoothDelta[i];
    return 0;
}

/* Unity's Color to Color32: clamp to 0..1, times 255, rounded half to even. */
static uint8_t to_byte(float c)
{
    c = c < 0 ? 0 : c > 1 ? 1 : c;
    return (uint8_t)rintf(c * 255.0f);
}

/* Each modified cell's RGBA bytes become its painted colour. */
EXPORT int rr_terrain_edit_paint(uint8_t *mask, uint8_t *modified, float *paint, int n)
{
    if (n < 0 || (n > 0 && (!mask || !modified || !paint))) return -1;
    for (int i = 0; i < n; i++)
        if (modified[i])
            for (int k = 0; k < 4; k++) mask[i * 4 + k] = to_byte(paint[i * 4 + k]);
    return 0;
}

/* ---- Registered meshes ---- */

enum { CH_NORMAL = 1, CH_TANGENT = 2, CH_COLOR = 4, CH_UV0 = 8, CH_UV1 = 16 };

typedef struct {
    int nv, nsub;
    float *s[6];      /* position 3, normal 3, tangent 4, colour 4, uv0 2, uv1 2 floats a vertex */
    int *count, *first; /* index count and first index of each submesh */
    uint32_t *idx;
} Mesh;

static const int width[6] = { 3, 3, 4, 4, 2, 2 };
static Mesh **meshes;
static int nmeshes;

static void mesh_free(Mesh *m)
{
    if (!m) return;
    for (int k = 0; k < 6; k++) free(m->s[k]);
    free(m->count);
    free(m->first);
    free(m->idx);
    free(m);
}

static float *dup_floats(const float *src, size_t n)
{
    if (!src) return NULL;
    float *d = malloc(n * sizeof *d);
    if (d) memcpy(d, src, n * sizeof *d);
    return d;
}

/* Copies a mesh under id (replacing one registered before): nVerts vertices, streams given as
 * NULL are absent, nSub submeshes whose index counts are subCounts, indices concatenated. */
EXPORT int rr_mesh_register(int id, int nVerts, float *verts, float *normals, float *tangents, float *colors,
                            float *uv0, float *uv1, int nSub, int *subCounts, uint32_t *indices)
{
    if (id < 0 || nVerts < 0 || nSub < 0 || (nVerts && !verts) || (nSub && !subCounts)) return -1;
    long total = 0;
    for (int s = 0; s < nSub; s++) {
        if (subCounts[s] < 0) return -1;
        total += subCounts[s];
    }
    if (total && !indices) return -1;
    for (long i = 0; i < total; i++)
        if (indices[i] >= (uint32_t)nVerts) return -2;
    Mesh *m = calloc(1, sizeof *m);
    if (!m) return -3;
    const float *in[6] = { verts, normals, tangents, colors, uv0, uv1 };
    m->nv = nVerts;
    m->nsub = nSub;
    for (int k = 0; k < 6; k++) m->s[k] = dup_floats(in[k], (size_t)nVerts * width[k] + 1);
    m->count = malloc((nSub + 1) * sizeof(int));
    m->first = malloc((nSub + 1) * sizeof(int));
    m->idx = malloc((total + 1) * sizeof(uint32_t));
    if (!m->count || !m->first || !m->idx || (nVerts && !m->s[0])) { mesh_free(m); return -3; }
    for (int s = 0, at = 0; s < nSub; at += subCounts[s++]) {
        m->count[s] = subCounts[s];
        m->first[s] = at;
    }
    if (total) memcpy(m->idx, indices, total * sizeof(uint32_t));
    pthread_mutex_lock(&lock);
    if (id >= nmeshes) {
        int cap = id + 64;
        Mesh **grown = realloc(meshes, cap * sizeof *grown);
        if (!grown) { pthread_mutex_unlock(&lock); mesh_free(m); return -3; }
        memset(grown + nmeshes, 0, (cap - nmeshes) * sizeof *grown);
        meshes = grown;
        nmeshes = cap;
    }
    mesh_free(meshes[id]);
    meshes[id] = m;
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT void rr_mesh_forget_all(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < nmeshes; i++) mesh_free(meshes[i]);
    free(meshes);
    meshes = NULL;
    nmeshes = 0;
    pthread_mutex_unlock(&lock);
}

/* ---- Jobs (combine and detail levels share one handle space) ---- */

typedef struct { int nv, ni; uint32_t ch; float *s[6]; uint32_t *idx; } Group;
typedef struct { int total, nsub; int *count; uint32_t *idx; } Level;

typedef struct Job {
    uint64_t h;
    int lod;          /* 0 combine job, 1 detail-level job */
    int n, levels;    /* groups, or meshes and levels */
    Group *g;
    Level *l;         /* n * levels */
    struct Job *next;
} Job;

static Job *jobs;
static uint64_t next_handle = 1;

static void job_free(Job *j)
{
    if (j->g)
        for (int i = 0; i < j->n; i++) {
            for (int k = 0; k < 6; k++) free(j->g[i].s[k]);
            free(j->g[i].idx);
        }
    if (j->l)
        for (int i = 0; i < j->n * j->levels; i++) { free(j->l[i].count); free(j->l[i].idx); }
    free(j->g);
    free(j->l);
    free(j);
}

static uint64_t job_add(Job *j)
{
    pthread_mutex_lock(&lock);
    j->h = next_handle++;
    j->next = jobs;
    jobs = j;
    pthread_mutex_unlock(&lock);
    return j->h;
}

/* The caller owns a handle's job until it frees it, so a found job stays valid after unlocking. */
static Job *job_find(uint64_t h, int lod)
{
    pthread_mutex_lock(&lock);
    Job *j = jobs;
    while (j && j->h != h) j = j->next;
    pthread_mutex_unlock(&lock);
    return j && j->lod == lod ? j : NULL;
}

static void job_remove(uint64_t h, int lod)
{
    pthread_mutex_lock(&lock);
    Job **p = &jobs;
    while (*p && !((*p)->h == h && (*p)->lod == lod)) p = &(*p)->next;
    Job *j = *p;
    if (j) *p = j->next;
    pthread_mutex_unlock(&lock);
    if (j) job_free(j);
}

/* ---- Mesh combining ---- */

typedef struct { int mesh, submesh, group; float m[16]; } RrInstance;

static void normalize3(float *v)
{
    float l = sqrtf(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
    if (l > 0) { v[0] /= l; v[1] /= l; v[2] /= l; }
}

/* Appends one instance to its group: the source mesh's whole vertex buffer, transformed by the
 * instance matrix (Unity's column-major layout, m[col * 4 + row]), and the chosen submesh's
 * indices offset by the group's vertex count so far. Positions use the full matrix, normals its
 * inverse transpose and tangents its 3x3 part, both normalized; tangent w is kept. Streams the
 * group has and this mesh lacks are left zero, as Unity's merge leaves them. */
static void append(Group *g, const Mesh *src, const RrInstance *in)
{
    const float *m = in->m;
    float cof[9] = { /* cofactors of the 3x3 part, row-major: its inverse transpose times det */
        m[5] * m[10] - m[9] * m[6], m[9] * m[2] - m[1] * m[10], m[1] * m[6] - m[5] * m[2],
        m[8] * m[6] - m[4] * m[10], m[0] * m[10] - m[8] * m[2], m[4] * m[2] - m[0] * m[6],
        m[4] * m[9] - m[8] * m[5], m[8] * m[1] - m[0] * m[9], m[0] * m[5] - m[4] * m[1] };
    float det = m[0] * cof[0] + m[4] * cof[1] + m[8] * cof[2];
    float sign = det < 0 ? -1.0f : 1.0f;
    int base = g->nv;
    for (int v = 0; v < src->nv; v++) {
        int o = base + v;
        const float *p = src->s[0] + v * 3;
        for (int r = 0; r < 3; r++)
            g->s[0][o * 3 + r] = m[r] * p[0] + m[4 + r] * p[1] + m[8 + r] * p[2] + m[12 + r];
        if (g->ch & CH_NORMAL && src->s[1]) {
            const float *n = src->s[1] + v * 3;
            float *d = g->s[1] + o * 3;
            for (int r = 0; r < 3; r++) d[r] = sign * (cof[r * 3] * n[0] + cof[r * 3 + 1] * n[1] + cof[r * 3 + 2] * n[2]);
            normalize3(d);
        }
        if (g->ch & CH_TANGENT && src->s[2]) {
            const float *t = src->s[2] + v * 4;
            float *d = g->s[2] + o * 4;
            for (int r = 0; r < 3; r++) d[r] = m[r] * t[0] + m[4 + r] * t[1] + m[8 + r] * t[2];
            normalize3(d);
            d[3] = t[3];
        }
        if (g->ch & CH_COLOR && src->s[3]) memcpy(g->s[3] + o * 4, src->s[3] + v * 4, 4 * sizeof(float));
        for (int k = 4; k < 6; k++)
            if (g->ch & (1u << (k - 1)) && src->s[k]) memcpy(g->s[k] + o * 2, src->s[k] + v * 2, 2 * sizeof(float));
    }
    const uint32_t *idx = src->idx + src->first[in->submesh];
    for (int i = 0; i < src->count[in->submesh]; i++) g->idx[g->ni + i] = idx[i] + (uint32_t)base;
    g->nv += src->nv;
    g->ni += src->count[in->submesh];
}

/* Merges the n instances into nGroups meshes, in instance order. Returns 0 and writes a handle, -1
 * for bad arguments, -2 when an instance names an unregistered mesh, a missing submesh or a group
 * out of range, -3 when out of memory. */
EXPORT int rr_mesh_combine_start(RrInstance *inst, int n, int nGroups, uint64_t *handle)
{
    if (!handle || n < 0 || nGroups < 0 || (n && !inst)) return -1;
    *handle = 0;
    Job *j = calloc(1, sizeof *j);
    if (!j) return -3;
    j->n = nGroups;
    j->g = calloc(nGroups + 1, sizeof(Group));
    if (!j->g) { free(j); return -3; }
    int rc = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < n && !rc; i++) {
        const RrInstance *in = inst + i;
        Mesh *m = in->mesh >= 0 && in->mesh < nmeshes ? meshes[in->mesh] : NULL;
        if (!m || in->submesh < 0 || in->submesh >= m->nsub || in->group < 0 || in->group >= nGroups) { rc = -2; break; }
        Group *g = j->g + in->group;
        g->nv += m->nv;
        g->ni += m->count[in->submesh];
        for (int k = 1; k < 6; k++) if (m->s[k]) g->ch |= 1u << (k - 1);
    }
    for (int i = 0; i < nGroups && !rc; i++) {
        Group *g = j->g + i;
        g->idx = malloc((size_t)g->ni * sizeof(uint32_t) + 1);
        for (int k = 0; k < 6; k++)
            if (k == 0 || g->ch & (1u << (k - 1))) {
                g->s[k] = calloc((size_t)g->nv * width[k] + 1, sizeof(float));
                if (!g->s[k]) rc = -3;
            }
        if (!g->idx) rc = -3;
        g->nv = g->ni = 0;
    }
    for (int i = 0; i < n && !rc; i++) append(j->g + inst[i].group, meshes[inst[i].mesh], inst + i);
    pthread_mutex_unlock(&lock);
    if (rc) { say(2, "mesh combine refused (%d)", rc); job_free(j); return rc; }
    *handle = job_add(j);
    return 0;
}

/* 1 done, -1 for an unknown handle. */
EXPORT int rr_mesh_combine_poll(uint64_t h) { return job_find(h, 0) ? 1 : -1; }

/* Vertex and index counts of a group and which optional streams it has (1 normals, 2 tangents,
 * 4 colours, 8 uv0, 16 uv1). */
EXPORT int rr_mesh_combine_info(uint64_t h, int group, int *nVerts, int *nIndices, uint32_t *channels)
{
    Job *j = job_find(h, 0);
    if (!j || group < 0 || group >= j->n || !nVerts || !nIndices || !channels) return -1;
    *nVerts = j->g[group].nv;
    *nIndices = j->g[group].ni;
    *channels = j->g[group].ch;
    return 0;
}

/* Copies a group into buffers sized from info; a NULL buffer skips that stream. */
EXPORT int rr_mesh_combine_copy(uint64_t h, int group, float *verts, float *normals, float *tangents, float *colors,
                                float *uv0, float *uv1, uint32_t *indices)
{
    Job *j = job_find(h, 0);
    if (!j || group < 0 || group >= j->n) return -1;
    Group *g = j->g + group;
    if (g->nv && !verts) return -1;
    if (g->ni && !indices) return -1;
    float *out[6] = { verts, normals, tangents, colors, uv0, uv1 };
    for (int k = 0; k < 6; k++)
        if (out[k] && g->s[k]) memcpy(out[k], g->s[k], (size_t)g->nv * width[k] * sizeof(float));
    if (g->ni) memcpy(indices, g->idx, (size_t)g->ni * sizeof(uint32_t));
    return 0;
}

EXPORT void rr_mesh_combine_free(uint64_t h) { job_remove(h, 0); }

/* ---- Detail levels by vertex clustering ---- */

typedef struct { float *Positions; int NVerts; uint32_t *Indices; int *SubCounts; int NSub; } RrLodMesh;

/* Snaps every vertex to the first vertex in its cell of a grid with g cells along the longest side
 * of the bounds, writing that representative into rep, and returns the triangles that keep three
 * distinct corners. */
static long cluster(const RrLodMesh *m, long total, int g, const float *lo, float size, int *rep,
                    uint64_t *keys, int *vals, int cap)
{
    float cell = size / g;
    memset(vals, 0xff, cap * sizeof(int));
    for (int v = 0; v < m->NVerts; v++) {
        uint64_t key = 0;
        for (int a = 0; a < 3; a++) {
            int c = cell > 0 ? (int)((m->Positions[v * 3 + a] - lo[a]) / cell) : 0;
            c = c < 0 ? 0 : c >= g ? g - 1 : c;
            key = key * (uint64_t)g + (uint64_t)c;
        }
        uint32_t slot = (uint32_t)((key * 0x9E3779B97F4A7C15ull) >> 32) & (uint32_t)(cap - 1);
        while (vals[slot] >= 0 && keys[slot] != key) slot = (slot + 1) & (uint32_t)(cap - 1);
        if (vals[slot] < 0) { keys[slot] = key; vals[slot] = v; }
        rep[v] = vals[slot];
    }
    long kept = 0;
    for (long t = 0; t + 2 < total; t += 3) {
        int a = rep[m->Indices[t]], b = rep[m->Indices[t + 1]], c = rep[m->Indices[t + 2]];
        if (a != b && b != c && a != c) kept++;
    }
    return kept;
}

/* Reduces one mesh to at most ratio of its triangles: the finest grid (found by halving the range)
 * whose clustering gets there. Submeshes keep their order and their triangles' order. */
static int reduce(const RrLodMesh *m, float ratio, Level *out, int *rep, uint64_t *keys, int *vals, int cap)
{
    long total = 0;
    for (int s = 0; s < m->NSub; s++) total += m->SubCounts[s];
    float lo[3] = { INFINITY, INFINITY, INFINITY }, hi[3] = { -INFINITY, -INFINITY, -INFINITY };
    for (int v = 0; v < m->NVerts; v++)
        for (int a = 0; a < 3; a++) {
            float p = m->Positions[v * 3 + a];
            lo[a] = p < lo[a] ? p : lo[a];
            hi[a] = p > hi[a] ? p : hi[a];
        }
    float size = 0;
    for (int a = 0; a < 3; a++) size = hi[a] - lo[a] > size ? hi[a] - lo[a] : size;
    long target = (long)(ratio * (float)(total / 3));
    int best = 1, top = 4096;
    while (best < top) {
        int mid = (best + top + 1) / 2;
        if (cluster(m, total, mid, lo, size, rep, keys, vals, cap) <= target) best = mid;
        else top = mid - 1;
    }
    cluster(m, total, best, lo, size, rep, keys, vals, cap);
    out->nsub = m->NSub;
    out->count = calloc(m->NSub + 1, sizeof(int));
    out->idx = malloc((size_t)total * sizeof(uint32_t) + 1);
    if (!out->count || !out->idx) return -3;
    long at = 0, w = 0;
    for (int s = 0; s < m->NSub; s++) {
        for (long t = at; t + 2 < at + m->SubCounts[s]; t += 3) {
            uint32_t a = m->Indices[t], b = m->Indices[t + 1], c = m->Indices[t + 2];
            int ra = rep[a], rb = rep[b], rc = rep[c];
            if (ra == rb || rb == rc || ra == rc) continue;
            out->idx[w++] = (uint32_t)ra;
            out->idx[w++] = (uint32_t)rb;
            out->idx[w++] = (uint32_t)rc;
            out->count[s] += 3;
        }
        at += m->SubCounts[s];
    }
    out->total = (int)w;
    return 0;
}

/* Builds nLevels reduced index lists for each of the n meshes, level k holding at most ratios[k]
 * of the mesh's triangles. maxError is not used: the ratios alone set each level. Returns 0 and
 * writes a handle, -1 for bad arguments, -2 for an index outside its mesh, -3 when out of memory. */
EXPORT int rr_lod_start(RrLodMesh *ms, int n, float *ratios, int nLevels, float maxError, uint64_t *handle)
{
    (void)maxError;
    if (!handle || n < 0 || nLevels < 0 || (n && !ms) || (nLevels && !ratios)) return -1;
    *handle = 0;
    for (int i = 0; i < n; i++) {
        const RrLodMesh *m = ms + i;
        if (m->NVerts < 0 || m->NSub < 0 || (m->NVerts && !m->Positions) || (m->NSub && !m->SubCounts)) return -1;
        long total = 0;
        for (int s = 0; s < m->NSub; s++) total += m->SubCounts[s] > 0 ? m->SubCounts[s] : 0;
        if (total && !m->Indices) return -1;
        for (long t = 0; t < total; t++) if (m->Indices[t] >= (uint32_t)m->NVerts) return -2;
    }
    Job *j = calloc(1, sizeof *j);
    if (!j) return -3;
    j->lod = 1;
    j->n = n;
    j->levels = nLevels;
    j->l = calloc((size_t)n * nLevels + 1, sizeof(Level));
    int rc = j->l ? 0 : -3;
    for (int i = 0; i < n && !rc; i++) {
        int cap = 16;
        while (cap < 2 * ms[i].NVerts) cap *= 2;
        int *rep = malloc((ms[i].NVerts + 1) * sizeof(int)), *vals = malloc(cap * sizeof(int));
        uint64_t *keys = malloc(cap * sizeof(uint64_t));
        if (!rep || !vals || !keys) rc = -3;
        for (int k = 0; k < nLevels && !rc; k++) rc = reduce(ms + i, ratios[k], j->l + i * nLevels + k, rep, keys, vals, cap);
        free(rep);
        free(vals);
        free(keys);
    }
    if (rc) { job_free(j); return rc; }
    *handle = job_add(j);
    return 0;
}

/* INT32_MAX once finished (always, for a job that started), -1 for an unknown handle. */
EXPORT int rr_lod_poll(uint64_t h) { return job_find(h, 1) ? INT32_MAX : -1; }

/* Writes the level's index count per submesh into subCounts and returns the total; with a buffer
 * of at least that many entries the indices, submesh after submesh, are copied too. -1 for an
 * unknown handle, mesh or level, -2 when nSub is not the mesh's submesh count, -3 when cap is too
 * small. */
EXPORT int rr_lod_result(uint64_t h, int mesh, int level, int *subCounts, int nSub, uint32_t *indices, int cap)
{
    Job *j = job_find(h, 1);
    if (!j || mesh < 0 || mesh >= j->n || level < 0 || level >= j->levels) return -1;
    Level *l = j->l + mesh * j->levels + level;
    if (!subCounts || nSub != l->nsub) return -2;
    memcpy(subCounts, l->count, (size_t)nSub * sizeof(int));
    if (indices) {
        if (cap < l->total) return -3;
        memcpy(indices, l->idx, (size_t)l->total * sizeof(uint32_t));
    }
    return l->total;
}

EXPORT void rr_lod_free(uint64_t h) { job_remove(h, 1); }

/* ---- Arrival estimates ---- */

typedef struct { float Near, PathSecs, PathRadius, MinSpeed, WalkSpeed; } PredictParams;

/* Seconds until the player reaches each point, +infinity when it is not expected: a point within
 * Near is walked to at WalkSpeed; when the player moves at MinSpeed or more, a point within
 * PathRadius of the line ahead, reached within PathSecs, arrives when the player passes it plus
 * the walk across; a point within Near of a seed arrives seedEta plus the walk from the seed. The
 * smallest of these wins. */
EXPORT int rr_predict_eta(float px, float pz, float vx, float vz, float *seedX, float *seedZ, int nSeeds, float seedEta,
                          float *xs, float *zs, int n, PredictParams *p, float *eta)
{
    if (!p || n < 0 || nSeeds < 0 || (n && (!xs || !zs || !eta)) || (nSeeds && (!seedX || !seedZ))) return -1;
    float walk = p->WalkSpeed > 0 ? p->WalkSpeed : 1.0f;
    float speed = sqrtf(vx * vx + vz * vz);
    for (int i = 0; i < n; i++) {
        float dx = xs[i] - px, dz = zs[i] - pz, best = INFINITY;
        float d = sqrtf(dx * dx + dz * dz);
        if (d <= p->Near) best = d / walk;
        if (speed >= p->MinSpeed && speed > 0) {
            float t = (dx * vx + dz * vz) / (speed * speed);
            float side = fabsf(dx * vz - dz * vx) / speed;
            if (t >= 0 && t <= p->PathSecs && side <= p->PathRadius && t + side / walk < best) best = t + side / walk;
        }
        for (int s = 0; s < nSeeds; s++) {
            float sx = xs[i] - seedX[s], sz = zs[i] - seedZ[s];
            float ds = sqrtf(sx * sx + sz * sz);
            if (ds <= p->Near && seedEta + ds / walk < best) best = seedEta + ds / walk;
        }
        eta[i] = best;
    }
    return 0;
}

/* ---- Lag history and hit judging ---- */

typedef struct { double T; float X, Y, Z; uint8_t Blocking, Invincible, Pad0, Pad1; float BlockTimer; } LagSample;
typedef struct { float MaxRewind, Jitter, JitterFrac, Height, Radius, ReachSlack; } LagTuning;
typedef struct { uint8_t Ghost, Blocking, Dodged, Pad; float BlockTimer, Rewind; } LagVerdict;

#define LAG_CAP 1024
static LagSample lag[LAG_CAP];
static int lag_head, lag_count;

/* Keeps the last LAG_CAP samples; returns how many are held. */
EXPORT int rr_lag_push(LagSample *s)
{
    if (!s) return -1;
    pthread_mutex_lock(&lock);
    lag[lag_head] = *s;
    lag_head = (lag_head + 1) % LAG_CAP;
    if (lag_count < LAG_CAP) lag_count++;
    int n = lag_count;
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void rr_lag_clear(void)
{
    pthread_mutex_lock(&lock);
    lag_head = lag_count = 0;
    pthread_mutex_unlock(&lock);
}

/* Judges a hit at (hx, hy, hz) against the samples around now - rewind (rewind clamped to 0..
 * MaxRewind), within Jitter + JitterFrac * rewind seconds of it, or the one sample nearest that time
 * when none is that close. Dodged: invincible in any of them. Blocking: blocking in any, with the
 * smallest such block timer (else -1). Ghost: the point is outside the player's reach in all of
 * them, reach being a standing cylinder of Radius + ReachSlack metres from ReachSlack below the
 * feet to Height + ReachSlack above. Returns 0, -1 for bad arguments, -2 with no history. */
EXPORT int rr_lag_judge(double now, float rewind, float hx, float hy, float hz, LagTuning *t, LagVerdict *v)
{
    if (!t || !v) return -1;
    float r = rewind < 0 ? 0 : rewind > t->MaxRewind ? t->MaxRewind : rewind;
    double at = now - r, win = t->Jitter + t->JitterFrac * r;
    memset(v, 0, sizeof *v);
    v->BlockTimer = -1;
    v->Rewind = r;
    pthread_mutex_lock(&lock);
    int n = lag_count, used = 0, nearest = -1, inside = 0;
    for (int pass = 0; pass < 2 && !used && n; pass++)
        for (int i = 0; i < n; i++) {
            const LagSample *s = lag + (lag_head - 1 - i + LAG_CAP) % LAG_CAP;
            double off = fabs(s->T - at);
            if (pass == 0) {
                if (nearest < 0 || off < fabs(lag[nearest].T - at)) nearest = (int)(s - lag);
                if (off > win) continue;
            } else if (s != lag + nearest) continue;
            used++;
            float dx = hx - s->X, dz = hz - s->Z, reach = t->Radius + t->ReachSlack;
            if (dx * dx + dz * dz <= reach * reach && hy >= s->Y - t->ReachSlack && hy <= s->Y + t->Height + t->ReachSlack)
                inside = 1;
            if (s->Invincible) v->Dodged = 1;
            if (s->Blocking) {
                v->Blocking = 1;
                if (s->BlockTimer >= 0 && (v->BlockTimer < 0 || s->BlockTimer < v->BlockTimer)) v->BlockTimer = s->BlockTimer;
            }
        }
    pthread_mutex_unlock(&lock);
    if (!used) return -2;
    v->Ghost = !inside;
    return 0;
}

EXPORT void rr_shutdown(void)
{
    pthread_mutex_lock(&lock);
    Job *j = jobs;
    jobs = NULL;
    pthread_mutex_unlock(&lock);
    while (j) { Job *next = j->next; job_free(j); j = next; }
    rr_mesh_forget_all();
    rr_lag_clear();
    say(0, "native helper shut down");
    logf_cb = NULL;
}
