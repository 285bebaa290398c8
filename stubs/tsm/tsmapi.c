/*
 * Stand-in for tsmapi64.dll, the TSM (Tivoli Storage Manager) client API library, for running under
 * Mono on Linux (built as libtsmapi64.so, mapped from "tsmapi64.dll" by the dllmap in each
 * program's .config). There is no server: the store is a local folder, named by the line
 * "STANDINSTORE <folder>" of the options file that tsmInitEx is given (-TsmConfigFile), else by the
 * environment variable TSM_STANDIN_STORE. A server address in the init options is never used.
 *
 * Each stored object is the file <store>/<filespace>/<high level>/<low level>: the high level's
 * folders joined by '\' (with a leading '\') form the high-level name, the file name (with a
 * leading '\') the low-level name; its inode number is the object id. All objects are active
 * backups. Queries match those names ('*' and '?' as wildcards); a get returns the file's bytes,
 * the whole object or the part that the get list asks for. The setup step store.sh beside this
 * file stores an archive under given names.
 *
 * Exported are only the entry points that the read path of Tape/TSM (NativeMethods) calls, with
 * its marshalling: Cdecl, structures with Pack 8 as laid out below (the sizes and offsets are the
 * ones Mono's marshaller gives), CharSet.Unicode strings as UTF-16 (uint16_t, as wchar_t is 32-bit
 * here).
 *
 * Return codes that the callers know: 0 ok, 2 nothing matched (query, or an object id that is not
 * stored), 121 finished, 2200 more data. The others (9001 on) are the stand-in's own, each with
 * its text in tsmRCMsg.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef uint16_t wch;

#define RC_OK 0
#define RC_NO_MATCH 2
#define RC_FINISHED 121
#define RC_MORE_DATA 2200
#define RC_BAD_HANDLE 9001
#define RC_NOT_SET_UP 9002
#define RC_NO_STORE 9003
#define RC_OPTIONS_FILE 9004
#define RC_ORDER 9005
#define RC_BAD_ARG 9006
#define RC_IO 9007

/* ---- structures, as TSMStructs.cs / NativeTypes.cs marshal them ---------------------------- */

typedef struct { uint32_t hi, lo; } s64;
typedef struct { uint32_t top, hi_hi, hi_lo, lo_hi, lo_lo; } s160;
typedef struct { uint16_t year; uint8_t month, day, hour, minute, second; } tsm_date;
typedef struct { int16_t stVersion, version, release, level, subLevel; int32_t unicode; } api_version;
typedef struct { uint16_t stVersion; uint32_t bufferLen, numBytes; uint8_t *bufferPtr; uint32_t numBytesCompressed; } data_blk;
typedef struct { uint16_t stVersion; uint32_t numObjId; s64 *objId; void *partialObjData; } get_list;
typedef struct { uint16_t stVersion; s64 offset, length; } partial_obj;
typedef struct { wch fs[1025], hl[1025], ll[257]; uint8_t objType; wch dirDelimiter; } obj_name;
typedef struct { uint16_t stVersion; obj_name *objName; const wch *owner; uint8_t objState; tsm_date pitDate; } query_backup;

typedef struct
{
    uint16_t stVersion;
    obj_name objName;
    uint32_t copyGroup;
    wch mcName[31], owner[65];
    s64 objId, reserved;
    uint8_t mediaClass, objState;
    tsm_date insDate, expDate;
    uint16_t objInfolen;
    uint8_t objInfo[500];
    s160 restoreOrderExt;
    s64 sizeEstimate, baseObjId;
    uint16_t baseObjInfolen;
    uint8_t baseObjInfo[500];
    s160 baseRestoreOrder;
    uint32_t fsID;
    uint8_t compressType;
    int32_t isGroupLeader, isOpenGroup;
    uint8_t reserved1;
    int32_t reserved2;
    uint16_t reserved3;
    void *reserved4;
} qry_resp_backup;

typedef struct
{
    uint16_t stVersion;
    wch dsmiDir[1280], dsmiConfig[1280], dsmiLog[1280];
    wch *argv;
    wch logName[256];
    int32_t reserved1, reserved2;
} env_setup;

