/*
 * Stand-in for the native scanning engine (libkavsdk / libkavsdk_sysv), which can't be had here.
 * It exports the KAV_* calls that SDKScan.Core's Abi classes make, with their signatures, and
 * does the work for real on its own plain signature bases: an mft file of lines
 * "packer NAME HEXBYTES" or "detect NAME HEXBYTES" ('#' starts a comment). Processing an object
 * reports, through the session's callback handler, each packer signature found in its bytes (with
 * a child object for the packed content) and each detect signature found.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>

#define KAV_OK 0u
#define KAV_ENOMEM 0x80000041u
#define KAV_EINVAL 0x80000046u
#define KAV_ENOTFOUND 0x8000004Cu
#define KAV_ENOINIT 0x800000C2u
#define KAV_EREAD 0x800000CAu
#define KAV_ECORRUPT 0x800000D8u
#define IS_ERROR(r) (((r) & 0x80000000u) != 0)

#define CB_DB_LOAD_PROGRESS 0x111u
#define CB_OBJECT_BEGIN 0x200u
#define CB_OBJECT_DONE 0x201u
#define CB_OBJECT_DETECT 0x202u
#define CB_PACKER_FOUND 0x209u

#define P_PARENT_CONTEXT 0x7000020u
#define P_OBJECT_PATH 0x6000102u
#define P_TRANSFORMER_NAME 0x600002Bu
#define P_VERDICT_NAME 0x6000301u
#define P_VERDICT_RECORD_ID 0x2000304u
#define P_VERDICT_CONFIDENCE 0x2000307u
#define P_ENGINE_DEBUG_FLAGS 0x2001001u
#define P_DB_LOAD_MSG 0x6001020u
#define P_DB_LOAD_FILE 0x6001021u

#define VALUE_DEFAULT32 0x80000000u
#define VALUE_DEFAULT64 0x8000000000000000ull

enum { T_INT, T_STR, T_BIN, T_PTR };

typedef struct { uint32_t code; int type; int64_t ival; void *ptr; uint64_t len; } kprop;

/* Property block; the leading pointer stands where the engine keeps its vtable. */
typedef struct KLAV_Properties { const void *vftable; kprop *items; int count, cap; } KLAV_Properties;

typedef struct kav_context kav_context;
typedef struct KLAV_Context { kav_context *owner; } KLAV_Context;
typedef struct KLAV_Engine { int unused; } KLAV_Engine;

typedef uint32_t (*callback_fn)(void *arg, kav_context *ctx, uint32_t code, KLAV_Properties *props);
typedef uint32_t (*logger_fn)(void *arg, int level, const char *text);
typedef uint32_t (*preload_fn)(intptr_t arg, KLAV_Engine *engine, KLAV_Properties *props);
typedef uint32_t (*io_seek_fn)(void *arg, int64_t offs, uint32_t mode, int64_t *pnewoffs);
typedef uint32_t (*io_read_fn)(void *arg, void *buf, uint32_t size, uint32_t *pread);
typedef uint32_t (*io_getsize_fn)(void *arg, int64_t *psize);
/* io ops table slots: seek, read, write, getsize, setsize, flush, reopen, delete */
enum { IO_SEEK, IO_READ, IO_WRITE, IO_GETSIZE };

enum { SIG_PACKER, SIG_DETECT };
typedef struct { int kind; char *name; unsigned char *bytes; size_t len; } ksig;

typedef struct KAV_Session {
    KLAV_Engine engine;
    callback_fn callback; void *callback_arg;
    logger_fn logger; void *logger_arg;
    preload_fn preload; intptr_t preload_arg;
    void *temp_io; void *temp_io_arg;
    void *debug_api;
    int internal_callbacks;
    ksig *sigs; int sig_count;
    time_t mtime;
    int loaded;
} KAV_Session;

enum { SRC_NONE, SRC_FILE, SRC_MEMORY, SRC_IO };

struct kav_context {
    KAV_Session *session;
    kav_context *parent;
    KLAV_Context klav;
    void *data;
    char *name;
    KLAV_Properties io_props;
    int source;
    char *path;
    const unsigned char *memory; uint64_t memory_size;
    void **io_ops; void *io_arg;
};

#pragma pack(push, 1)
typedef struct { uint32_t major, minor, build, revision; } KAV_version_t;
typedef struct { const char *mft_name, *kdl_name, *cache_dir, *temp_dir; uint32_t flags; } KAV_load_params;
typedef struct { uint32_t record_count; uint16_t year, month, day, hour, min, sec; } kav_base_info_t;
#pragma pack(pop)

