/* Stand-in for TestSharedLibrary.Win32.dll: shared state, lock, last error, trace file, texts,
 * hashing, device configuration, credentials and the callback registrations. */
#define _GNU_SOURCE
#include "vellaza_lib.h"
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <errno.h>
#include <sys/stat.h>
#include <sys/random.h>

sqlite3 *g_db;
char g_app_path[1024], g_data_path[1024], g_device[256], g_user[256];
uint8_t g_key[32];
uint32_t g_version;
cb_search_autofill_ready_t g_cb_autofill;
cb_data_analyzer_ready_t g_cb_analyzer;
static cb_read_ocr_ausschnitt_t g_cb_ocr;
static cb_sent_to_appcenter_t g_cb_appcenter;
static cb_appcenter_event_t g_cb_event;

/* ---- one lock around the database; libLockDB freezes everyone but the freezing thread ---- */
static pthread_mutex_t g_mx = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cv = PTHREAD_COND_INITIALIZER;
static int g_frozen;
static pthread_t g_frozen_by;

void db_lock(void)
{
    pthread_mutex_lock(&g_mx);
    while (g_frozen && !pthread_equal(g_frozen_by, pthread_self()))
        pthread_cond_wait(&g_cv, &g_mx);
}
void db_unlock(void) { pthread_mutex_unlock(&g_mx); }

EXPORT int32_t libLockDB(int32_t bLock)
{
    pthread_mutex_lock(&g_mx);
    if (bLock) {
        while (g_frozen && !pthread_equal(g_frozen_by, pthread_self()))
            pthread_cond_wait(&g_cv, &g_mx);
        g_frozen = 1;
        g_frozen_by = pthread_self();
    } else {
        g_frozen = 0;
        pthread_cond_broadcast(&g_cv);
    }
    pthread_mutex_unlock(&g_mx);
    return 1; /* no open transaction is kept, so MainDB.dat is complete on disk */
}

/* ---- last error (global: C# may read it from another thread after an await) ---- */
static pthread_mutex_t g_errmx = PTHREAD_MUTEX_INITIALIZER;
static uint32_t g_err;
static char g_errtext[512];

void set_err(uint32_t code, const char *fmt, ...)
{
    pthread_mutex_lock(&g_errmx);
    g_err = code;
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(g_errtext, sizeof g_errtext, fmt, ap);
    va_end(ap);
    pthread_mutex_unlock(&g_errmx);
    if (code)
        trace(3, "lib error %u: %s", code, g_errtext);
}

EXPORT char *libDBGetLastError(uint32_t *nLastError)
{
    pthread_mutex_lock(&g_errmx);
    *nLastError = g_err;
    char *r = tl_ret(0, g_errtext);
    pthread_mutex_unlock(&g_errmx);
    return r;
}

/* ---- texts ---- */
char *dupstr(const char *s)
{
    size_t n = strlen(s ? s : "");
    char *r = malloc(n + 1);
    memcpy(r, s ? s : "", n + 1);
    return r;
}

char *tl_ret(int slot, const char *s)
{
    static __thread char *buf[64];
    free(buf[slot]);
    buf[slot] = dupstr(s);
    return buf[slot];
}

uint16_t u16len(const char *s)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; p && *p; p++) {
        if ((*p & 0xC0) != 0x80) n++;   /* one unit per code point ... */
        if (*p >= 0xF0) n++;            /* ... two above U+FFFF */
    }
    return n > 0xFFFF ? 0xFFFF : (uint16_t)n;
}

void sb_add(sbuf *b, const char *s)
{
    size_t l = strlen(s ? s : "");
    if (b->n + l + 1 > b->cap) {
        b->cap = (b->n + l + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->n, s ? s : "", l + 1);
    b->n += l;
}

void sb_printf(sbuf *b, const char *fmt, ...)
{
    char tmp[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(tmp, sizeof tmp, fmt, ap);
    va_end(ap);
    sb_add(b, tmp);
}

uint16_t sb_field(sbuf *b, const char *s)
{
    sb_add(b, s);
    return u16len(s);
}

char *norm_path(const char *p)
{
    char *r = dupstr(p);
    for (char *q = r; *q; q++)
        if (*q == '\\') *q = '/';
    return r;
}

void mkdirs(const char *path)
{
    char tmp[1024];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0700); *p = '/'; }
    mkdir(tmp, 0700);
}

uint32_t now_sec(void) { return (uint32_t)time(NULL); }

