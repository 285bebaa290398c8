/*
 * Stand-in for XBlade.dll, the filter-driver library, for running under Mono on Linux
 * (built as libXBlade.so, mapped from "XBlade.dll" by a dllmap in each program's .config).
 * It is a device stand-in: plain, no driver logic. It exports the entry points that the
 * P/Invoke wrappers (XBWrapper, IOOperationsWrapper) declare, Cdecl, with their marshalling:
 * LPWStr strings are UTF-16 (uint16_t, as wchar_t is 32-bit here), bool returns are 4-byte
 * ints, U1 bools are single bytes, XBResults out parameters are 4-byte unsigned values.
 *
 * What it does: records mounts and their arguments; WrapMount hands back a key and builds
 * one RESTORE statement per backup set from the files and WITH/MOVE text it was given;
 * OnlineProcessing blocks until Remove for that key (or UninitializeForExit, or the MOVE
 * target files it saw vanish); GenerateBackupMaps writes <backup>.xcm/.xdm/.xbm beside each
 * backup file (or in the map folder when SetUseMapDir/SetMapDir are set); the tuning setters
 * store their values, which XBStandInGetSetting gives back for tests.
 *
 * Result codes follow XBResults: XBLADE_SUCCESSFUL (0), DATABASE_WAS_DELETED (19),
 * serviceHalted (29).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
typedef uint16_t wch;

#define XB_OK 0
#define XB_NOT_COMPLETE 15
#define XB_COMPLETE_DELETED 19
#define XB_FILE_NOT_FOUND 20
#define XB_PATH_NOT_FOUND 21
#define XB_ACCESS_DENIED 22
#define XB_MOUNT_KEY_NOT_FOUND 26
#ifndef XB_SERVICE_HALTED
#define XB_SERVICE_HALTED 29
#endif

/* ---- strings ---------------------------------------------------------------------------- */

typedef struct { char **v; int n; } strlist;

static void push(strlist *l, char *s)
{
    l->v = realloc(l->v, sizeof(char *) * (l->n + 1));
    l->v[l->n++] = s;
}

static void clear(strlist *l)
{
    for (int i = 0; i < l->n; i++)
        free(l->v[i]);
    free(l->v);
    l->v = NULL;
    l->n = 0;
}

/* UTF-16 to a new UTF-8 string; NULL stays NULL. */
static char *u8(const wch *w)
{
    if (!w)
        return NULL;
    size_t n = 0;
    while (w[n])
        n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800)
            *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
        else
            *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    }
    *p = 0;
    return s;
}

/* UTF-8 into a UTF-16 buffer of cap units (always terminated when cap > 0);
 * returns the units the whole text needs, without the terminator. */
static int to16(const char *s, wch *out, int cap)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    int n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        wch u[2];
        int k = 1;
        if (c >= 0x10000)
            u[0] = 0xD800 + ((c - 0x10000) >> 10), u[1] = 0xDC00 + ((c - 0x10000) & 0x3FF), k = 2;
        else
            u[0] = c;
        for (int j = 0; j < k; j++, n++)
            if (out && n < cap - 1)
                out[n] = u[j];
    }
    if (out && cap > 0)
        out[n < cap - 1 ? n : cap - 1] = 0;
    return n;
}

static char *fmt(const char *f, ...)
{
    va_list a, b;
    va_start(a, f);
    va_copy(b, a);
    int n = vsnprintf(NULL, 0, f, a);
    char *s = malloc(n + 1);
    vsnprintf(s, n + 1, f, b);
    va_end(a);
    va_end(b);
    return s;
}

/* Appends to a growing string. */
static void cat(char **s, const char *t)
{
    size_t a = *s ? strlen(*s) : 0;
    *s = realloc(*s, a + strlen(t) + 1);
    strcpy(*s + a, t);
}

/* Quotes a value as N'...' or [...], doubling the closing character. */
static void catq(char **s, const char *t, char open, char close)
{
    char one[2] = { 0, 0 };
    if (open == '\'')
        cat(s, "N");
    one[0] = open;
    cat(s, one);
    for (; *t; t++)
    {
        one[0] = *t;
        cat(s, one);
        if (*t == close)
            cat(s, one);
    }
    one[0] = close;
    cat(s, one);
}