/* ---- property blocks ---- */

static kprop *prop_find(KLAV_Properties *p, uint32_t code)
{
    for (int i = 0; p && i < p->count; i++)
        if (p->items[i].code == code)
            return &p->items[i];
    return NULL;
}

static void prop_free_value(kprop *it)
{
    if (it->type == T_STR || it->type == T_BIN)
        free(it->ptr);
    it->ptr = NULL;
    it->len = 0;
}

static kprop *prop_put(KLAV_Properties *p, uint32_t code, int type)
{
    kprop *it = prop_find(p, code);
    if (!it) {
        if (p->count == p->cap) {
            int cap = p->cap ? p->cap * 2 : 8;
            kprop *items = realloc(p->items, cap * sizeof(kprop));
            if (!items)
                return NULL;
            p->items = items;
            p->cap = cap;
        }
        it = &p->items[p->count++];
        memset(it, 0, sizeof(*it));
        it->code = code;
    } else
        prop_free_value(it);
    it->type = type;
    return it;
}

static int put_int(KLAV_Properties *p, uint32_t code, int64_t v)
{
    kprop *it = p ? prop_put(p, code, T_INT) : NULL;
    if (!it)
        return (int)KAV_EINVAL;
    it->ival = v;
    return 0;
}

static int put_bin(KLAV_Properties *p, uint32_t code, const void *b, uint64_t size, int type)
{
    kprop *it = p ? prop_put(p, code, type) : NULL;
    if (!it)
        return (int)KAV_EINVAL;
    if (b) {
        if (!(it->ptr = malloc(size ? size : 1)))
            return (int)KAV_ENOMEM;
        memcpy(it->ptr, b, size);
        it->len = size;
    }
    return 0;
}

static int put_str(KLAV_Properties *p, uint32_t code, const char *s)
{
    return put_bin(p, code, s, s ? strlen(s) + 1 : 0, T_STR);
}

static int put_ptr(KLAV_Properties *p, uint32_t code, void *v)
{
    kprop *it = p ? prop_put(p, code, T_PTR) : NULL;
    if (!it)
        return (int)KAV_EINVAL;
    it->ptr = v;
    return 0;
}

static void props_clear(KLAV_Properties *p)
{
    for (int i = 0; i < p->count; i++)
        prop_free_value(&p->items[i]);
    free(p->items);
    memset(p, 0, sizeof(*p));
}

static int64_t get_int(KLAV_Properties *p, uint32_t code, int64_t def)
{
    kprop *it = prop_find(p, code);
    return it && it->type == T_INT ? it->ival : def;
}

const char *KAV_GetPropertyStr(KLAV_Properties *p, uint32_t code)
{
    kprop *it = prop_find(p, code);
    return it && it->type == T_STR ? it->ptr : NULL;
}

int KAV_SetPropertyStr(KLAV_Properties *p, uint32_t code, const char *b) { return put_str(p, code, b); }

const void *KAV_GetPropertyBin(KLAV_Properties *p, uint32_t code, uint64_t *psize)
{
    kprop *it = prop_find(p, code);
    int ok = it && it->type == T_BIN;
    if (psize)
        *psize = ok ? it->len : 0;
    return ok ? it->ptr : NULL;
}

int KAV_SetPropertyBin(KLAV_Properties *p, uint32_t code, const void *b, uint64_t size) { return put_bin(p, code, b, size, T_BIN); }
int KAV_GetPropertyInt(KLAV_Properties *p, uint32_t code) { return (int)get_int(p, code, (int32_t)VALUE_DEFAULT32); }
uint32_t KAV_GetPropertyUInt(KLAV_Properties *p, uint32_t code) { return (uint32_t)get_int(p, code, VALUE_DEFAULT32); }
int KAV_SetPropertyInt(KLAV_Properties *p, uint32_t code, int v) { return put_int(p, code, v); }
int64_t KAV_GetPropertyLong(KLAV_Properties *p, uint32_t code) { return get_int(p, code, (int64_t)VALUE_DEFAULT64); }
int KAV_SetPropertyLong(KLAV_Properties *p, uint32_t code, int64_t v) { return put_int(p, code, v); }
uint64_t KAV_GetPropertyULong(KLAV_Properties *p, uint32_t code) { return (uint64_t)get_int(p, code, (int64_t)VALUE_DEFAULT64); }
int KAV_SetPropertyULong(KLAV_Properties *p, uint32_t code, uint64_t v) { return put_int(p, code, (int64_t)v); }
uint64_t KAV_GetPropertyTime(KLAV_Properties *p, uint32_t code) { return (uint64_t)get_int(p, code, (int64_t)VALUE_DEFAULT64); }
int KAV_SetPropertyTime(KLAV_Properties *p, uint32_t code, uint64_t v) { return put_int(p, code, (int64_t)v); }