uint32_t rnd32(void)
{
    uint32_t v = 0;
    if (getrandom(&v, sizeof v, 0) != (ssize_t)sizeof v)
        v = (uint32_t)rand() ^ ((uint32_t)time(NULL) << 8);
    return v;
}

void hex(const uint8_t *b, size_t n, char *out)
{
    for (size_t i = 0; i < n; i++) sprintf(out + 2 * i, "%02x", b[i]);
    out[2 * n] = 0;
}

/* ---- SHA-256, HMAC, PBKDF2 (for the password verifier; no encryption of the data) ---- */
static const uint32_t K256[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
    0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
    0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
    0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
    0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
    0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
    0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha_block(uint32_t h[8], const uint8_t *p)
{
    uint32_t w[64], a[8];
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7] +
               (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(a, h, sizeof a);
    for (int i = 0; i < 64; i++) {
        uint32_t t1 = a[7] + (ROR(a[4], 6) ^ ROR(a[4], 11) ^ ROR(a[4], 25)) + ((a[4] & a[5]) ^ (~a[4] & a[6])) + K256[i] + w[i];
        uint32_t t2 = (ROR(a[0], 2) ^ ROR(a[0], 13) ^ ROR(a[0], 22)) + ((a[0] & a[1]) ^ (a[0] & a[2]) ^ (a[1] & a[2]));
        memmove(a + 1, a, 7 * sizeof(uint32_t));
        a[4] += t1;
        a[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) h[i] += a[i];
}

void sha256(const void *data, size_t len, uint8_t out[32])
{
    uint32_t h[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    const uint8_t *p = data;
    uint8_t blk[128] = {0};
    size_t i = 0;
    for (; i + 64 <= len; i += 64) sha_block(h, p + i);
    size_t r = len - i;
    memcpy(blk, p + i, r);
    blk[r] = 0x80;
    size_t tot = r + 9 > 64 ? 128 : 64;
    uint64_t bits = (uint64_t)len * 8;
    for (int k = 0; k < 8; k++) blk[tot - 1 - k] = (uint8_t)(bits >> (8 * k));
    sha_block(h, blk);
    if (tot == 128) sha_block(h, blk + 64);
    for (int k = 0; k < 8; k++) {
        out[4 * k] = h[k] >> 24; out[4 * k + 1] = h[k] >> 16; out[4 * k + 2] = h[k] >> 8; out[4 * k + 3] = h[k];
    }
}

static void hmac(const uint8_t *key, size_t klen, const uint8_t *msg, size_t mlen, uint8_t out[32])
{
    uint8_t k[64] = {0}, buf[64 + 256], ih[32];
    if (klen > 64) { sha256(key, klen, k); } else memcpy(k, key, klen);
    if (mlen > 256) mlen = 256;
    for (int i = 0; i < 64; i++) buf[i] = k[i] ^ 0x36;
    memcpy(buf + 64, msg, mlen);
    sha256(buf, 64 + mlen, ih);
    for (int i = 0; i < 64; i++) buf[i] = k[i] ^ 0x5c;
    memcpy(buf + 64, ih, 32);
    sha256(buf, 96, out);
}

#define HASH_PREFIX "VZH1$"
void derive_key(const char *pw, uint8_t key[32])
{
    if (!pw) pw = "";
    if (strncmp(pw, HASH_PREFIX, 5) == 0 && strlen(pw) == 5 + 64) {   /* a libGenHash text */
        for (int i = 0; i < 32; i++) { unsigned v; sscanf(pw + 5 + 2 * i, "%2x", &v); key[i] = (uint8_t)v; }
        return;
    }
    static const char salt[] = "Vellaza.TestSharedLibrary\0\0\0\1";   /* salt || INT(1) */
    uint8_t u[32];
    hmac((const uint8_t *)pw, strlen(pw), (const uint8_t *)salt, sizeof salt - 1, u);
    memcpy(key, u, 32);
    for (int i = 1; i < 10000; i++) {
        hmac((const uint8_t *)pw, strlen(pw), u, 32, u);
        for (int j = 0; j < 32; j++) key[j] ^= u[j];
    }
}

void key_verifier(const uint8_t key[32], const char *salt_hex, char out_hex[65])
{
    uint8_t buf[32 + 64], d[32];
    size_t sl = strlen(salt_hex) > 64 ? 64 : strlen(salt_hex);
    memcpy(buf, salt_hex, sl);
    memcpy(buf + sl, key, 32);
    sha256(buf, sl + 32, d);
    hex(d, 32, out_hex);
}

EXPORT char *libGenHash(const char *sPassword, int32_t *rc)
{
    uint8_t k[32];
    char h[65], out[80];
    derive_key(sPassword, k);
    hex(k, 32, h);
    snprintf(out, sizeof out, HASH_PREFIX "%s", h);
    *rc = 1;
    return dupstr(out);
}

EXPORT char *libCreatePassword(void)
{
    static const char cs[] = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!$%&?#+";
    char pw[17];
    for (int i = 0; i < 16; i++) pw[i] = cs[rnd32() % (sizeof cs - 1)];
    pw[16] = 0;
    return dupstr(pw);
}

EXPORT char *libValidPasswordSpecChar(void) { return dupstr("!$%&?#+-_.,;:*@"); }

EXPORT int32_t libCheckPasswordStrength(const char *s)
{
    int len = (int)strlen(s ? s : ""), lo = 0, up = 0, dig = 0, sp = 0;
    for (const char *p = s; p && *p; p++) {
        if (*p >= 'a' && *p <= 'z') lo = 1;
        else if (*p >= 'A' && *p <= 'Z') up = 1;
        else if (*p >= '0' && *p <= '9') dig = 1;
        else sp = 1;
    }
    int score = lo + up + dig + sp + (len >= 12);
    return len < 8 ? 0 : (score > 4 ? 4 : score);
}

/* ---- trace file ---- */
static pthread_mutex_t g_trmx = PTHREAD_MUTEX_INITIALIZER;
static char g_trace_path[1024];
static int32_t g_trace_level = 999;
static long g_trace_max = 2 * 1024 * 1024;

static void trace_write(int level, const char *msg)
{
    pthread_mutex_lock(&g_trmx);
    if (g_trace_path[0] && level <= g_trace_level) {
        struct stat st;
        FILE *f = fopen(g_trace_path, (stat(g_trace_path, &st) == 0 && st.st_size > g_trace_max) ? "w" : "a");
        if (f) {
            time_t t = time(NULL);
            struct tm tm;
            char ts[32];
            localtime_r(&t, &tm);
            strftime(ts, sizeof ts, "%Y-%m-%d %H:%M:%S", &tm);
            fprintf(f, "%s %d %s\n", ts, level, msg ? msg : "");
            fclose(f);
        }
    }
    pthread_mutex_unlock(&g_trmx);
}

void trace(int level, const char *fmt, ...)
{
    char buf[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    trace_write(level, buf);
}

EXPORT void libOpenTrace(int32_t TraceLevel, const char *TraceFile, const char *sAppName, uint32_t nVersion)
{
    char *p = norm_path(TraceFile);
    pthread_mutex_lock(&g_trmx);
    snprintf(g_trace_path, sizeof g_trace_path, "%s", p);
    g_trace_level = TraceLevel;
    char *slash = strrchr(p, '/');
    if (slash) {
        *slash = 0;
        mkdirs(p);
        if (!g_app_path[0] || !g_db) snprintf(g_app_path, sizeof g_app_path, "%s", p);
    }
    if (!g_version) g_version = nVersion;
    pthread_mutex_unlock(&g_trmx);
    free(p);
    trace(0, "=== %s version %u trace opened ===", sAppName ? sAppName : "", nVersion);
}

EXPORT void libSetTraceFile(const char *TraceFile)
{
    char *p = norm_path(TraceFile);
    pthread_mutex_lock(&g_trmx);
    snprintf(g_trace_path, sizeof g_trace_path, "%s", p);
    pthread_mutex_unlock(&g_trmx);
    free(p);
}

EXPORT void libResetTraceFile(void)
{
    pthread_mutex_lock(&g_trmx);
    FILE *f = g_trace_path[0] ? fopen(g_trace_path, "w") : NULL;
    if (f) fclose(f);
    pthread_mutex_unlock(&g_trmx);
}

EXPORT void libSetTraceLevel(int32_t l) { g_trace_level = l; }
EXPORT void libSetTraceFileSize(int32_t n) { if (n > 0) g_trace_max = n; }
EXPORT void libWriteTrace(int32_t nTraceLevel, const char *TraceMsg) { trace_write(nTraceLevel, TraceMsg); }
EXPORT void libKnallBumm(uint32_t Typ) { trace(1, "KnallBumm %u ignored", Typ); }

/* ---- callbacks ---- */
EXPORT void libSetCallback(cb_sent_to_appcenter_t fn) { g_cb_appcenter = fn; }
EXPORT void libSetAppCenterEventCallback(cb_appcenter_event_t fn) { g_cb_event = fn; }
EXPORT void libSetCallbackSearchAutoFillReady(cb_search_autofill_ready_t fn) { g_cb_autofill = fn; }
EXPORT void libSetCallbackDataAnalyzerReady(cb_data_analyzer_ready_t fn) { g_cb_analyzer = fn; }
EXPORT void libSetCallbackReadOCRAusschnitt(cb_read_ocr_ausschnitt_t fn) { g_cb_ocr = fn; }

/* ---- device configuration: <AppPath>/DeviceConfig.dat, outside the database ---- */
static void app_file(const char *name, char *out, size_t n)
{
    if (!g_app_path[0]) {
        const char *h = getenv("HOME");
        snprintf(g_app_path, sizeof g_app_path, "%s/.config/Vellaza", h ? h : ".");
    }
    mkdirs(g_app_path);
    snprintf(out, n, "%s/%s", g_app_path, name);
}

static void default_config(_DeviceConfig *c)
{
    memset(c, 0, sizeof *c);
    c->SyncTimeIntervall = 300;
    c->DokumenteLocalApp = 1;
    c->EinfuegenModus = 1;
    c->Analytics = 15;
    c->BelegLeser = -1;
    c->JPG_Quality = 80;
    c->MaxResultSet = 500;
    c->MaxLetzeDokumente = 50;
    c->bOCRAktiv = 1;
}

#define CFG_MAGIC 0x43445A56u /* "VZDC" */
EXPORT int32_t libReadDeviceConfig(const char *Path, _DeviceConfig *cfg)
{
    default_config(cfg);
    if (!Path || !*Path) return 1; /* setup: defaults */
    char *p = norm_path(Path), f[1200];
    snprintf(g_app_path, sizeof g_app_path, "%s", p);
    free(p);
    app_file("DeviceConfig.dat", f, sizeof f);
    FILE *fp = fopen(f, "rb");
    if (!fp) return errno == ENOENT ? 1 : (set_err(E_FILEIO, "DeviceConfig %s: %s", f, strerror(errno)), 0);
    uint32_t hdr[3];
    _DeviceConfig c;
    int ok = fread(hdr, sizeof hdr, 1, fp) == 1 && hdr[0] == CFG_MAGIC && hdr[1] == sizeof c &&
             fread(&c, sizeof c, 1, fp) == 1;
    fclose(fp);
    if (!ok) { set_err(E_FILEIO, "DeviceConfig %s unreadable", f); return 0; }
    *cfg = c;
    /* AppVersion: the version that wrote the file, reported only when the app was updated since */
    cfg->AppVersion = (hdr[2] && hdr[2] != g_version) ? (int32_t)hdr[2] : 0;
    return 1;
}

EXPORT int32_t libWriteDeviceConfig(_DeviceConfig *cfg)
{
    char f[1200], tmp[1300];
    app_file("DeviceConfig.dat", f, sizeof f);
    snprintf(tmp, sizeof tmp, "%s.tmp", f);
    uint32_t hdr[3] = {CFG_MAGIC, sizeof *cfg, g_version};
    _DeviceConfig c = *cfg;
    c.AppVersion = 0;
    FILE *fp = fopen(tmp, "wb");
    if (!fp || fwrite(hdr, sizeof hdr, 1, fp) != 1 || fwrite(&c, sizeof c, 1, fp) != 1 || fclose(fp) != 0 ||
        rename(tmp, f) != 0) {
        set_err(E_FILEIO, "DeviceConfig %s not written", f);
        return 0;
    }
    return 1;
}

/* ---- credentials: <AppPath>/Credentials.dat (0600), usable before a database is open ---- */
static int cred_rw(const char *file, const char *name, const char *value, char **out)
{
    char f[1200];
    app_file(file, f, sizeof f);
    sbuf keep = {0};
    char line[4096];
    int found = 0;
    FILE *fp = fopen(f, "r");
    while (fp && fgets(line, sizeof line, fp)) {
        char *tab = strchr(line, '\t');
        line[strcspn(line, "\n")] = 0;
        if (tab && (size_t)(tab - line) == strlen(name) && strncmp(line, name, tab - line) == 0) {
            found = 1;
            if (out) *out = dupstr(tab + 1);
            continue;
        }
        sb_add(&keep, line);
        sb_add(&keep, "\n");
    }
    if (fp) fclose(fp);
    if (value) {
        fp = fopen(f, "w");
        if (!fp) { free(keep.s); return 0; }
        chmod(f, 0600);
        fprintf(fp, "%s%s\t%s\n", keep.s ? keep.s : "", name, value);
        fclose(fp);
    }
    free(keep.s);
    return value ? 1 : found;
}

EXPORT int32_t libSetCredential(const char *sUsername, const char *sPassword)
{
    if (strchr(sUsername, '\t') || strchr(sUsername, '\n') || strchr(sPassword, '\n')) return 0;
    db_lock();
    int r = cred_rw("Credentials.dat", sUsername, sPassword, NULL);
    db_unlock();
    return r;
}

EXPORT char *libGetCredential(const char *sUsername)
{
    char *v = NULL;
    db_lock();
    cred_rw("Credentials.dat", sUsername, NULL, &v);
    db_unlock();
    if (!v) return NULL;
    char *r = tl_ret(1, v);
    free(v);
    return r;
}

/* lock mode: the derived key of the user is kept in a 0600 file for the PIN/unlock path */
EXPORT int32_t libCreateLocalKeyStorage(const char *User, const char *PasswordHash)
{
    int32_t rc;
    char *h = libGenHash(PasswordHash, &rc);
    db_lock();
    int r = cred_rw("LocalKey.dat", User, h, NULL);
    db_unlock();
    free(h);
    return r;
}

/* ---- key file: the database key, wrapped with a key derived from the given password ---- */
EXPORT int32_t libCreateKeyFile(const char *sPath, const char *sPassword)
{
    if (!g_db) { set_err(E_NOTVALID, "no database open"); return 0; }
    uint8_t salt[16], wrap[32], k2[32];
    char hs[33], saltpw[600], line[256];
    for (int i = 0; i < 16; i += 4) { uint32_t r = rnd32(); memcpy(salt + i, &r, 4); }
    hex(salt, 16, hs);
    snprintf(saltpw, sizeof saltpw, "%s:%s", hs, sPassword);
    derive_key(saltpw, wrap);
    for (int i = 0; i < 32; i++) k2[i] = g_key[i] ^ wrap[i];
    char hk[65], hv[65];
    hex(k2, 32, hk);
    key_verifier(g_key, hs, hv);
    char *p = norm_path(sPath);
    FILE *fp = fopen(p, "w");
    free(p);
    if (!fp) { set_err(E_FILEIO, "key file not writable"); return 0; }
    snprintf(line, sizeof line, "VZKEY1\n%s\n%s\n%s\n", hs, hk, hv);
    fputs(line, fp);
    return fclose(fp) == 0;
}

EXPORT char *libOpenKeyFile(const char *sPath, const char *sPassword, int32_t *rc)
{
    char *p = norm_path(sPath), magic[16] = "", hs[64] = "", hk[128] = "", hv[128] = "", saltpw[600];
    FILE *fp = fopen(p, "r");
    free(p);
    *rc = 0;
    if (!fp) { set_err(E_FILEIO, "key file not found"); return NULL; }
    int n = fscanf(fp, "%15s %63s %127s %127s", magic, hs, hk, hv);
    fclose(fp);
    if (n != 4 || strcmp(magic, "VZKEY1") != 0 || strlen(hk) != 64) { set_err(E_NOTVALID, "key file invalid"); return NULL; }
    uint8_t wrap[32], k[32];
    snprintf(saltpw, sizeof saltpw, "%s:%s", hs, sPassword);
    derive_key(saltpw, wrap);
    for (int i = 0; i < 32; i++) { unsigned v; sscanf(hk + 2 * i, "%2x", &v); k[i] = (uint8_t)v ^ wrap[i]; }
    char check[65], out[80], h[65];
    key_verifier(k, hs, check);
    *rc = strcmp(check, hv) == 0;
    if (!*rc) { set_err(E_PASSWORD, "Das Passwort passt nicht zur Schlüsseldatei."); return NULL; }
    hex(k, 32, h);
    snprintf(out, sizeof out, HASH_PREFIX "%s", h);
    return dupstr(out);
}

uint16_t cfg_maxresult(void)
{
    _DeviceConfig c;
    char path[1024];
    snprintf(path, sizeof path, "%s", g_app_path);
    return path[0] && libReadDeviceConfig(path, &c) ? c.MaxResultSet : 0;
}