static void set(char **field, const wch *w)
{
    free(*field);
    *field = u8(w);
}

/* ---- state -------------------------------------------------------------------------------- */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static int halted;
static char *last_error;

static const char *setting_names[] = { "MaxActiveHydrations", "NumAsyncDriverThreads", "DriverNumActiveIOTracking",
    "DecompressedCacheSize", "NumLiveIOThreads", "NonSparseLogFile", "NumCPUs", "ServiceTrace", "DriverTrace",
    "UseMapDir", "MaxTransferSize", "Initialized", "IOInitialized", NULL };
enum { S_HYDRATIONS, S_ASYNC, S_IOTRACK, S_CACHE, S_LIVEIO, S_NONSPARSE, S_CPUS, S_STRACE, S_DTRACE, S_USEMAPDIR,
    S_MAXTRANSFER, S_INIT, S_IOINIT, S_COUNT };
static int settings[S_COUNT];
static char *trace_path, *map_dir;

typedef struct { int type, dataset; char *password; strlist files, withs; } backupset;

typedef struct
{
    backupset *sets;
    int nsets, vdb_mode, restart, retry_enable, retry_delay, retry_fail, retry_total, worker_threads;
    char *guid, *key, *instance, *database, *repository, *filter_drive, *user, *stop;
    strlist sql;
} mountinfo;

typedef struct { strlist files; } backupinfo;

enum { ACTIVE, REMOVED, REMOVED_CLEAN, DELETED };

typedef struct mount
{
    char *key, *error, *repository_file;
    int state, online, paused;
    long long total_bytes, start_time;
    strlist targets;
    struct mount *next;
} mount;

static mount *mounts;

static void trace(const char *f, ...)
{
    if (!settings[S_STRACE] || !trace_path)
        return;
    FILE *fp = fopen(trace_path, "a");
    if (!fp)
        return;
    va_list a;
    va_start(a, f);
    fprintf(fp, "%ld XBlade stand-in: ", (long)time(NULL));
    vfprintf(fp, f, a);
    fputc('\n', fp);
    va_end(a);
    fclose(fp);
}

static void fail(mount *m, char *text)
{
    trace("error: %s", text);
    if (m)
    {
        free(m->error);
        m->error = strdup(text);
    }
    free(last_error);
    last_error = text;
}

static mount *find(const wch *wkey)
{
    char *key = u8(wkey);
    mount *m = key ? mounts : NULL;
    while (m && strcmp(m->key, key))
        m = m->next;
    free(key);
    return m;
}

static int exists(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0;
}

/* The file behind "MOVE N'logical' TO N'physical'", or NULL. */
static char *move_target(const char *with)
{
    const char *p = with;
    while (*p && strncasecmp(p, " TO ", 4))
        p++;
    if (strncasecmp(with, "MOVE", 4) || !*p)
        return NULL;
    for (p += 4; *p == ' ' || *p == 'N'; p++)
        ;
    if (*p != '\'')
        return NULL;
    char *s = malloc(strlen(p)), *o = s;
    for (p++; *p && !(*p == '\'' && p[1] != '\''); p++)
        *o++ = *p == '\'' ? *++p : *p;
    *o = 0;
    return s;
}

/* ---- start and tuning ------------------------------------------------------------------- */

EXPORT int InitializeXB(int a)
{
    pthread_mutex_lock(&lock);
    halted = 0;
    settings[S_INIT] = 1;
    pthread_mutex_unlock(&lock);
    trace("InitializeXB(%d)", a);
    return 1;
}

EXPORT void UninitializeForExit(void)
{
    pthread_mutex_lock(&lock);
    halted = 1;
    settings[S_INIT] = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    trace("UninitializeForExit");
}

EXPORT int InitializeIOOperations(void) { settings[S_IOINIT] = 1; return 1; }
EXPORT int IOAttachVolume(const wch *volName) { (void)volName; return 1; }
EXPORT void CleanupFilterNames(void) {}
EXPORT void ClearMountKeyNames(const wch *key) { (void)key; }