void *KAV_GetPropertyPtr(KLAV_Properties *p, uint32_t code)
{
    kprop *it = prop_find(p, code);
    return it && it->type == T_PTR ? it->ptr : NULL;
}

/* ---- session ---- */

uint32_t KAV_GetVersion(KAV_version_t *v)
{
    if (!v)
        return KAV_EINVAL;
    v->major = 2; v->minor = 0; v->build = 8; v->revision = 0;
    return KAV_OK;
}

uint32_t KAV_CreateSession(void *mem_ops, void *mem_ops_arg, KAV_Session **ps)
{
    (void)mem_ops; (void)mem_ops_arg;
    if (!ps)
        return KAV_EINVAL;
    *ps = calloc(1, sizeof(KAV_Session));
    return *ps ? KAV_OK : KAV_ENOMEM;
}

static void free_sigs(ksig *sigs, int count)
{
    for (int i = 0; i < count; i++) {
        free(sigs[i].name);
        free(sigs[i].bytes);
    }
    free(sigs);
}

uint32_t KAV_DestroySession(KAV_Session *s)
{
    if (!s)
        return KAV_EINVAL;
    free_sigs(s->sigs, s->sig_count);
    free(s);
    return KAV_OK;
}

KLAV_Engine *KAV_GetKlavEngine(KAV_Session *s) { return s ? &s->engine : NULL; }

uint32_t KAV_SetCallbackHandler(KAV_Session *s, callback_fn pfn, void *arg)
{
    if (!s)
        return KAV_EINVAL;
    s->callback = pfn;
    s->callback_arg = arg;
    return KAV_OK;
}

uint32_t KAV_SetLogger(KAV_Session *s, logger_fn pfn, void *arg)
{
    if (!s)
        return KAV_EINVAL;
    s->logger = pfn;
    s->logger_arg = arg;
    return KAV_OK;
}

uint32_t KAV_SetEnginePreLoadCallback(KAV_Session *s, preload_fn pfn, intptr_t arg)
{
    if (!s)
        return KAV_EINVAL;
    s->preload = pfn;
    s->preload_arg = arg;
    return KAV_OK;
}

uint32_t KAV_SetTempIO(KAV_Session *s, void *ops, void *arg)
{
    if (!s)
        return KAV_EINVAL;
    s->temp_io = ops;
    s->temp_io_arg = arg;
    return KAV_OK;
}

uint32_t KAV_EnableInternalCallbacks(KAV_Session *s)
{
    if (!s)
        return KAV_EINVAL;
    s->internal_callbacks = 1;
    return KAV_OK;
}

uint32_t KAV_SetDebugAPI(KAV_Session *s, void *api)
{
    if (!s)
        return KAV_EINVAL;
    s->debug_api = api;
    return KAV_OK;
}

uint32_t KAV_SetEngineInterface(KAV_Session *s, uint32_t id, void *ifc)
{
    (void)id; (void)ifc;
    return s ? KAV_OK : KAV_EINVAL;
}

static void log_line(KAV_Session *s, int level, const char *text)
{
    if (s->logger)
        s->logger(s->logger_arg, level, text);
}

static uint32_t notify(KAV_Session *s, kav_context *ctx, uint32_t code, KLAV_Properties *p)
{
    return s->callback ? s->callback(s->callback_arg, ctx, code, p) : KAV_OK;
}

static uint32_t load_progress(KAV_Session *s, const char *msg, const char *file)
{
    KLAV_Properties p = {0};
    put_str(&p, P_DB_LOAD_MSG, msg);
    put_str(&p, P_DB_LOAD_FILE, file);
    uint32_t r = notify(s, NULL, CB_DB_LOAD_PROGRESS, &p);
    props_clear(&p);
    return r;
}