typedef struct
{
    uint16_t stVersion;
    api_version *apiVersionExP;
    wch *clientNodeNameP, *clientOwnerNameP, *clientPasswordP, *userNameP, *userPasswordP;
    wch *applicationTypeP, *configfile, *options, *dirDelimiter;
    int32_t useUnicode, bCrossPlatform, bService, bEncryptKeyEnabled;
    wch *encryptionPasswordP;
    int32_t useTsmBuffers;
    uint8_t numTsmBuffers;
} init_in;

typedef struct
{
    uint16_t stVersion;
    int16_t userNameAuthorities, infoRC;
    wch adsmServerName[65];
    uint16_t serverVer, serverRel, serverLev, serverSubLev;
} init_out;

typedef struct
{
    uint16_t stVersion;
    wch serverHost[65];
    uint16_t serverPort;
    tsm_date serverDate;
    wch serverType[33];
    uint16_t serverVer, serverRel, serverLev, serverSubLev;
    wch nodeType[17];
    wch fsdelim, hldelim;
    uint8_t compression, archDel, backDel;
    uint32_t maxBytesPerTxn;
    uint16_t maxObjPerTxn;
    wch id[65], owner[65], confFile[1280];
    uint8_t opNoTrace;
    wch domainName[31], policySetName[31];
    tsm_date polActDate;
    wch dfltMCName[31];
    uint16_t gpBackRetn, gpArchRetn;
    wch adsmServerName[65];
    int32_t archiveRetentionProtection;
} sess_info;

_Static_assert(sizeof(data_blk) == 32 && offsetof(data_blk, bufferPtr) == 16, "DataBlk");
_Static_assert(sizeof(get_list) == 24 && sizeof(partial_obj) == 20 && offsetof(partial_obj, length) == 12, "GetList");
_Static_assert(sizeof(obj_name) == 4618 && offsetof(obj_name, dirDelimiter) == 4616, "ObjectName");
_Static_assert(sizeof(query_backup) == 40 && offsetof(query_backup, pitDate) == 26, "QueryBackupData");
_Static_assert(sizeof(qry_resp_backup) == 5952 && offsetof(qry_resp_backup, objId) == 4816
               && offsetof(qry_resp_backup, sizeEstimate) == 5372 && offsetof(qry_resp_backup, reserved4) == 5944, "QryRespBackupData");
_Static_assert(sizeof(api_version) == 16 && sizeof(env_setup) == 8216 && offsetof(env_setup, argv) == 7688, "TsmEnvSetup");
_Static_assert(sizeof(init_in) == 120 && offsetof(init_in, useUnicode) == 88 && offsetof(init_in, numTsmBuffers) == 116, "TsmInitIn");
_Static_assert(sizeof(init_out) == 144 && sizeof(sess_info) == 3420 && offsetof(sess_info, id) == 266
               && offsetof(sess_info, archiveRetentionProtection) == 3416, "TsmSessionInfo");

/* ---- strings --------------------------------------------------------------------------- */

/* UTF-16 (at most max units, or up to its terminator) into a UTF-8 buffer of cap bytes. */
static void to8(const wch *w, size_t max, char *out, size_t cap)
{
    size_t o = 0;
    for (size_t i = 0; w && i < max && w[i] && o + 5 < cap; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < max && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            out[o++] = c;
        else if (c < 0x800)
            out[o++] = 0xC0 | c >> 6, out[o++] = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            out[o++] = 0xE0 | c >> 12, out[o++] = 0x80 | (c >> 6 & 0x3F), out[o++] = 0x80 | (c & 0x3F);
        else
            out[o++] = 0xF0 | c >> 18, out[o++] = 0x80 | (c >> 12 & 0x3F), out[o++] = 0x80 | (c >> 6 & 0x3F), out[o++] = 0x80 | (c & 0x3F);
    }
    out[o] = 0;
}

/* UTF-8 into a UTF-16 buffer of cap units, cut to fit and terminated. */
static void to16(const char *s, wch *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 1 < cap)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000 && n + 2 >= cap)
            break;
        if (c >= 0x10000)
            out[n++] = 0xD800 + ((c - 0x10000) >> 10), c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        out[n++] = c;
    }
    out[n] = 0;
}