EXPORT void SetServiceTracePath(const wch *path) { pthread_mutex_lock(&lock); set(&trace_path, path); pthread_mutex_unlock(&lock); }
EXPORT void SetMapDir(const wch *dir) { pthread_mutex_lock(&lock); set(&map_dir, dir); pthread_mutex_unlock(&lock); }
EXPORT void SetUseMapDir(unsigned char use) { settings[S_USEMAPDIR] = use != 0; }
EXPORT int EnableServiceTrace(int level) { settings[S_STRACE] = level; return 1; }
EXPORT int EnableDriverTrace(void) { settings[S_DTRACE] = 1; return 1; }
EXPORT int DisableDriverTrace(void) { settings[S_DTRACE] = 0; return 1; }
EXPORT void *CaptureDriverTrace(void) { return NULL; }
EXPORT void *CaptureServiceTrace(int *size, int *lineLength) { *size = 0; *lineLength = 0; return NULL; }
EXPORT void FreeTraceBuffer(void *buffer) { free(buffer); }
EXPORT void SetMaxActiveHydrations(int v) { settings[S_HYDRATIONS] = v; }
EXPORT void SetNumAsyncDriverThreads(int v) { settings[S_ASYNC] = v; }
EXPORT void SetDriverNumActiveIOTracking(int v) { settings[S_IOTRACK] = v; }
EXPORT void SetDecompressedCacheSize(int v) { settings[S_CACHE] = v; }
EXPORT void SetNumLiveIOThreads(int v) { settings[S_LIVEIO] = v; }
EXPORT void SetNonSparseLogFile(int v) { settings[S_NONSPARSE] = v; }
EXPORT void SetNumCPUs(int v) { settings[S_CPUS] = v; }
EXPORT void SetMaxTransferSize(const wch *key, int v) { (void)key; settings[S_MAXTRANSFER] = v; }

/* Not an XBlade entry point: gives back a stored setting by name (-1 when unknown), for tests. */
EXPORT int XBStandInGetSetting(const char *name)
{
    for (int i = 0; setting_names[i]; i++)
        if (!strcmp(setting_names[i], name))
            return settings[i];
    return -1;
}

/* ---- mount info ----------------------------------------------------------------------------- */

EXPORT void *AllocateMountInfo(void) { return calloc(1, sizeof(mountinfo)); }

EXPORT void FreeMountInfo(void *h)
{
    mountinfo *mi = h;
    if (!mi)
        return;
    for (int i = 0; i < mi->nsets; i++)
    {
        free(mi->sets[i].password);
        clear(&mi->sets[i].files);
        clear(&mi->sets[i].withs);
    }
    free(mi->sets);
    clear(&mi->sql);
    char **fields[] = { &mi->guid, &mi->key, &mi->instance, &mi->database, &mi->repository, &mi->filter_drive, &mi->user, &mi->stop };
    for (size_t i = 0; i < sizeof(fields) / sizeof(fields[0]); i++)
        free(*fields[i]);
    free(mi);
}

static backupset *add_set(mountinfo *mi, int type, int dataset)
{
    mi->sets = realloc(mi->sets, sizeof(backupset) * (mi->nsets + 1));
    backupset *s = &mi->sets[mi->nsets++];
    memset(s, 0, sizeof(*s));
    s->type = type;
    s->dataset = dataset;
    return s;
}

EXPORT int BuildBackupInfoFromSet(void *h, int backupType, int dataSet, const wch *password, const wch *passwordEncrypted)
{
    (void)passwordEncrypted;
    add_set(h, backupType, dataSet)->password = u8(password);
    return 1;
}

EXPORT void AddBackupSetFilename(void *h, const wch *backupType, const wch *file)
{
    mountinfo *mi = h;
    (void)backupType;
    backupset *s = mi->nsets ? &mi->sets[mi->nsets - 1] : add_set(mi, 1, 0);
    push(&s->files, u8(file));
}

EXPORT void AddWith(void *h, int fileSet, const wch *with)
{
    mountinfo *mi = h;
    char *w = u8(with);
    if (fileSet >= 1 && fileSet <= mi->nsets && w && *w)
        push(&mi->sets[fileSet - 1].withs, w);
    else
        free(w);
}