static int parse_hex(const char *hex, unsigned char **out, size_t *len)
{
    size_t n = strlen(hex);
    if (n == 0 || n % 2)
        return 0;
    *out = malloc(n / 2);
    for (size_t i = 0; *out && i < n / 2; i++) {
        unsigned int b;
        if (sscanf(hex + 2 * i, "%2x", &b) != 1) {
            free(*out);
            return 0;
        }
        (*out)[i] = (unsigned char)b;
    }
    *len = n / 2;
    return *out != NULL;
}

/* Reads one signature line; 0 for a blank or comment line, 1 for a signature, -1 when malformed. */
static int parse_line(char *line, ksig *sig)
{
    char kind[16], name[256], hex[4096], extra;
    char *hash = strchr(line, '#');
    if (hash)
        *hash = 0;
    int n = sscanf(line, "%15s %255s %4095s %c", kind, name, hex, &extra);
    if (n <= 0)
        return 0;
    if (n != 3)
        return -1;
    if (!strcmp(kind, "packer"))
        sig->kind = SIG_PACKER;
    else if (!strcmp(kind, "detect"))
        sig->kind = SIG_DETECT;
    else
        return -1;
    if (!parse_hex(hex, &sig->bytes, &sig->len))
        return -1;
    sig->name = strdup(name);
    return 1;
}

uint32_t KAV_LoadBase(KAV_Session *s, KAV_load_params *lp)
{
    if (!s || !lp || !lp->mft_name)
        return KAV_EINVAL;
    FILE *f = fopen(lp->mft_name, "r");
    struct stat st;
    if (!f)
        return KAV_ENOTFOUND;
    if (fstat(fileno(f), &st) != 0) {
        fclose(f);
        return KAV_EREAD;
    }

    uint32_t r = KAV_OK;
    if (s->preload) {
        KLAV_Properties pre = {0};
        put_int(&pre, P_ENGINE_DEBUG_FLAGS, 0);
        r = s->preload(s->preload_arg, &s->engine, &pre);
        props_clear(&pre);
    }
    if (!IS_ERROR(r))
        r = load_progress(s, "loading signatures", lp->mft_name);

    ksig *sigs = NULL;
    int count = 0, cap = 0;
    char line[8192];
    while (!IS_ERROR(r) && fgets(line, sizeof line, f)) {
        ksig sig = {0};
        int got = parse_line(line, &sig);
        if (got < 0)
            r = KAV_ECORRUPT;
        else if (got > 0) {
            if (count == cap) {
                cap = cap ? cap * 2 : 16;
                sigs = realloc(sigs, cap * sizeof(ksig));
            }
            sigs[count++] = sig;
        }
    }
    fclose(f);
    if (IS_ERROR(r)) {
        free_sigs(sigs, count);
        return r;
    }

    free_sigs(s->sigs, s->sig_count);
    s->sigs = sigs;
    s->sig_count = count;
    s->mtime = st.st_mtime;
    s->loaded = 1;

    char text[512];
    snprintf(text, sizeof text, "loaded %d signatures from %s", count, lp->mft_name);
    log_line(s, 2, text);
    r = load_progress(s, "signatures loaded", lp->mft_name);
    return IS_ERROR(r) ? r : KAV_OK;
}

uint32_t KAV_GetBaseInfo(KAV_Session *s, kav_base_info_t *info)
{
    if (!s || !info)
        return KAV_EINVAL;
    if (!s->loaded)
        return KAV_ENOINIT;
    struct tm tm;
    gmtime_r(&s->mtime, &tm);
    info->record_count = (uint32_t)s->sig_count;
    info->year = (uint16_t)(tm.tm_year + 1900);
    info->month = (uint16_t)(tm.tm_mon + 1);
    info->day = (uint16_t)tm.tm_mday;
    info->hour = (uint16_t)tm.tm_hour;
    info->min = (uint16_t)tm.tm_min;
    info->sec = (uint16_t)tm.tm_sec;
    return KAV_OK;
}

/* ---- contexts ---- */

uint32_t KAV_CreateContext(KAV_Session *s, void *mem_ops_arg, kav_context **pctx)
{
    (void)mem_ops_arg;
    if (!s || !pctx)
        return KAV_EINVAL;
    kav_context *c = calloc(1, sizeof(kav_context));
    if (!c)
        return KAV_ENOMEM;
    c->session = s;
    c->klav.owner = c;
    *pctx = c;
    return KAV_OK;
}

uint32_t KAV_DestroyContext(kav_context *c)
{
    if (!c)
        return KAV_EINVAL;
    props_clear(&c->io_props);
    free(c->name);
    free(c->path);
    free(c);
    return KAV_OK;
}