/* Name matching with '*' (any run) and '?' (any one character); '\' is a plain character. */
static int match(const char *pattern, const char *name)
{
    if (*pattern == '*')
        return match(pattern + 1, name) || (*name && match(pattern, name + 1));
    if (!*pattern)
        return !*name;
    return *name && (*pattern == '?' || *pattern == *name) && match(pattern + 1, name + 1);
}

/* ---- the store ------------------------------------------------------------------------- */

typedef struct
{
    char fs[NAME_MAX + 1], hl[3200], ll[800], path[PATH_MAX];
    uint64_t id, size;
    time_t mtime;
} object;

typedef struct
{
    const char *fs, *hl, *ll; /* name patterns */
    uint64_t id;              /* or an object id, when the patterns are NULL */
    object *found;
    size_t count;
} search;

static void consider(search *s, const object *o)
{
    if (s->hl ? !match(s->hl, o->hl) || !match(s->ll, o->ll) : o->id != s->id)
        return;
    s->found = realloc(s->found, sizeof(object) * (s->count + 1));
    s->found[s->count++] = *o;
}

/* Walks one filespace folder; rel is the high level found so far ("" at the filespace). */
static void walk(search *s, const char *fs, const char *dir, const char *rel)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d)))
    {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
            continue;
        object o;
        struct stat st;
        snprintf(o.path, sizeof o.path, "%s/%s", dir, e->d_name);
        if (stat(o.path, &st))
            continue;
        if (S_ISDIR(st.st_mode))
        {
            char sub[sizeof o.hl];
            snprintf(sub, sizeof sub, "%s\\%s", rel, e->d_name);
            walk(s, fs, o.path, sub);
        }
        else if (S_ISREG(st.st_mode) && *rel)
        {
            snprintf(o.fs, sizeof o.fs, "%s", fs);
            snprintf(o.hl, sizeof o.hl, "%s", rel);
            snprintf(o.ll, sizeof o.ll, "\\%s", e->d_name);
            o.id = st.st_ino;
            o.size = st.st_size;
            o.mtime = st.st_mtime;
            consider(s, &o);
        }
    }
    if (d)
        closedir(d);
}

static void find(search *s, const char *store)
{
    DIR *d = opendir(store);
    struct dirent *e;
    while (d && (e = readdir(d)))
    {
        char path[PATH_MAX];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", store, e->d_name);
        if (e->d_name[0] != '.' && !stat(path, &st) && S_ISDIR(st.st_mode) && (!s->fs || match(s->fs, e->d_name)))
            walk(s, e->d_name, path, "");
    }
    if (d)
        closedir(d);
}

/* ---- sessions -------------------------------------------------------------------------- */

typedef struct
{
    uint32_t handle;
    char store[PATH_MAX];
    wch node[65], owner[65], conf[1280];
    int querying;
    search query;
    size_t next;
    int getting;
    s64 *ids;
    uint64_t *offsets, *lengths;
    uint32_t count;
    int fd;        /* the object being got, or -1 */
    uint64_t at, left;
} session;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static session *sessions[64];
static uint32_t lastHandle;
static int setUp;

static session *get(uint32_t handle)
{
    for (int i = 0; handle && i < 64; i++)
        if (sessions[i] && sessions[i]->handle == handle)
            return sessions[i];
    return NULL;
}

static void endGet(session *s)
{
    if (s->fd >= 0)
        close(s->fd);
    s->fd = -1;
    free(s->ids);
    free(s->offsets);
    free(s->lengths);
    s->ids = NULL, s->offsets = s->lengths = NULL;
    s->getting = 0;
}