EXPORT void SetStop(void *h, const wch *pit) { set(&((mountinfo *)h)->stop, pit); }
EXPORT void SetGuid(void *h, const wch *g) { set(&((mountinfo *)h)->guid, g); }
EXPORT void SetMountKey(void *h, const wch *key) { set(&((mountinfo *)h)->key, key); }
EXPORT void SetTargetInstance(void *h, const wch *v) { set(&((mountinfo *)h)->instance, v); }
EXPORT void SetTargetDatabase(void *h, const wch *v) { set(&((mountinfo *)h)->database, v); }
EXPORT void SetRepositoryPath(void *h, const wch *v) { set(&((mountinfo *)h)->repository, v); }
EXPORT void SetFilterDrive(void *h, const wch *v) { set(&((mountinfo *)h)->filter_drive, v); }
EXPORT void SetFileAccessAccount(void *h, const wch *user, const wch *password) { (void)password; set(&((mountinfo *)h)->user, user); }
EXPORT void SetVDBMode(void *h, unsigned char on) { ((mountinfo *)h)->vdb_mode = on != 0; }
EXPORT void SetRestart(void *h) { ((mountinfo *)h)->restart = 1; }
EXPORT void SetNumberOfWorkerThreads(void *h, int n) { ((mountinfo *)h)->worker_threads = n; }

EXPORT void SetIORetryThresholds(void *h, unsigned char enable, int delay, int failAfter, int total)
{
    mountinfo *mi = h;
    mi->retry_enable = enable != 0;
    mi->retry_delay = delay;
    mi->retry_fail = failAfter;
    mi->retry_total = total;
}

/* One RESTORE per backup set: the files as DISK, FILE = the set's position, the WITH/MOVE
 * text as given; a set before the last is left restoring unless its text says otherwise. */
static char *restore_sql(mountinfo *mi, int i)
{
    backupset *s = &mi->sets[i];
    char *sql = NULL, *stop = NULL;
    strlist with = { 0 };
    int recovery_given = 0;
    cat(&sql, s->type == 3 ? "RESTORE LOG " : "RESTORE DATABASE ");
    catq(&sql, mi->database, '[', ']');
    for (int f = 0; f < s->files.n; f++)
    {
        cat(&sql, f ? ", DISK = " : "\nFROM DISK = ");
        catq(&sql, s->files.v[f], '\'', '\'');
    }
    if (s->dataset > 0)
        push(&with, fmt("FILE = %d", s->dataset));
    for (int w = 0; w < s->withs.n; w++)
    {
        push(&with, strdup(s->withs.v[w]));
        recovery_given |= strcasestr(s->withs.v[w], "RECOVERY") || strcasestr(s->withs.v[w], "STANDBY");
    }
    if (mi->stop && *mi->stop && i == mi->nsets - 1)
    {
        cat(&stop, "STOPAT = ");
        catq(&stop, mi->stop, '\'', '\'');
        push(&with, stop);
    }
    if (i < mi->nsets - 1 && !recovery_given)
        push(&with, strdup("NORECOVERY"));
    for (int w = 0; w < with.n; w++)
    {
        cat(&sql, w ? ",\n" : "\nWITH ");
        cat(&sql, with.v[w]);
    }
    clear(&with);
    return sql;
}