uint32_t KAV_SetObjectName(kav_context *c, const char *name)
{
    if (!c)
        return KAV_EINVAL;
    free(c->name);
    c->name = name ? strdup(name) : NULL;
    return KAV_OK;
}

static const char *object_name(kav_context *c) { return c->name ? c->name : c->path ? c->path : ""; }

const char *KAV_GetObjectName(void *ctx) { return object_name(ctx); }

uint32_t KAV_SetContextData(kav_context *c, void *data)
{
    if (!c)
        return KAV_EINVAL;
    c->data = data;
    return KAV_OK;
}

void *KAV_GetContextData(kav_context *c) { return c ? c->data : NULL; }

kav_context *KAV_GetTopContext(kav_context *c)
{
    while (c && c->parent)
        c = c->parent;
    return c;
}

KLAV_Context *KAV_GetKLAV_CONTEXT(kav_context *c) { return c ? &c->klav : NULL; }

kav_context *KAV_GetContext(KAV_Session *s, KLAV_Context *k)
{
    (void)s;
    return k ? k->owner : NULL;
}

KLAV_Properties *KAV_GetIoProperties(kav_context *c) { return c ? &c->io_props : NULL; }

uint32_t KAV_PrepareFileScan(kav_context *c, const char *file)
{
    if (!c || !file)
        return KAV_EINVAL;
    if (access(file, R_OK) != 0)
        return KAV_ENOTFOUND;
    free(c->path);
    c->path = strdup(file);
    c->source = SRC_FILE;
    return KAV_OK;
}

uint32_t KAV_PrepareMemoryScan(kav_context *c, const void *memory, uint64_t size)
{
    if (!c || (!memory && size))
        return KAV_EINVAL;
    c->memory = memory;
    c->memory_size = size;
    c->source = SRC_MEMORY;
    return KAV_OK;
}

uint32_t KAV_PrepareIOScan(kav_context *c, void *io_ops, void *arg)
{
    if (!c || !io_ops)
        return KAV_EINVAL;
    c->io_ops = io_ops;
    c->io_arg = arg;
    c->source = SRC_IO;
    return KAV_OK;
}

static uint32_t object_size(kav_context *c, uint64_t *size)
{
    struct stat st;
    int64_t s64;
    uint32_t r;
    switch (c->source) {
    case SRC_FILE:
        if (stat(c->path, &st) != 0)
            return KAV_EREAD;
        *size = (uint64_t)st.st_size;
        return KAV_OK;
    case SRC_MEMORY:
        *size = c->memory_size;
        return KAV_OK;
    case SRC_IO:
        r = ((io_getsize_fn)c->io_ops[IO_GETSIZE])(c->io_arg, &s64);
        *size = (uint64_t)s64;
        return r;
    default:
        return KAV_ENOINIT;
    }
}

static uint32_t object_read(kav_context *c, int64_t pos, void *buf, uint32_t n, uint32_t *rd)
{
    uint64_t size;
    uint32_t r = object_size(c, &size);
    *rd = 0;
    if (IS_ERROR(r))
        return r;
    if (pos < 0 || (uint64_t)pos >= size)
        return KAV_OK;
    if (n > size - (uint64_t)pos)
        n = (uint32_t)(size - (uint64_t)pos);
    if (c->source == SRC_MEMORY) {
        memcpy(buf, c->memory + pos, n);
        *rd = n;
        return KAV_OK;
    }
    if (c->source == SRC_FILE) {
        FILE *f = fopen(c->path, "rb");
        if (!f)
            return KAV_EREAD;
        if (fseeko(f, pos, SEEK_SET) == 0)
            *rd = (uint32_t)fread(buf, 1, n, f);
        fclose(f);
        return KAV_OK;
    }
    int64_t newpos;
    r = ((io_seek_fn)c->io_ops[IO_SEEK])(c->io_arg, pos, 0, &newpos);
    if (IS_ERROR(r))
        return r;
    return ((io_read_fn)c->io_ops[IO_READ])(c->io_arg, buf, n, rd);
}

uint32_t KAV_ReadObjectData(kav_context *c, int64_t pos, void *buf, uint32_t bufsize, uint32_t *rd)
{
    uint32_t dummy;
    if (!c || (!buf && bufsize))
        return KAV_EINVAL;
    return object_read(c, pos, buf, bufsize, rd ? rd : &dummy);
}