/* The store setting: a STANDINSTORE line of the options file, else TSM_STANDIN_STORE. */
static int storeFolder(const char *optionsFile, char *out)
{
    *out = 0;
    if (*optionsFile)
    {
        FILE *f = fopen(optionsFile, "r");
        char line[PATH_MAX + 64];
        if (!f)
            return RC_OPTIONS_FILE;
        while (fgets(line, sizeof line, f))
        {
            char *name = line + strspn(line, " \t"), *value = name + strcspn(name, " \t\r\n");
            if (*value && value - name == 12 && !strncasecmp(name, "STANDINSTORE", 12))
            {
                value += strspn(value, " \t");
                value[strcspn(value, "\r\n")] = 0;
                size_t n = strlen(value);
                while (n && (value[n - 1] == ' ' || value[n - 1] == '\t'))
                    n--;
                int quoted = n >= 2 && value[0] == '"' && value[n - 1] == '"';
                snprintf(out, PATH_MAX, "%.*s", (int)n - 2 * quoted, value + quoted);
            }
        }
        fclose(f);
    }
    if (!*out && getenv("TSM_STANDIN_STORE"))
        snprintf(out, PATH_MAX, "%s", getenv("TSM_STANDIN_STORE"));
    struct stat st;
    return *out && !stat(out, &st) && S_ISDIR(st.st_mode) ? RC_OK : RC_NO_STORE;
}

/* Fills a data block from the object being got. */
static int16_t fill(session *s, data_blk *blk)
{
    if (!blk || !blk->bufferPtr)
        return RC_BAD_ARG;
    uint32_t n = blk->bufferLen < s->left ? blk->bufferLen : (uint32_t)s->left;
    ssize_t got = n ? pread(s->fd, blk->bufferPtr, n, s->at) : 0;
    if (got < 0)
        return RC_IO;
    blk->numBytes = got;
    s->at += got;
    s->left = got < (ssize_t)n ? 0 : s->left - got;
    return s->left ? RC_MORE_DATA : RC_FINISHED;
}

static tsm_date date(time_t t)
{
    struct tm tm;
    localtime_r(&t, &tm);
    return (tsm_date){tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec};
}

/* ---- entry points ---------------------------------------------------------------------- */

EXPORT void tsmQueryApiVersionEx(api_version *v)
{
    /* 5.2.2.0, with UTF-16 strings: the version the callers are built against. */
    if (v)
        v->version = 5, v->release = 2, v->level = 2, v->subLevel = 0, v->unicode = 1;
}

EXPORT int16_t tsmSetUp(int32_t mtFlag, env_setup *env)
{
    (void)mtFlag;
    char config[PATH_MAX];
    if (!env)
        return RC_BAD_ARG;
    to8(env->dsmiConfig, 1280, config, sizeof config);
    if (*config && access(config, R_OK))
        return RC_OPTIONS_FILE;
    pthread_mutex_lock(&lock);
    setUp = 1;
    pthread_mutex_unlock(&lock);
    return RC_OK;
}