EXPORT int WrapMount(void *h, wch *keyOut, int keySize)
{
    static int counter;
    mountinfo *mi = h;
    char *error = NULL;
    long long total = 0;

    if (keyOut && keySize > 0)
        keyOut[0] = 0;
    if (!mi->database || !*mi->database)
        error = strdup("No target database was given for the mount.");
    else if (mi->nsets == 0)
        error = strdup("No backup set was given for the mount.");
    for (int i = 0; !error && i < mi->nsets; i++)
    {
        if (mi->sets[i].files.n == 0)
            error = fmt("Backup set %d has no backup files.", i + 1);
        for (int f = 0; !error && f < mi->sets[i].files.n; f++)
        {
            struct stat st;
            if (stat(mi->sets[i].files.v[f], &st) != 0)
                error = fmt("The backup file \"%s\" could not be opened: %s", mi->sets[i].files.v[f], strerror(errno));
            else
                total += st.st_size;
        }
    }
    pthread_mutex_lock(&lock);
    if (error)
    {
        fail(NULL, error);
        pthread_mutex_unlock(&lock);
        return 0;
    }
    if (!mi->key || !*mi->key)
    {
        char number[16];
        snprintf(number, sizeof(number), "%d", ++counter);
        free(mi->key);
        mi->key = fmt("%s\\%s\\%s", mi->instance && *mi->instance ? mi->instance : "MSSQLSERVER", mi->database,
            mi->guid && *mi->guid ? mi->guid : number);
    }
    clear(&mi->sql);
    for (int i = 0; i < mi->nsets; i++)
        push(&mi->sql, restore_sql(mi, i));

    mount *m;
    for (m = mounts; m && strcmp(m->key, mi->key); m = m->next)
        ;
    if (!m)
    {
        m = calloc(1, sizeof(mount));
        m->key = strdup(mi->key);
        m->next = mounts;
        mounts = m;
    }
    m->state = ACTIVE;
    m->online = m->paused = 0;
    m->total_bytes = total;
    free(m->error);
    m->error = NULL;
    clear(&m->targets);
    for (int i = 0; i < mi->nsets; i++)
        for (int w = 0; w < mi->sets[i].withs.n; w++)
        {
            char *t = move_target(mi->sets[i].withs.v[w]);
            if (t)
                push(&m->targets, t);
        }
    pthread_mutex_unlock(&lock);

    trace("WrapMount %s", m->key);
    to16(mi->key, keyOut, keySize);
    return 1;
}

EXPORT int GetNumSQL(void *h) { return ((mountinfo *)h)->sql.n; }

EXPORT int GetSQLSize(void *h, int i)
{
    mountinfo *mi = h;
    return i >= 0 && i < mi->sql.n ? to16(mi->sql.v[i], NULL, 0) : 0;
}

EXPORT void GetSQL(void *h, int i, wch *out, int len)
{
    mountinfo *mi = h;
    to16(i >= 0 && i < mi->sql.n ? mi->sql.v[i] : "", out, len);
}

/* ---- a mounted database --------------------------------------------------------------------- */

EXPORT void Remove(const wch *key, unsigned char removeFromDriver)
{
    pthread_mutex_lock(&lock);
    mount *m = find(key);
    if (m && m->state == ACTIVE)
    {
        m->state = removeFromDriver ? REMOVED_CLEAN : REMOVED;
        trace("Remove %s", m->key);
    }
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
}

/* True when the mount had MOVE targets on disk and none of them is left. */
static int files_gone(mount *m, int *seen)
{
    int left = 0;
    for (int i = 0; i < m->targets.n; i++)
        left += exists(m->targets.v[i]);
    if (left)
        *seen = 1;
    return *seen && !left;
}

EXPORT void OnlineProcessing(const wch *key, const wch *repositoryFile, long long startTime)
{
    int seen = 0;
    pthread_mutex_lock(&lock);
    mount *m = find(key);
    if (m)
    {
        set(&m->repository_file, repositoryFile);
        m->start_time = startTime;
        m->online = 1;
        while (m->state == ACTIVE && !halted)
        {
            if (files_gone(m, &seen))
            {
                m->state = DELETED;
                break;
            }
            struct timespec t;
            clock_gettime(CLOCK_REALTIME, &t);
            t.tv_sec += 1;
            pthread_cond_timedwait(&changed, &lock, &t);
        }
        m->online = 0;
    }
    pthread_mutex_unlock(&lock);
}

EXPORT int OnlineProcessingDone(const wch *key, uint32_t *result)
{
    int done = 0;
    pthread_mutex_lock(&lock);
    mount *m = find(key);
    if (!m)
        *result = XB_MOUNT_KEY_NOT_FOUND;
    else if (m->state == REMOVED_CLEAN || m->state == DELETED)
        *result = XB_COMPLETE_DELETED, done = 1;
    else if (halted || m->state == REMOVED)
        *result = XB_SERVICE_HALTED;
    else
        *result = XB_NOT_COMPLETE;
    pthread_mutex_unlock(&lock);
    return done;
}