int KAV_GetObjectSize(void *ctx, uint64_t *size)
{
    if (!ctx || !size)
        return (int)KAV_EINVAL;
    return (int)object_size(ctx, size);
}

static uint32_t read_all(kav_context *c, unsigned char **data, uint64_t *size)
{
    uint32_t r = object_size(c, size), rd;
    if (IS_ERROR(r))
        return r;
    *data = malloc(*size ? *size : 1);
    if (!*data)
        return KAV_ENOMEM;
    for (uint64_t done = 0; done < *size; done += rd) {
        uint64_t chunk = *size - done > 0x100000 ? 0x100000 : *size - done;
        r = object_read(c, (int64_t)done, *data + done, (uint32_t)chunk, &rd);
        if (!IS_ERROR(r) && rd == 0)
            r = KAV_EREAD;
        if (IS_ERROR(r)) {
            free(*data);
            return r;
        }
    }
    return KAV_OK;
}

static const unsigned char *find(const unsigned char *data, uint64_t size, const ksig *sig)
{
    return memmem(data, size, sig->bytes, sig->len);
}

/* The packed content: the bytes after the packer's signature, as a child object. */
static uint32_t process_child(kav_context *parent, const ksig *sig, const unsigned char *bytes, uint64_t size)
{
    kav_context child = {0};
    KLAV_Properties p = {0};
    char *name = NULL;
    child.session = parent->session;
    child.parent = parent;
    child.klav.owner = &child;
    child.source = SRC_MEMORY;
    child.memory = bytes;
    child.memory_size = size;
    if (asprintf(&name, "%s//%s", object_name(parent), sig->name) < 0)
        return KAV_ENOMEM;
    child.name = name;
    put_str(&p, P_OBJECT_PATH, name);
    put_ptr(&p, P_PARENT_CONTEXT, &parent->klav);
    put_str(&p, P_TRANSFORMER_NAME, sig->name);
    uint32_t r = notify(child.session, &child, CB_OBJECT_BEGIN, &p);
    if (!IS_ERROR(r))
        r = notify(child.session, &child, CB_OBJECT_DONE, &p);
    props_clear(&p);
    props_clear(&child.io_props);
    free(name);
    return r;
}

uint32_t KAV_ProcessContextWithAction(kav_context *c, void *settings, const char *action)
{
    (void)settings; (void)action;
    if (!c)
        return KAV_EINVAL;
    KAV_Session *s = c->session;
    if (!s->loaded)
        return KAV_ENOINIT;
    unsigned char *data;
    uint64_t size;
    uint32_t r = read_all(c, &data, &size);
    if (IS_ERROR(r))
        return r;

    KLAV_Properties p = {0};
    put_str(&p, P_OBJECT_PATH, object_name(c));
    r = notify(s, c, CB_OBJECT_BEGIN, &p);
    for (int i = 0; i < s->sig_count && !IS_ERROR(r); i++) {
        const ksig *sig = &s->sigs[i];
        const unsigned char *at = find(data, size, sig);
        if (!at || sig->kind != SIG_PACKER)
            continue;
        KLAV_Properties pp = {0};
        put_str(&pp, P_OBJECT_PATH, object_name(c));
        put_str(&pp, P_TRANSFORMER_NAME, sig->name);
        r = notify(s, c, CB_PACKER_FOUND, &pp);
        props_clear(&pp);
        if (!IS_ERROR(r))
            r = process_child(c, sig, at + sig->len, size - (uint64_t)(at - data) - sig->len);
    }
    for (int i = 0; i < s->sig_count && !IS_ERROR(r); i++) {
        const ksig *sig = &s->sigs[i];
        if (sig->kind != SIG_DETECT || !find(data, size, sig))
            continue;
        KLAV_Properties pd = {0};
        put_str(&pd, P_VERDICT_NAME, sig->name);
        put_int(&pd, P_VERDICT_CONFIDENCE, 0);
        put_int(&pd, P_VERDICT_RECORD_ID, i + 1);
        r = notify(s, c, CB_OBJECT_DETECT, &pd);
        props_clear(&pd);
    }
    if (!IS_ERROR(r))
        r = notify(s, c, CB_OBJECT_DONE, &p);
    props_clear(&p);
    free(data);
    return IS_ERROR(r) ? r : KAV_OK;
}

uint32_t KAV_ProcessContext(kav_context *c, void *settings) { return KAV_ProcessContextWithAction(c, settings, NULL); }