EXPORT int16_t tsmInitEx(uint32_t *handle, init_in *in, init_out *out)
{
    char conf[PATH_MAX] = "", store[PATH_MAX];
    if (!handle || !in)
        return RC_BAD_ARG;
    *handle = 0;
    if (in->configfile)
        to8(in->configfile, 1280, conf, sizeof conf);
    pthread_mutex_lock(&lock);
    int rc = !setUp ? RC_NOT_SET_UP : storeFolder(conf, store), slot = 0;
    while (rc == RC_OK && slot < 64 && sessions[slot])
        slot++;
    if (rc == RC_OK && slot < 64)
    {
        session *s = sessions[slot] = calloc(1, sizeof(session));
        s->handle = *handle = ++lastHandle;
        s->fd = -1;
        strcpy(s->store, store);
        char node[65] = "";
        if (in->clientNodeNameP)
            to8(in->clientNodeNameP, 64, node, sizeof node);
        if (!*node)
            gethostname(node, sizeof node - 1);
        to16(node, s->node, 65);
        for (int i = 0; in->clientOwnerNameP && i < 64 && in->clientOwnerNameP[i]; i++)
            s->owner[i] = in->clientOwnerNameP[i];
        for (int i = 0; in->configfile && i < 1279 && in->configfile[i]; i++)
            s->conf[i] = in->configfile[i];
        if (out)
            memset(&out->userNameAuthorities, 0, sizeof *out - offsetof(init_out, userNameAuthorities));
    }
    else if (rc == RC_OK)
        rc = RC_BAD_HANDLE;
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmQuerySessInfo(uint32_t handle, sess_info *info)
{
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    if (s && info)
    {
        memset(&info->serverHost, 0, sizeof *info - offsetof(sess_info, serverHost));
        info->serverDate = date(time(NULL));
        to16("stand-in store", info->serverType, 33);
        to16("stand-in store", info->adsmServerName, 65);
        info->fsdelim = info->hldelim = '\\';
        memcpy(info->id, s->node, sizeof s->node);
        memcpy(info->owner, s->owner, sizeof s->owner);
        memcpy(info->confFile, s->conf, sizeof s->conf);
    }
    pthread_mutex_unlock(&lock);
    return !s ? RC_BAD_HANDLE : info ? RC_OK : RC_BAD_ARG;
}

EXPORT int16_t tsmBeginQuery(uint32_t handle, int32_t queryType, void *buffer)
{
    query_backup *q = buffer;
    int16_t rc = RC_OK;
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    if (!s)
        rc = RC_BAD_HANDLE;
    else if (s->querying || s->getting)
        rc = RC_ORDER;
    else if (queryType != 1 || !q || !q->objName) /* QueryType.Backup */
        rc = RC_BAD_ARG;
    else
    {
        char fs[1025 * 3], hl[1025 * 3], ll[257 * 3];
        to8(q->objName->fs, 1025, fs, sizeof fs);
        to8(q->objName->hl, 1025, hl, sizeof hl);
        to8(q->objName->ll, 257, ll, sizeof ll);
        s->query = (search){fs + strspn(fs, "/\\"), hl, ll, 0, NULL, 0};
        if (q->objState == 1 || q->objState == 255) /* stored objects are all active */
            find(&s->query, s->store);
        s->query.fs = s->query.hl = s->query.ll = NULL;
        s->querying = 1;
        s->next = 0;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmGetNextQObj(uint32_t handle, data_blk *blk)
{
    int16_t rc = RC_OK;
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    if (!s)
        rc = RC_BAD_HANDLE;
    else if (!s->querying)
        rc = RC_ORDER;
    else if (!blk || !blk->bufferPtr || blk->bufferLen < sizeof(qry_resp_backup))
        rc = RC_BAD_ARG;
    else if (s->next >= s->query.count)
        rc = s->query.count ? RC_FINISHED : RC_NO_MATCH, blk->numBytes = 0;
    else
    {
        const object *o = &s->query.found[s->next++];
        qry_resp_backup *r = (qry_resp_backup *)blk->bufferPtr;
        memset(&r->objName, 0, sizeof *r - offsetof(qry_resp_backup, objName));
        to16(o->fs, r->objName.fs, 1025);
        to16(o->hl, r->objName.hl, 1025);
        to16(o->ll, r->objName.ll, 257);
        r->objName.objType = 1;
        r->objName.dirDelimiter = '\\';
        r->objId = (s64){o->id >> 32, (uint32_t)o->id};
        r->objState = 1;
        r->insDate = date(o->mtime);
        r->sizeEstimate = (s64){o->size >> 32, (uint32_t)o->size};
        blk->numBytes = sizeof *r;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmEndQuery(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    int16_t rc = !s ? RC_BAD_HANDLE : !s->querying ? RC_ORDER : RC_OK;
    if (rc == RC_OK)
    {
        free(s->query.found);
        s->query.found = NULL;
        s->query.count = 0;
        s->querying = 0;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmBeginGetData(uint32_t handle, uint8_t mountWait, int32_t getType, get_list *list)
{
    (void)mountWait;
    int16_t rc = RC_OK;
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    if (!s)
        rc = RC_BAD_HANDLE;
    else if (s->querying || s->getting)
        rc = RC_ORDER;
    else if (getType != 0 || !list || !list->numObjId || !list->objId) /* GetType.Backup */
        rc = RC_BAD_ARG;
    else
    {
        /* The list is copied: the caller unpins it when this returns. */
        const partial_obj *part = list->stVersion >= 3 ? list->partialObjData : NULL;
        s->count = list->numObjId;
        s->ids = malloc(sizeof(s64) * s->count);
        s->offsets = calloc(s->count, sizeof(uint64_t));
        s->lengths = calloc(s->count, sizeof(uint64_t));
        for (uint32_t i = 0; i < s->count; i++)
        {
            s->ids[i] = list->objId[i];
            if (part)
                s->offsets[i] = (uint64_t)part[i].offset.hi << 32 | part[i].offset.lo,
                s->lengths[i] = (uint64_t)part[i].length.hi << 32 | part[i].length.lo;
        }
        s->getting = 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmGetObj(uint32_t handle, s64 *objId, data_blk *blk)
{
    int16_t rc = RC_OK;
    uint32_t i = 0;
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    if (!s)
        rc = RC_BAD_HANDLE;
    else if (!s->getting || s->fd >= 0)
        rc = RC_ORDER;
    else if (!objId)
        rc = RC_BAD_ARG;
    else
    {
        while (i < s->count && (s->ids[i].hi != objId->hi || s->ids[i].lo != objId->lo))
            i++;
        search found = {NULL, NULL, NULL, (uint64_t)objId->hi << 32 | objId->lo, NULL, 0};
        if (i == s->count)
            rc = RC_BAD_ARG;
        else if (find(&found, s->store), !found.count)
            rc = RC_NO_MATCH;
        else if ((s->fd = open(found.found[0].path, O_RDONLY)) < 0)
            rc = RC_IO;
        else
        {
            uint64_t size = found.found[0].size, at = s->offsets[i] < size ? s->offsets[i] : size;
            s->at = at;
            s->left = s->lengths[i] && s->lengths[i] < size - at ? s->lengths[i] : size - at;
            rc = fill(s, blk);
        }
        free(found.found);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmGetData(uint32_t handle, data_blk *blk)
{
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    int16_t rc = !s ? RC_BAD_HANDLE : s->fd < 0 ? RC_ORDER : fill(s, blk);
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmEndGetObj(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    int16_t rc = !s ? RC_BAD_HANDLE : s->fd < 0 ? RC_ORDER : RC_OK;
    if (rc == RC_OK)
        close(s->fd), s->fd = -1;
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmEndGetData(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    int16_t rc = !s ? RC_BAD_HANDLE : !s->getting ? RC_ORDER : RC_OK;
    if (rc == RC_OK)
        endGet(s);
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int16_t tsmTerminate(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    session *s = get(handle);
    for (int i = 0; s && i < 64; i++)
        if (sessions[i] == s)
            sessions[i] = NULL;
    if (s)
        endGet(s), free(s->query.found), free(s);
    pthread_mutex_unlock(&lock);
    return s ? RC_OK : RC_BAD_HANDLE;
}

EXPORT int16_t tsmRCMsg(uint32_t handle, int16_t rc, wch *msg)
{
    (void)handle;
    static const struct { int rc; const char *text; } texts[] = {
        {RC_OK, "Successful."},
        {RC_NO_MATCH, "No stored object matched."},
        {RC_FINISHED, "Finished: no more data."},
        {RC_MORE_DATA, "More data is waiting for tsmGetData."},
        {RC_BAD_HANDLE, "The session handle is not open (or no session is free)."},
        {RC_NOT_SET_UP, "tsmSetUp has not been called."},
        {RC_NO_STORE, "No store folder: set STANDINSTORE in the options file, or TSM_STANDIN_STORE, to an existing folder."},
        {RC_OPTIONS_FILE, "The options file cannot be read."},
        {RC_ORDER, "The call does not fit the session's state (query or get)."},
        {RC_BAD_ARG, "A parameter or structure is not valid."},
        {RC_IO, "The stored object cannot be read."},
    };
    const char *text = "Unknown return code.";
    char line[256];
    for (size_t i = 0; i < sizeof texts / sizeof *texts; i++)
        if (texts[i].rc == rc)
            text = texts[i].text;
    if (!msg)
        return RC_BAD_ARG;
    snprintf(line, sizeof line, "RC%d: %s", rc, text);
    to16(line, msg, 256);
    return RC_OK;
}