EXPORT void XBGetXBError(const wch *key, wch *out, int len)
{
    pthread_mutex_lock(&lock);
    mount *m = find(key);
    char *t = strdup(m && m->error ? m->error : last_error ? last_error : "");
    pthread_mutex_unlock(&lock);
    to16(t, out, len);
    free(t);
}

static int state_of(const wch *key, int what)
{
    pthread_mutex_lock(&lock);
    mount *m = find(key);
    int r = !m ? 0 : what == 0 ? m->state == ACTIVE : what == 1 ? m->paused : m->state == ACTIVE && m->online && !m->paused;
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT int IsDataCopyStage(const wch *key) { (void)key; return 0; }
EXPORT int IsRecoveryStage(const wch *key) { (void)key; return 0; }
EXPORT int AllDataFilesOpened(const wch *key) { (void)key; return 1; }
EXPORT int IsHydrationPaused(const wch *key) { return state_of(key, 1); }
EXPORT int IsHydrating(const wch *key) { return state_of(key, 2); }

static int pause_to(const wch *key, int paused)
{
    pthread_mutex_lock(&lock);
    mount *m = find(key);
    if (m)
        m->paused = paused;
    pthread_mutex_unlock(&lock);
    return m != NULL;
}

EXPORT int PauseHydration(const wch *key) { return pause_to(key, 1); }
EXPORT int ResumeHydration(const wch *key) { return pause_to(key, 0); }

EXPORT void GetPercentComplete(const wch *key, long long *hydrated, long long *total)
{
    pthread_mutex_lock(&lock);
    mount *m = find(key);
    *hydrated = 0;
    *total = m ? m->total_bytes : 0;
    pthread_mutex_unlock(&lock);
}

/* ---- backup maps ------------------------------------------------------------------------------ */

EXPORT void *AllocateBackupInfo(void) { return calloc(1, sizeof(backupinfo)); }

EXPORT void AddBackupFilename(void *h, const wch *file) { push(&((backupinfo *)h)->files, u8(file)); }

EXPORT int GenerateBackupMaps(void *h, int dataSet, const wch *passwordKey, unsigned char encrypted, uint32_t *result)
{
    static const char *kinds[] = { "xcm", "xdm", "xbm" };
    backupinfo *bi = h;
    char *error = NULL;
    (void)passwordKey;
    (void)encrypted;

    *result = XB_OK;
    if (bi->files.n == 0)
        *result = XB_FILE_NOT_FOUND, error = strdup("No backup file was given.");
    for (int f = 0; !error && f < bi->files.n; f++)
    {
        const char *file = bi->files.v[f];
        struct stat st;
        FILE *in = fopen(file, "rb");
        if (!in || stat(file, &st) != 0)
        {
            *result = errno == EACCES ? XB_ACCESS_DENIED : errno == ENOENT ? XB_FILE_NOT_FOUND : XB_PATH_NOT_FOUND;
            error = fmt("The backup file \"%s\" could not be opened: %s", file, strerror(errno));
            break;
        }
        fclose(in);
        for (int k = 0; !error && k < 3; k++)
        {
            const char *base = strrchr(file, '/');
            char *map = settings[S_USEMAPDIR] && map_dir && *map_dir
                ? fmt("%s/%s.%s", map_dir, base ? base + 1 : file, kinds[k])
                : fmt("%s.%s", file, kinds[k]);
            FILE *out = fopen(map, "w");
            if (out)
            {
                fprintf(out, "XBlade stand-in %s map\nbackup=%s\ndataSet=%d\nbytes=%lld\n", kinds[k], file, dataSet,
                    (long long)st.st_size);
                fclose(out);
                trace("GenerateBackupMaps wrote %s", map);
            }
            else
            {
                *result = errno == EACCES ? XB_ACCESS_DENIED : XB_PATH_NOT_FOUND;
                error = fmt("The map file \"%s\" could not be written: %s", map, strerror(errno));
            }
            free(map);
        }
    }
    if (error)
    {
        pthread_mutex_lock(&lock);
        fail(NULL, error);
        pthread_mutex_unlock(&lock);
    }
    return error == NULL;
}
