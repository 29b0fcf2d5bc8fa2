/* Stand-in for TestSharedLibrary.Win32.dll: database life cycle (create, open, password), cloud
 * upload state, merge of a downloaded MainDB.dat, ReadDBInfo, licence store, statistics, status,
 * history and the small stores (signature, cloud and mail config, notifications, dynamic content). */
#define _GNU_SOURCE
#include "vellaza_lib.h"
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <dirent.h>
#include <unistd.h>
#include <sys/stat.h>

static const char *SCHEMA =
    "CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY, v);"
    "CREATE TABLE IF NOT EXISTS docs(key INTEGER PRIMARY KEY, guid TEXT UNIQUE, partner INT, date INT, doctype INT,"
    " betrag INT, flags INT, bez TEXT, tags TEXT, nrows INT, ablage INT, userdev INT, device TEXT, version INT,"
    " filename TEXT, deleted INT DEFAULT 0, mt INT);"
    "CREATE TABLE IF NOT EXISTS doctypes(id INTEGER PRIMARY KEY, guid TEXT UNIQUE, name TEXT, deleted INT DEFAULT 0, mt INT);"
    "CREATE TABLE IF NOT EXISTS tags(id INTEGER PRIMARY KEY, guid TEXT UNIQUE, name TEXT, deleted INT DEFAULT 0, mt INT);"
    "CREATE TABLE IF NOT EXISTS addr(key INTEGER PRIMARY KEY, guid TEXT UNIQUE, type INT, name1 TEXT, name2 TEXT,"
    " name3 TEXT, land TEXT, plz TEXT, ort TEXT, strasse TEXT, email TEXT, telefon TEXT, kundennr TEXT, bank TEXT,"
    " website TEXT, anlage INT, deleted INT DEFAULT 0, mt INT);"
    "CREATE TABLE IF NOT EXISTS queue(key INTEGER PRIMARY KEY, guid TEXT UNIQUE, ablage INT, opened INT, retry INT,"
    " user TEXT, device TEXT, deleted INT DEFAULT 0, mt INT);"
    "CREATE TABLE IF NOT EXISTS history(seq INTEGER PRIMARY KEY AUTOINCREMENT, guid TEXT UNIQUE, t INT, user TEXT,"
    " device TEXT, otype INT, ctype INT, key INT, data TEXT);"
    "CREATE TABLE IF NOT EXISTS devices(name TEXT PRIMARY KEY, user TEXT, last INT);"
    "CREATE TABLE IF NOT EXISTS notif(key INTEGER PRIMARY KEY AUTOINCREMENT, ref INT, title TEXT, msg TEXT, t INT);"
    "CREATE TABLE IF NOT EXISTS dyn(id INTEGER PRIMARY KEY, type INT, prio INT, trig INT, cnt INT, tage INT, url TEXT,"
    " txt TEXT, ab INT, bis INT, shown INT DEFAULT 0, next INT DEFAULT 0);"
    "CREATE TABLE IF NOT EXISTS cloudcfg(provider INTEGER PRIMARY KEY, data TEXT);";
static const char *FT_SCHEMA =
    "CREATE TABLE IF NOT EXISTS ft.words(word TEXT, key INT, PRIMARY KEY(word, key)) WITHOUT ROWID;"
    "CREATE INDEX IF NOT EXISTS ft.words_key ON words(key);"
    "CREATE TABLE IF NOT EXISTS ft.pages(key INTEGER PRIMARY KEY, txt TEXT);";

/* ---- sqlite helpers: values are bound, never formatted into the SQL ---- */
static void sa_push(sql_args *a, char t, int64_t i, const char *s)
{
    if (a->n == a->cap) a->v = realloc(a->v, (a->cap = a->cap ? a->cap * 2 : 16) * sizeof *a->v);
    a->v[a->n++] = (sql_val){t, i, t == 't' && s ? dupstr(s) : NULL};
}
void sa_text(sql_args *a, const char *s) { sa_push(a, 't', 0, s); }
void sa_int(sql_args *a, int64_t i) { sa_push(a, 'l', i, NULL); }
void sa_free(sql_args *a)
{
    for (int i = 0; i < a->n; i++) free(a->v[i].s);
    free(a->v);
    *a = (sql_args){0};
}

static void sa_va(sql_args *a, const char *types, va_list ap)
{
    for (const char *t = types; t && *t; t++)
        if (*t == 't') sa_text(a, va_arg(ap, const char *));
        else sa_int(a, *t == 'i' ? (int64_t)va_arg(ap, int) : *t == 'u' ? (int64_t)va_arg(ap, unsigned) : va_arg(ap, int64_t));
}

static void bind_all(sqlite3_stmt *st, const sql_args *a)
{
    for (int i = 0, n = sqlite3_bind_parameter_count(st); a && i < n && i < a->n; i++)
        if (a->v[i].t == 'l') sqlite3_bind_int64(st, i + 1, a->v[i].i);
        else sqlite3_bind_text(st, i + 1, a->v[i].s, -1, SQLITE_TRANSIENT);
}

int sql_exec_a(const char *sql, const sql_args *a)
{
    int rc = g_db ? SQLITE_OK : SQLITE_MISUSE;
    for (const char *p = sql; rc == SQLITE_OK && *p;) {
        sqlite3_stmt *st = NULL;
        rc = sqlite3_prepare_v2(g_db, p, -1, &st, &p);
        if (rc == SQLITE_OK && st) {
            bind_all(st, a);
            while ((rc = sqlite3_step(st)) == SQLITE_ROW) {}
            if (rc == SQLITE_DONE) rc = SQLITE_OK;
        }
        sqlite3_finalize(st);
    }
    if (rc != SQLITE_OK) trace(3, "SQL error %d %s: %.200s", rc, g_db ? sqlite3_errmsg(g_db) : "", sql);
    return rc;
}

sqlite3_stmt *sql_prep_a(const char *sql, const sql_args *a)
{
    sqlite3_stmt *st = NULL;
    if (!g_db || sqlite3_prepare_v2(g_db, sql, -1, &st, NULL) != SQLITE_OK) {
        trace(3, "SQL prepare: %s: %.200s", g_db ? sqlite3_errmsg(g_db) : "no db", sql);
        sqlite3_finalize(st);
        return NULL;
    }
    bind_all(st, a);
    return st;
}

#define WITH_ARGS(call)                                                                                               \
    sql_args a = {0};                                                                                                 \
    va_list ap;                                                                                                       \
    va_start(ap, types);                                                                                              \
    sa_va(&a, types, ap);                                                                                             \
    va_end(ap);                                                                                                       \
    call;                                                                                                             \
    sa_free(&a)

int sql_exec(const char *sql, const char *types, ...)
{
    int rc;
    WITH_ARGS(rc = sql_exec_a(sql, &a));
    return rc;
}

sqlite3_stmt *sql_prep(const char *sql, const char *types, ...)
{
    sqlite3_stmt *st;
    WITH_ARGS(st = sql_prep_a(sql, &a));
    return st;
}

/* first column of the first row, NULL when there is none (or it is NULL) */
static sqlite3_stmt *first_row(const char *sql, const sql_args *a)
{
    sqlite3_stmt *st = NULL;
    if (g_db && sqlite3_prepare_v2(g_db, sql, -1, &st, NULL) == SQLITE_OK && st) bind_all(st, a);
    if (st && (sqlite3_step(st) != SQLITE_ROW || sqlite3_column_type(st, 0) == SQLITE_NULL)) {
        sqlite3_finalize(st);
        st = NULL;
    }
    return st;
}

int64_t sql_int(int64_t dflt, const char *sql, const char *types, ...)
{
    sqlite3_stmt *st;
    WITH_ARGS(st = first_row(sql, &a));
    int64_t r = st ? sqlite3_column_int64(st, 0) : dflt;
    sqlite3_finalize(st);
    return r;
}

char *sql_text(const char *sql, const char *types, ...)
{
    sqlite3_stmt *st;
    WITH_ARGS(st = first_row(sql, &a));
    char *r = st ? dupstr((const char *)sqlite3_column_text(st, 0)) : NULL;
    sqlite3_finalize(st);
    return r;
}

const char *col(sqlite3_stmt *st, int i)
{
    const char *s = (const char *)sqlite3_column_text(st, i);
    return s ? s : "";
}

char *meta_get(const char *k) { return sql_text("SELECT v FROM meta WHERE k=?", "t", k); }
void meta_set(const char *k, const char *v) { sql_exec("INSERT OR REPLACE INTO meta VALUES(?,?)", "tt", k, v); }
int64_t meta_int(const char *k, int64_t d) { return sql_int(d, "SELECT v FROM meta WHERE k=?", "t", k); }
void meta_set_int(const char *k, int64_t v) { sql_exec("INSERT OR REPLACE INTO meta VALUES(?,?)", "tl", k, v); }

int64_t mtime_us(void)
{
    static int64_t last;
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    int64_t v = (int64_t)ts.tv_sec * 1000000 + ts.tv_nsec / 1000;
    if (v <= last) v = last + 1;
    return last = v;
}

int db_require(void)
{
    if (g_db) return 1;
    set_err(E_NOTVALID, "Die Datenbank ist nicht geöffnet.");
    return 0;
}

static void guid(char out[17]) { sprintf(out, "%08X%08X", now_sec(), rnd32()); }

void history_add(int otype, int ctype, uint32_t key, const char *data)
{
    char g[17];
    guid(g);
    sql_exec("INSERT INTO history(guid,t,user,device,otype,ctype,key,data) VALUES(?,?,?,?,?,?,?,?)", "tuttiiut", g,
             now_sec(), g_user, g_device, otype, ctype, key, data ? data : "");
}

uint32_t new_key(const char *table)
{
    for (;;) {
        uint32_t k = rnd32() & 0x7FFFFFFF;
        if (k == 0) continue;
        if (sql_int(0, strcmp(table, "addr") == 0 ? "SELECT count(*) FROM addr WHERE key=?1"
                       : "SELECT (SELECT count(*) FROM docs WHERE key=?1)+(SELECT count(*) FROM queue WHERE key=?1)", "u", k))
            continue;
        return k;
    }
}

/* ---- open / create ---- */
static int g_merge_open; /* a merge transaction waits for libCloseMergeDB */

static void db_close(void)
{
    if (g_db && g_merge_open) sql_exec("ROLLBACK; DETACH DATABASE m", "");
    g_merge_open = 0;
    if (g_db) sqlite3_close(g_db);
    g_db = NULL;
    memset(g_key, 0, sizeof g_key);
}

static void db_file(const char *name, char *out, size_t n) { snprintf(out, n, "%s/database/%s", g_data_path, name); }

static int attach_fulltext(int *created)
{
    char f[1200];
    db_file("FulltextDB.dat", f, sizeof f);
    *created = access(f, F_OK) != 0;
    return sql_exec("ATTACH DATABASE ? AS ft", "t", f) == SQLITE_OK && sql_exec(FT_SCHEMA, "") == SQLITE_OK;
}

static int sqlite_open(const char *file, sqlite3 **db, int flags)
{
    if (sqlite3_open_v2(file, db, flags, NULL) != SQLITE_OK) {
        sqlite3_close(*db);
        *db = NULL;
        return 0;
    }
    sqlite3_busy_timeout(*db, 5000);
    return 1;
}

static void set_paths(const char *Path, const char *sDataPath)
{
    char *a = norm_path(Path), *d = norm_path(sDataPath && *sDataPath ? sDataPath : Path);
    if (*a) snprintf(g_app_path, sizeof g_app_path, "%s", a);
    snprintf(g_data_path, sizeof g_data_path, "%s", d);
    free(a);
    free(d);
}

static void register_device(void)
{
    if (!sql_int(0, "SELECT count(*) FROM devices WHERE name=?", "t", g_device))
        history_add(7, 0, 0, g_device);
    sql_exec("INSERT OR REPLACE INTO devices VALUES(?,?,?)", "ttu", g_device, g_user, now_sec());
}

EXPORT int32_t libIsNewInstalled(const char *Path, const char *sDataPath)
{
    char *d = norm_path(sDataPath && *sDataPath ? sDataPath : Path), f[1200];
    snprintf(f, sizeof f, "%s/database/MainDB.dat", d);
    free(d);
    return access(f, F_OK) != 0;
}

EXPORT int32_t libCreateDB(const char *Path, const char *sDataPath, const char *Device, const char *User,
                           const char *PasswordHash, uint8_t PasswordStoreMode, const char *PublicPath)
{
    db_lock();
    db_close();
    set_paths(Path, sDataPath);
    char f[1200], pub[1024], d[1100];
    snprintf(d, sizeof d, "%s/database", g_data_path);
    mkdirs(d);
    db_file("MainDB.dat", f, sizeof f);
    unlink(f);
    db_file("FulltextDB.dat", f, sizeof f);
    unlink(f);
    db_file("MainDB.dat", f, sizeof f);
    int ok = sqlite_open(f, &g_db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE | SQLITE_OPEN_FULLMUTEX);
    int created;
    if (ok) ok = sql_exec(SCHEMA, "") == SQLITE_OK && attach_fulltext(&created);
    if (!ok) {
        set_err(E_FILEIO, "Die Datenbank %s kann nicht angelegt werden.", f);
        db_close();
        db_unlock();
        return 0;
    }
    snprintf(g_device, sizeof g_device, "%s", Device ? Device : "");
    snprintf(g_user, sizeof g_user, "%s", User ? User : "");
    char salt[17], ver[65], id[17];
    guid(salt);
    guid(id);
    derive_key(PasswordHash, g_key);
    key_verifier(g_key, salt, ver);
    sql_exec("BEGIN", "");
    meta_set_int("format", DB_FORMAT);
    meta_set("dbid", id);
    meta_set("salt", salt);
    meta_set("verifier", ver);
    meta_set("user", g_user);
    meta_set_int("created", now_sec());
    meta_set_int("pwstore", PasswordStoreMode);
    /* the document types the program expects; AusgabenPage sums id 5 by default, id 8 is the default for new documents */
    static const char *types[] = {"Bescheid", "Quittung", "Vertrag", "Kontoauszug", "Rechnung",
                                  "Versicherung", "Brief", "Sonstiges"};
    for (int i = 0; i < 8; i++)
        sql_exec("INSERT INTO doctypes(id,guid,name,mt) VALUES(?1,'DT'||?1,?2,?3)", "itl", i + 1, types[i], mtime_us());
    history_add(6, 0, 0, g_user);
    register_device();
    sql_exec("COMMIT", "");
    char *p = norm_path(PublicPath);
    snprintf(pub, sizeof pub, "%s", p);
    free(p);
    if (*pub) mkdirs(pub);
    trace(1, "CreateDB %s", f);
    db_unlock();
    return 1;
}

/* open MainDB.dat of g_data_path with a password or libGenHash text; leaves the lock to the caller */
static int open_main(const char *pw)
{
    char f[1200];
    db_file("MainDB.dat", f, sizeof f);
    if (access(f, F_OK) != 0) { set_err(E_FILEIO, "Die Datenbank %s ist nicht vorhanden.", f); return 0; }
    if (!sqlite_open(f, &g_db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE | SQLITE_OPEN_FULLMUTEX)) {
        set_err(E_FILEIO, "Die Datenbank %s kann nicht geöffnet werden.", f);
        return 0;
    }
    int64_t fmt = meta_int("format", -1);
    if (fmt < 0) { set_err(E_CRYPTO, "Die Datenbank ist ungültig."); db_close(); return 0; }
    if (fmt > DB_FORMAT) { set_err(E_NEWFORMAT, "Die Datenbank hat ein neueres Format."); db_close(); return 0; }
    char *salt = meta_get("salt"), *ver = meta_get("verifier"), v[65];
    uint8_t k[32];
    derive_key(pw, k);
    key_verifier(k, salt ? salt : "", v);
    int ok = ver && strcmp(v, ver) == 0;
    free(salt);
    free(ver);
    if (!ok) {
        set_err(E_PASSWORD, "Das eingegebene Passwort ist ungültig. Bitte versuchen Sie es erneut.");
        db_close();
        return 0;
    }
    memcpy(g_key, k, 32);
    sql_exec(SCHEMA, "");
    char *u = meta_get("user");
    if (u && *u) snprintf(g_user, sizeof g_user, "%s", u);
    free(u);
    return 1;
}

EXPORT int32_t libOpenDB(const char *Path, const char *sDataPath, const char *Device, const char *User,
                         const char *PasswordHash, int32_t bFallBack, const char *PublicPath)
{
    (void)bFallBack;
    db_lock();
    set_err(0, "");
    db_close();
    set_paths(Path, sDataPath);
    snprintf(g_device, sizeof g_device, "%s", Device ? Device : "");
    snprintf(g_user, sizeof g_user, "%s", User ? User : "");
    int created = 0, ok = open_main(PasswordHash) && attach_fulltext(&created);
    if (ok) {
        register_device();
        char *p = norm_path(PublicPath);
        if (*p) mkdirs(p);
        free(p);
        if (created && sql_int(0, "SELECT count(*) FROM docs WHERE deleted=0", "") > 0) {
            set_err(E_VOLLTEXT, "Volltext Datenbank muss neu aufgebaut werden");
            ok = 0; /* the database stays open; C# rebuilds the full-text index */
        }
    } else if (g_db) {
        set_err(E_FILEIO, "Volltext Datenbank kann nicht geöffnet werden");
        db_close();
    }
    trace(1, "OpenDB %s rc %d", g_data_path, ok);
    db_unlock();
    return ok;
}

EXPORT int32_t libFulltextCreateNewDB(void)
{
    db_lock();
    int created, ok = db_require();
    if (ok) {
        char f[1200];
        sql_exec("DETACH DATABASE ft", "");
        db_file("FulltextDB.dat", f, sizeof f);
        unlink(f);
        ok = attach_fulltext(&created);
    }
    db_unlock();
    return ok;
}

static int check_pw(const char *pw)
{
    char *salt = meta_get("salt"), *ver = meta_get("verifier"), v[65];
    uint8_t k[32];
    derive_key(pw, k);
    key_verifier(k, salt ? salt : "", v);
    int ok = ver && strcmp(v, ver) == 0;
    free(salt);
    free(ver);
    return ok;
}

EXPORT int32_t libCheckAktPassword(const char *sPassword)
{
    db_lock();
    int ok = db_require() && check_pw(sPassword);
    db_unlock();
    return ok;
}

EXPORT int32_t libChangePassword(const char *sPassword, const char *sNewPassword)
{
    db_lock();
    int ok = db_require() && check_pw(sPassword);
    if (ok) {
        char salt[17], v[65];
        guid(salt);
        derive_key(sNewPassword, g_key);
        key_verifier(g_key, salt, v);
        meta_set("salt", salt);
        meta_set("verifier", v);
        history_add(6, 1, 0, "Passwort");
    } else if (g_db)
        set_err(E_PASSWORD, "Das eingegebene Passwort ist ungültig.");
    db_unlock();
    return ok;
}

EXPORT char *libGetUser(void)
{
    db_lock();
    char *r = g_db && g_user[0] ? tl_ret(2, g_user) : NULL;
    db_unlock();
    return r;
}

EXPORT char *libGetDeviceName(void) { return g_device[0] ? tl_ret(3, g_device) : NULL; }

EXPORT char *libGetAnonymousIdent(void)
{
    db_lock();
    char *r = NULL, *v = g_db ? meta_get("anon_ident") : NULL;
    if (g_db && !v) {
        char u[40];
        uint32_t a = rnd32(), b = rnd32(), c = rnd32(), d = rnd32();
        snprintf(u, sizeof u, "%08x-%04x-4%03x-%04x-%04x%08x", a, b >> 16, b & 0xFFF, (c >> 16 & 0x3FFF) | 0x8000,
                 c & 0xFFFF, d);
        meta_set("anon_ident", u);
        v = dupstr(u);
    }
    if (v) r = tl_ret(4, v);
    free(v);
    db_unlock();
    return r;
}

/* ---- statistics and status ---- */
EXPORT int32_t libReadDBStatistik(uint32_t *DBRows, uint32_t *DBDeleteRows, uint32_t *DokuTypes, uint32_t *Tags,
                                  uint32_t *Adressen, uint32_t *Woerter)
{
    db_lock();
    int ok = db_require();
    *DBRows = ok ? sql_int(0, "SELECT count(*) FROM docs WHERE deleted=0", "") : 0;
    *DBDeleteRows = ok ? sql_int(0, "SELECT count(*) FROM docs WHERE deleted<>0", "") : 0;
    *DokuTypes = ok ? sql_int(0, "SELECT count(*) FROM doctypes WHERE deleted=0", "") : 0;
    *Tags = ok ? sql_int(0, "SELECT count(*) FROM tags WHERE deleted=0", "") : 0;
    *Adressen = ok ? sql_int(0, "SELECT count(*) FROM addr WHERE deleted=0 AND key<>0", "") : 0;
    *Woerter = ok ? sql_int(0, "SELECT count(*) FROM ft.words", "") : 0;
    db_unlock();
    return ok;
}

EXPORT void libGetDocsPages(uint32_t *nDoc, uint32_t *nPages)
{
    db_lock();
    *nDoc = g_db ? sql_int(0, "SELECT count(*) FROM docs WHERE deleted=0", "") : 0;
    *nPages = g_db ? sql_int(0, "SELECT total(nrows) FROM docs WHERE deleted=0", "") : 0;
    db_unlock();
}

static uint32_t kb_of(const char *dir, const char *prefix, uint32_t *count)
{
    char p[1200], f[1500];
    snprintf(p, sizeof p, "%s/%s", g_data_path, dir);
    DIR *d = opendir(p);
    uint64_t sum = 0;
    struct dirent *e;
    struct stat st;
    while (d && (e = readdir(d))) {
        if (e->d_name[0] == '.' || strncmp(e->d_name, prefix, strlen(prefix)) != 0) continue;
        snprintf(f, sizeof f, "%s/%s", p, e->d_name);
        if (stat(f, &st) == 0 && S_ISREG(st.st_mode)) { sum += st.st_size; if (count) (*count)++; }
    }
    if (d) closedir(d);
    return (uint32_t)(sum / 1024);
}

static int doc_local(const char *filename)
{
    char f[1500];
    snprintf(f, sizeof f, "%s/dokumentes/%s", g_data_path, filename);
    return access(f, F_OK) == 0;
}

EXPORT int32_t libGetStatus(_StatusData *s, uint32_t Mode)
{
    memset(s, 0, sizeof *s);
    db_lock();
    if (!db_require()) { db_unlock(); return 0; }
    s->m_tLastSync = meta_int("last_sync", 86400); /* never synced: 2 Jan 1970, read as 1970 in every time zone */
    s->m_tLastSyncUpdate = meta_int("cloud_tlast", 0);
    s->m_tLastStore = sql_int(0, "SELECT max(ablage) FROM docs WHERE deleted=0", "");
    s->m_nDocs = sql_int(0, "SELECT count(*) FROM docs WHERE deleted=0", "");
    uint32_t local = 0, stamps = 0, up = 0;
    sqlite3_stmt *st = sql_prep("SELECT filename, key FROM docs WHERE deleted=0", "");
    while (st && sqlite3_step(st) == SQLITE_ROW) {
        char f[1500];
        local += doc_local(col(st, 0));
        snprintf(f, sizeof f, "%s/docStamps/StampImage_%u.dat", g_data_path, (uint32_t)sqlite3_column_int64(st, 1));
        stamps += access(f, F_OK) == 0;
    }
    sqlite3_finalize(st);
    char p[1200];
    snprintf(p, sizeof p, "%s/cloudUploadCache", g_data_path);
    DIR *d = opendir(p);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l > 4 && strcmp(e->d_name + l - 4, ".DAT") == 0) up++;
    }
    if (d) closedir(d);
    s->m_nDocsLocal = local > 0xFFFF ? 0xFFFF : local;
    s->m_nStamps = stamps > 0xFFFF ? 0xFFFF : stamps;
    s->m_nToUpload = up > 0xFFFF ? 0xFFFF : up;
    uint32_t toload = s->m_nDocs - local;
    s->m_nToLoad = meta_int("cloud_provider", 0) == 0 ? 0xFFFF : (toload > 0xFFFE ? 0xFFFE : toload);
    if (Mode != 0) { /* disk sizes only on request, they walk the folders */
        struct stat fs;
        char f[1200];
        s->m_nkBImage = kb_of("dokumentes", "", NULL);
        s->m_nkBStamps = kb_of("docStamps", "", NULL);
        db_file("FulltextDB.dat", f, sizeof f);
        s->m_nkBVolltexteDB = stat(f, &fs) == 0 ? fs.st_size / 1024 : 0;
        db_file("MainDB.dat", f, sizeof f);
        s->m_nkBDB = stat(f, &fs) == 0 ? fs.st_size / 1024 : 0;
    }
    db_unlock();
    return 1;
}

/* ---- cloud upload state ---- */
static uint32_t max_seq(void) { return sql_int(0, "SELECT max(seq) FROM history", ""); }

EXPORT int32_t libSetCloudUpload(const char *sFileId, const char *sFileRevision, uint32_t tLastUpdateCloud,
                                 uint32_t prodvider)
{
    db_lock();
    int ok = db_require();
    if (ok) {
        sql_exec("BEGIN", "");
        meta_set("cloud_fileid", sFileId);
        meta_set("cloud_rev", sFileRevision);
        meta_set_int("cloud_tlast", tLastUpdateCloud);
        meta_set_int("cloud_provider", prodvider);
        meta_set_int("cloud_seq", max_seq());
        if (sFileId && *sFileId) meta_set_int("last_sync", now_sec());
        ok = sql_exec("COMMIT", "") == SQLITE_OK;
    }
    db_unlock();
    return ok;
}

EXPORT char *libGetCloudUpload(int32_t *nLenFileId, uint32_t *ptLastUpdateCloud, uint32_t *pProdvider,
                               uint32_t *pSequenzUpdateCloud)
{
    *nLenFileId = 0;
    *ptLastUpdateCloud = *pProdvider = *pSequenzUpdateCloud = 0;
    db_lock();
    char *r = NULL;
    if (db_require()) {
        char *id = meta_get("cloud_fileid"), *rev = meta_get("cloud_rev");
        *ptLastUpdateCloud = meta_int("cloud_tlast", 0);
        *pProdvider = meta_int("cloud_provider", 0);
        *pSequenzUpdateCloud = sql_int(0, "SELECT count(*) FROM history WHERE seq>?", "l", meta_int("cloud_seq", 0));
        if ((id && *id) || (rev && *rev)) {
            sbuf b = {0};
            *nLenFileId = sb_field(&b, id);
            sb_add(&b, rev);
            r = tl_ret(5, b.s);
            free(b.s);
        }
        free(id);
        free(rev);
    }
    db_unlock();
    return r;
}

EXPORT int32_t libSetDBIsSync(void)
{
    db_lock();
    int ok = db_require();
    if (ok) {
        meta_set_int("cloud_seq", max_seq());
        meta_set_int("last_sync", now_sec());
    }
    db_unlock();
    return ok;
}

/* ---- merge of a downloaded MainDB.dat (LWW per object by guid and change stamp) ---- */
static char g_merge_file[1300], g_merge_id[512], g_merge_rev[512];
static uint32_t g_merge_tlast;

static int write_blob(const uint8_t *data, uint32_t size, const char *file)
{
    FILE *fp = fopen(file, "wb");
    if (!fp) return 0;
    int ok = fwrite(data, 1, size, fp) == size;
    return fclose(fp) == 0 && ok;
}

/* give the rows of m.<t> the keys of the same objects here, and free keys to new ones that collide */
static int remap(const char *t, const char *k, const char *ref_col, int random_keys)
{
    char q[400], used[300]; /* SQL texts with the fixed table and column names put in */
    snprintf(q, sizeof q, "DROP TABLE IF EXISTS temp.map; CREATE TEMP TABLE map(old INTEGER PRIMARY KEY, new INTEGER);"
             "INSERT INTO temp.map SELECT r.%s, l.%s FROM m.%s r JOIN main.%s l USING(guid) WHERE r.%s<>l.%s;", k, k, t, t, k, k);
    int ok = sql_exec(q, "") == SQLITE_OK;
    snprintf(q, sizeof q, "SELECT r.%s FROM m.%s r JOIN main.%s l ON l.%s=r.%s WHERE l.guid<>r.guid", k, t, t, k, k);
    sqlite3_stmt *st = sql_prep(q, "");
    snprintf(q, sizeof q, "SELECT max((SELECT max(%s) FROM main.%s),(SELECT max(%s) FROM m.%s))", k, t, k, t);
    int64_t next = sql_int(0, q, "");
    snprintf(used, sizeof used, "SELECT (SELECT count(*) FROM main.%s WHERE %s=?1)+(SELECT count(*) FROM m.%s WHERE %s=?1)"
             "+(SELECT count(*) FROM temp.map WHERE new=?1)", t, k, t, k);
    while (ok && st && sqlite3_step(st) == SQLITE_ROW) {
        int64_t nk;
        do nk = random_keys ? (int64_t)(rnd32() & 0x7FFFFFFF) : ++next;
        while (nk == 0 || sql_int(0, used, "l", nk));
        ok = sql_exec("INSERT OR IGNORE INTO temp.map VALUES(?,?)", "ll", (int64_t)sqlite3_column_int64(st, 0), nk) == SQLITE_OK;
    }
    sqlite3_finalize(st);
    /* two steps through negative values so that swapped keys cannot collide */
    snprintf(q, sizeof q, "UPDATE m.%s SET %s=-1-(SELECT new FROM temp.map WHERE old=%s) WHERE %s IN (SELECT old FROM temp.map);"
             "UPDATE m.%s SET %s=-1-%s WHERE %s<0;", t, k, k, k, t, k, k, k);
    ok = ok && sql_exec(q, "") == SQLITE_OK;
    if (ok && ref_col) {
        snprintf(q, sizeof q, "UPDATE m.docs SET %s=-1-(SELECT new FROM temp.map WHERE old=%s) WHERE %s IN (SELECT old FROM temp.map);"
                 "UPDATE m.docs SET %s=-1-%s WHERE %s<0;", ref_col, ref_col, ref_col, ref_col, ref_col, ref_col);
        ok = sql_exec(q, "") == SQLITE_OK;
    }
    return ok;
}

static int merge_table(const char *t)
{
    char q[300]; /* the fixed table name put in */
    snprintf(q, sizeof q, "INSERT OR REPLACE INTO main.%s SELECT r.* FROM m.%s r JOIN main.%s l USING(guid) WHERE r.mt>l.mt;"
             "INSERT INTO main.%s SELECT * FROM m.%s WHERE guid NOT IN (SELECT guid FROM main.%s);", t, t, t, t, t, t);
    return sql_exec(q, "") == SQLITE_OK;
}

static void merge_cleanup(void)
{
    sql_exec("DETACH DATABASE m", "");
    if (g_merge_file[0]) unlink(g_merge_file);
    g_merge_file[0] = 0;
    g_merge_open = 0;
}

EXPORT uint32_t libMergeDB(const uint8_t *data, uint32_t size, const char *sFileId, const char *sFileRevision,
                           uint32_t tLastUpdateCloud)
{
    db_lock();
    set_err(0, "");
    if (!db_require()) { db_unlock(); return 0; }
    if (g_merge_open) { sql_exec("ROLLBACK", ""); merge_cleanup(); }
    snprintf(g_merge_file, sizeof g_merge_file, "%s/database/MergeDB.tmp", g_data_path);
    uint32_t state = 0;
    if (!write_blob(data, size, g_merge_file) || sql_exec("ATTACH DATABASE ? AS m", "t", g_merge_file) != SQLITE_OK) {
        set_err(E_FILEIO, "Die Cloud-Datenbank kann nicht gelesen werden.");
        unlink(g_merge_file);
        g_merge_file[0] = 0;
        db_unlock();
        return 0;
    }
    int64_t fmt = sql_int(-1, "SELECT v FROM m.meta WHERE k='format'", "");
    char *salt = sql_text("SELECT v FROM m.meta WHERE k='salt'", ""), *ver = sql_text("SELECT v FROM m.meta WHERE k='verifier'", ""), v[65];
    key_verifier(g_key, salt ? salt : "", v);
    int keyok = ver && strcmp(v, ver) == 0;
    free(salt);
    free(ver);
    if (fmt < 0 || fmt > DB_FORMAT || !keyok) {
        set_err(fmt > DB_FORMAT ? E_NEWFORMAT : E_CRYPTO, "Die Cloud-Datenbank passt nicht (Format %lld).", (long long)fmt);
        merge_cleanup();
        db_unlock();
        return 0;
    }
    int64_t remote_new = sql_int(-1, "SELECT count(*) FROM m.history WHERE guid NOT IN (SELECT guid FROM main.history)", "");
    int64_t local_new = sql_int(-1, "SELECT count(*) FROM main.history WHERE guid NOT IN (SELECT guid FROM m.history)", "");
    int ok = remote_new >= 0 && local_new >= 0 && sql_exec("BEGIN", "") == SQLITE_OK;
    if (ok && remote_new > 0) {
        ok = remap("doctypes", "id", "doctype", 0) && remap("tags", "id", NULL, 0) && remap("addr", "key", "partner", 1) &&
             remap("queue", "key", NULL, 1) && remap("docs", "key", NULL, 1) && merge_table("doctypes") &&
             merge_table("tags") && merge_table("addr") && merge_table("queue") && merge_table("docs") &&
             sql_exec("INSERT INTO main.history(guid,t,user,device,otype,ctype,key,data) SELECT guid,t,user,device,"
                      "otype,ctype,key,data FROM m.history WHERE guid NOT IN (SELECT guid FROM main.history) ORDER BY seq;"
                      "INSERT OR IGNORE INTO main.devices SELECT * FROM m.devices;", "") == SQLITE_OK;
        sqlite3_stmt *st = ok ? sql_prep("SELECT key FROM main.docs WHERE guid IN (SELECT guid FROM m.docs)", "") : NULL;
        while (st && sqlite3_step(st) == SQLITE_ROW) ft_reindex((uint32_t)sqlite3_column_int64(st, 0));
        sqlite3_finalize(st);
    }
    if (!ok) {
        set_err(E_NOTVALID, "Merge fehlgeschlagen");
        sql_exec("ROLLBACK", "");
        merge_cleanup();
    } else if (local_new > 0) {
        /* local changes the cloud lacks: keep the transaction for CloseMergeDB; C# reads the move log */
        char f[1300];
        snprintf(f, sizeof f, "%s/MergeMoveDataFiles.dat", g_data_path);
        FILE *fp = fopen(f, "w");
        if (fp) fclose(fp);
        snprintf(g_merge_id, sizeof g_merge_id, "%s", sFileId);
        snprintf(g_merge_rev, sizeof g_merge_rev, "%s", sFileRevision);
        g_merge_tlast = tLastUpdateCloud;
        g_merge_open = 1;
        state = 3;
    } else {
        ok = sql_exec("COMMIT", "") == SQLITE_OK;
        if (!ok) sql_exec("ROLLBACK", "");
        merge_cleanup();
        state = !ok ? 0 : remote_new > 0 ? 2 : 1;
    }
    trace(1, "MergeDB remote_new %lld local_new %lld state %u", (long long)remote_new, (long long)local_new, state);
    db_unlock();
    return state;
}

EXPORT int32_t libCloseMergeDB(uint32_t MergeState, int32_t Commit)
{
    (void)MergeState;
    db_lock();
    int ok = 1;
    if (g_merge_open) {
        if (Commit) {
            meta_set("cloud_fileid", g_merge_id);
            meta_set("cloud_rev", g_merge_rev);
            meta_set_int("cloud_tlast", g_merge_tlast);
            meta_set_int("last_sync", now_sec());
            ok = sql_exec("COMMIT", "") == SQLITE_OK;
        }
        if (!Commit || !ok) sql_exec("ROLLBACK", "");
        merge_cleanup();
    }
    db_unlock();
    return ok;
}

/* ---- inspect / restore a cloud copy ---- */
EXPORT int32_t libReadDBInfo(const uint8_t *data, uint32_t size, const char *sPassword, uint32_t nRestore,
                             uint32_t *pnState, uint32_t *pnRows, uint32_t *pTimeStamp, uint32_t *pnCountUser,
                             uint32_t *pnCountDevices, uint32_t *pnNutzung, uint32_t *pnDBState, const char *Path,
                             const char *sDataPath, const char *Device, const char *User, uint8_t PasswordStoreMode)
{
    (void)PasswordStoreMode;
    *pnState = *pnRows = *pTimeStamp = *pnCountUser = *pnCountDevices = *pnNutzung = *pnDBState = 0;
    db_lock();
    set_err(0, "");
    char *dp = norm_path(sDataPath && *sDataPath ? sDataPath : (g_data_path[0] ? g_data_path : "/tmp")), tmp[1300];
    snprintf(tmp, sizeof tmp, "%s/database", dp);
    mkdirs(tmp);
    snprintf(tmp, sizeof tmp, "%s/database/ReadDBInfo_%08x.tmp", dp, rnd32());
    sqlite3 *saved = g_db;
    int ok = write_blob(data, size, tmp) && sqlite_open(tmp, &g_db, SQLITE_OPEN_READWRITE);
    int64_t fmt = ok ? meta_int("format", -1) : -1;
    if (fmt < 0 || fmt > DB_FORMAT) {
        *pnState = fmt < 0 ? 0 : 1;
        set_err(fmt < 0 ? E_CRYPTO : E_NEWFORMAT, fmt < 0 ? "Die Cloud-Datenbank ist ungültig." : "Die Cloud-Datenbank hat ein neueres Format.");
        ok = 0;
    } else if (!check_pw(sPassword)) {
        *pnState = (!sPassword || !*sPassword) ? 2 : 3;
        set_err(E_PASSWORD, "Das eingegebene Passwort ist ungültig. Bitte versuchen Sie es erneut.");
        ok = 0;
    }
    char *id = NULL, *lic[5] = {0};
    static const char *lk[5] = {"lic_customer", "lic_serial", "lic_typ", "lic_ablauf", "lic_option"};
    int64_t rdocs = 0, rlast = 0;
    if (ok) {
        *pnRows = rdocs = sql_int(0, "SELECT count(*) FROM docs WHERE deleted=0", "");
        *pTimeStamp = rlast = sql_int(0, "SELECT max(t) FROM history", "");
        *pnCountUser = sql_int(0, "SELECT count(DISTINCT user) FROM devices", "");
        *pnCountDevices = sql_int(0, "SELECT count(*) FROM devices", "");
        *pnNutzung = *pnCountDevices > 1 ? 2 : *pnCountUser > 1 ? 3 : 1;
        id = meta_get("dbid");
        for (int i = 0; i < 5; i++) lic[i] = meta_get(lk[i]);
    }
    if (g_db) sqlite3_close(g_db);
    g_db = saved;
    if (ok) {
        int64_t ldocs = g_db ? sql_int(0, "SELECT count(*) FROM docs WHERE deleted=0", "") : 0;
        char *lid = g_db ? meta_get("dbid") : NULL;
        *pnDBState = rdocs == 0 ? (ldocs == 0 ? 7 : 4) : ldocs == 0 ? 5 : (!lid || !id || strcmp(lid, id) != 0) ? 1
                   : rlast < sql_int(0, "SELECT max(t) FROM history", "") ? 2 : 3;
        free(lid);
    }
    if (ok && nRestore == 1) { /* replace the local database by the cloud copy and open it */
        char f[1200];
        db_close();
        set_paths(Path, sDataPath);
        db_file("", f, sizeof f);
        mkdirs(f);
        db_file("MainDB.dat", f, sizeof f);
        ok = rename(tmp, f) == 0;
        db_file("FulltextDB.dat", f, sizeof f);
        unlink(f);
        snprintf(g_device, sizeof g_device, "%s", Device ? Device : "");
        snprintf(g_user, sizeof g_user, "%s", User ? User : "");
        int created;
        ok = ok && open_main(sPassword) && attach_fulltext(&created);
        if (ok) register_device();
        else { if (g_db) db_close(); set_err(E_FILEIO, "Die Cloud-Datenbank kann nicht übernommen werden."); }
    } else if (ok && nRestore == 2) { /* licence records that are in the cloud copy, nothing else */
        ok = db_require();
        for (int i = 0; ok && i < 5; i++)
            if (lic[i]) meta_set(lk[i], lic[i]);
        if (ok && lic[4]) meta_set("lic_regoption", lic[4]);
    }
    unlink(tmp);
    free(dp);
    free(id);
    for (int i = 0; i < 5; i++) free(lic[i]);
    db_unlock();
    return ok;
}

/* ---- licence: only what was registered; nothing granted, generated or widened ---- */
EXPORT int32_t libRegisterLizenz(uint32_t CustomerId, uint32_t Seriennummer, uint32_t LizenzTyp, uint32_t LizenzAblauf,
                                 uint32_t LizenzOption)
{
    db_lock();
    int ok = db_require() && (CustomerId || Seriennummer || LizenzTyp || LizenzAblauf || LizenzOption);
    if (ok) {
        char d[128];
        meta_set_int("lic_customer", CustomerId);
        meta_set_int("lic_serial", Seriennummer);
        meta_set_int("lic_typ", LizenzTyp);
        meta_set_int("lic_ablauf", LizenzAblauf);
        meta_set_int("lic_option", LizenzOption);
        meta_set_int("lic_regoption", LizenzOption);
        snprintf(d, sizeof d, "Kunde:%u; Typ:%u; Ablauf:%u", CustomerId, LizenzTyp, LizenzAblauf);
        history_add(8, 1, Seriennummer, d);
    }
    db_unlock();
    return ok;
}

EXPORT int32_t libGetLizenz(uint32_t *CustomerId, uint32_t *Seriennummer, uint32_t *LizenzTyp, uint32_t *LizenzAblauf,
                            uint32_t *LizenzOption)
{
    db_lock();
    int ok = g_db && meta_int("lic_typ", -1) >= 0;
    *CustomerId = ok ? meta_int("lic_customer", 0) : 0;
    *Seriennummer = ok ? meta_int("lic_serial", 0) : 0;
    *LizenzTyp = ok ? meta_int("lic_typ", 0) : 0;
    *LizenzAblauf = ok ? meta_int("lic_ablauf", 0) : 0;
    *LizenzOption = ok ? meta_int("lic_option", 0) : 0;
    db_unlock();
    return ok;
}

/* LizenzTyp as the vendor service sends it (enLizenzTyp) -> Lizenz.enLizenzStatus active / expired */
EXPORT int32_t libGetLizenzStatus(uint32_t *Status, uint32_t *ZumDate)
{
    static const uint32_t active[] = {0, 1, 2, 3, 4, 5, 6, 2, 5, 0}, expired[] = {0, 7, 8, 0, 0, 9, 10, 8, 9, 11};
    db_lock();
    int64_t typ = g_db ? meta_int("lic_typ", -1) : -1;
    uint32_t until = g_db ? meta_int("lic_ablauf", 0) : 0;
    db_unlock();
    *Status = 0;
    *ZumDate = until;
    if (typ <= 0 || typ > 9) return 0;
    int no_expiry = (typ == 3 || typ == 4) && until == 0; /* free or bought once: no end date */
    if (active[typ] && (no_expiry || (until != 0 && now_sec() <= until))) { *Status = active[typ]; return 1; }
    *Status = expired[typ];
    return 0;
}

EXPORT uint32_t libGetLizenzOption(void)
{
    db_lock();
    uint32_t r = g_db ? meta_int("lic_option", 0) : 0;
    db_unlock();
    return r;
}

EXPORT int32_t libSetLizenzOption(uint32_t LizenzOption, int32_t bAdd)
{
    db_lock();
    int ok = db_require();
    if (ok) {
        uint32_t cur = meta_int("lic_option", 0), allowed = 0x18 | (uint32_t)meta_int("lic_regoption", 0);
        ok = (LizenzOption & ~allowed) == 0;
        if (ok) meta_set_int("lic_option", bAdd ? (cur | LizenzOption) : (cur & ~LizenzOption));
        else set_err(E_PARAM, "Lizenzoption %u nicht erlaubt", LizenzOption);
    }
    db_unlock();
    return ok;
}

EXPORT int32_t libGetLizenzOptionTry(uint32_t o, int32_t c) { (void)o; (void)c; return 0; }
EXPORT uint32_t libGetToken(const char *a, const char *b, const char *c) { (void)a; (void)b; (void)c; return 0; }
EXPORT char *libGetLizenzSignatur(uint32_t a) { (void)a; return NULL; }
EXPORT char *libGetLizenzRequestData(uint32_t a, uint32_t b, uint32_t c) { (void)a; (void)b; (void)c; return NULL; }
EXPORT char *libEncryptString(uint32_t a, const char *s) { (void)a; (void)s; return NULL; }

/* ---- history ---- */
static uint32_t *g_hist;
static uint32_t g_hist_n, g_hist_pos;

EXPORT uint32_t libOpenHistory(void)
{
    db_lock();
    free(g_hist);
    g_hist = NULL;
    g_hist_n = g_hist_pos = 0;
    uint32_t n = g_db ? sql_int(0, "SELECT count(*) FROM history", "") : 0;
    sqlite3_stmt *st = n ? sql_prep("SELECT seq FROM history ORDER BY seq", "") : NULL;
    g_hist = calloc(n + 1, sizeof *g_hist);
    while (st && sqlite3_step(st) == SQLITE_ROW && g_hist_n < n) g_hist[g_hist_n++] = sqlite3_column_int64(st, 0);
    sqlite3_finalize(st);
    db_unlock();
    return g_hist_n;
}

EXPORT char *libHistoryFetchNext(_ReturnHistoryRow *r)
{
    memset(r, 0, sizeof *r);
    db_lock();
    char *ret = NULL;
    sqlite3_stmt *st = g_hist_pos < g_hist_n
        ? sql_prep("SELECT seq,t,otype,ctype,key,user,device,data FROM history WHERE seq=?", "u", g_hist[g_hist_pos++]) : NULL;
    if (st && sqlite3_step(st) == SQLITE_ROW) {
        sbuf b = {0};
        r->m_Sequenz = sqlite3_column_int64(st, 0);
        r->m_AnlageDateTime = sqlite3_column_int64(st, 1);
        if (!r->m_AnlageDateTime) r->m_AnlageDateTime = 1;
        r->m_objectType = sqlite3_column_int(st, 2);
        r->m_changeType = sqlite3_column_int(st, 3);
        r->m_AccessKey = sqlite3_column_int64(st, 4);
        r->m_nLenUser = sb_field(&b, col(st, 5));
        r->m_nLenDevice = sb_field(&b, col(st, 6));
        sb_add(&b, col(st, 7));
        ret = tl_ret(6, b.s);
        free(b.s);
    }
    sqlite3_finalize(st);
    db_unlock();
    return ret;
}

EXPORT int32_t libDumpHistoryToFile(const char *sFilename)
{
    char *p = norm_path(sFilename);
    db_lock();
    FILE *fp = g_db ? fopen(p, "w") : NULL;
    sqlite3_stmt *st = fp ? sql_prep("SELECT seq,t,device,otype,ctype,key,data FROM history ORDER BY seq", "") : NULL;
    while (st && sqlite3_step(st) == SQLITE_ROW)
        fprintf(fp, "%lld\t%lld\t%s\t%d\t%d\t%lld\t%s\n", (long long)sqlite3_column_int64(st, 0),
                (long long)sqlite3_column_int64(st, 1), col(st, 2), sqlite3_column_int(st, 3), sqlite3_column_int(st, 4),
                (long long)sqlite3_column_int64(st, 5), col(st, 6));
    sqlite3_finalize(st);
    int ok = fp && fclose(fp) == 0;
    if (!ok) set_err(E_FILEIO, "History nicht geschrieben");
    db_unlock();
    free(p);
    return ok;
}

EXPORT int32_t libHistoryProviderCommit(void) { return 1; }

/* ---- small stores ---- */
EXPORT int32_t libWriteShareSignature(const char *sData)
{
    db_lock();
    int ok = db_require();
    if (ok) meta_set("signature", sData);
    db_unlock();
    return ok;
}

EXPORT char *libReadShareSignature(void)
{
    db_lock();
    char *v = g_db ? meta_get("signature") : NULL, *r = tl_ret(7, v ? v : "");
    free(v);
    db_unlock();
    return r;
}

EXPORT int32_t libWriteCloudConfig(uint32_t nProvider, const char *sData)
{
    db_lock();
    int ok = db_require() && sql_exec("INSERT OR REPLACE INTO cloudcfg VALUES(?,?)", "ut", nProvider, sData) == SQLITE_OK;
    db_unlock();
    return ok;
}

EXPORT char *libReadCloudConfig(uint32_t nProvider)
{
    db_lock();
    char *v = g_db ? sql_text("SELECT data FROM cloudcfg WHERE provider=?", "u", nProvider) : NULL, *r = v ? tl_ret(8, v) : NULL;
    free(v);
    db_unlock();
    return r;
}

EXPORT int32_t libWriteConfigData2(uint32_t nMailProvider, uint32_t nFlags, const char *sMailServer, const char *sEMail,
                                   const char *Password, const char *sFolder)
{
    db_lock();
    int ok = db_require();
    if (ok) {
        sql_exec("BEGIN", "");
        meta_set_int("mail_provider", nMailProvider);
        meta_set_int("mail_flags", nFlags);
        meta_set("mail_server", sMailServer);
        meta_set("mail_email", sEMail);
        meta_set("mail_password", Password);
        meta_set("mail_folder", sFolder);
        ok = sql_exec("COMMIT", "") == SQLITE_OK;
    }
    db_unlock();
    return ok;
}

EXPORT char *libReadConfigData2(uint32_t *nMailProvider, uint32_t *nFlags, int32_t *nLenMailServer, int32_t *nLenEMail,
                                int32_t *nLenPassword, int32_t *nLenFolder)
{
    *nMailProvider = *nFlags = 0;
    *nLenMailServer = *nLenEMail = *nLenPassword = *nLenFolder = 0;
    db_lock();
    char *r = NULL;
    if (g_db && meta_int("mail_provider", -1) >= 0) {
        static const char *k[4] = {"mail_server", "mail_email", "mail_password", "mail_folder"};
        int32_t *len[4] = {nLenMailServer, nLenEMail, nLenPassword, nLenFolder};
        sbuf b = {0};
        sb_add(&b, "");
        for (int i = 0; i < 4; i++) {
            char *v = meta_get(k[i]);
            *len[i] = sb_field(&b, v);
            free(v);
        }
        *nMailProvider = meta_int("mail_provider", 0);
        *nFlags = meta_int("mail_flags", 0);
        r = tl_ret(9, b.s);
        free(b.s);
    }
    db_unlock();
    return r;
}

/* ---- notifications ---- */
EXPORT uint32_t libWriteNotification(uint32_t AccessKey, const char *Title, const char *Message, uint32_t dateTimeUTC)
{
    db_lock();
    uint32_t key = 0;
    if (db_require()) {
        if (AccessKey && sql_int(0, "SELECT count(*) FROM notif WHERE key=?", "u", AccessKey)) {
            sql_exec("UPDATE notif SET title=?, msg=?, t=? WHERE key=?", "ttuu", Title, Message, dateTimeUTC, AccessKey);
            key = AccessKey;
        } else if (sql_exec("INSERT INTO notif(ref,title,msg,t) VALUES(?,?,?,?)", "uttu", AccessKey, Title, Message,
                            dateTimeUTC) == SQLITE_OK)
            key = (uint32_t)sqlite3_last_insert_rowid(g_db);
    }
    db_unlock();
    return key;
}

static char *notif_row(sqlite3_stmt *st, _ReturnNotificationRow *r, int slot)
{
    char *ret = NULL;
    if (st && sqlite3_step(st) == SQLITE_ROW) {
        sbuf b = {0};
        r->m_AccessKey = sqlite3_column_int64(st, 0);
        r->m_DateTime = sqlite3_column_int64(st, 1);
        r->m_nLenTitle = sb_field(&b, col(st, 2));
        sb_add(&b, col(st, 3));
        ret = tl_ret(slot, b.s);
        free(b.s);
    }
    sqlite3_finalize(st);
    return ret;
}

EXPORT char *libGetNotification(uint32_t AccessKey, _ReturnNotificationRow *r)
{
    memset(r, 0, sizeof *r);
    r->m_AccessKey = END_KEY;
    db_lock();
    char *ret = g_db ? notif_row(sql_prep("SELECT key,t,title,msg FROM notif WHERE key=?", "u", AccessKey), r, 10) : NULL;
    db_unlock();
    return ret;
}

EXPORT char *libFetchNotification(uint32_t *nIndex, _ReturnNotificationRow *r)
{
    memset(r, 0, sizeof *r);
    r->m_AccessKey = END_KEY;
    db_lock();
    char *ret = g_db ? notif_row(sql_prep("SELECT key,t,title,msg FROM notif ORDER BY key LIMIT 1 OFFSET ?", "u", *nIndex), r, 11)
                     : NULL;
    if (ret) (*nIndex)++;
    db_unlock();
    return ret;
}

EXPORT int32_t libDeleteNotification(uint32_t AccessKey)
{
    db_lock();
    int ok = db_require() && sql_exec("DELETE FROM notif WHERE key=?", "u", AccessKey) == SQLITE_OK &&
             sqlite3_changes(g_db) > 0;
    db_unlock();
    return ok;
}

/* ---- dynamic content pushed by the vendor service ---- */
EXPORT int32_t libDynContentUpdateOrInsert(uint32_t ID, uint16_t Type, uint16_t Prio, uint16_t Trigger, uint16_t nCount,
                                           uint16_t nTage, const char *sURL, const char *sText, uint32_t GueltigAb,
                                           uint32_t GueltigBis)
{
    db_lock();
    int ok = db_require() &&
             sql_exec("INSERT INTO dyn(id,type,prio,trig,cnt,tage,url,txt,ab,bis) VALUES(?,?,?,?,?,?,?,?,?,?)"
                      " ON CONFLICT(id) DO UPDATE SET type=excluded.type, prio=excluded.prio, trig=excluded.trig,"
                      " cnt=excluded.cnt, tage=excluded.tage, url=excluded.url, txt=excluded.txt, ab=excluded.ab,"
                      " bis=excluded.bis", "uiiiiittuu", ID, Type, Prio, Trigger, nCount, nTage, sURL, sText, GueltigAb, GueltigBis) == SQLITE_OK;
    db_unlock();
    return ok;
}

EXPORT int32_t libDynContentSave(void) { return g_db != NULL; } /* every change is already committed */

EXPORT int32_t libDynContentShown(uint32_t ID, uint32_t RetryIn)
{
    db_lock();
    int ok = db_require() && sql_exec("UPDATE dyn SET shown=shown+1, next=?+86400*max(?,tage) WHERE id=?", "uuu", now_sec(),
                                      RetryIn, ID) == SQLITE_OK && sqlite3_changes(g_db) > 0;
    db_unlock();
    return ok;
}

EXPORT char *libGetDynContent(uint32_t enTrigger, _ReturnDynContentItem *item)
{
    memset(item, 0, sizeof *item);
    db_lock();
    char *ret = NULL;
    uint32_t now = now_sec();
    sqlite3_stmt *st = g_db ? sql_prep("SELECT id,type,url,txt FROM dyn WHERE trig=?1 AND (ab=0 OR ab<=?2) AND (bis=0 OR bis>=?2)"
                                       " AND (cnt=0 OR shown<cnt) AND next<=?2 ORDER BY prio DESC, id LIMIT 1",
                                       "uu", enTrigger, now) : NULL;
    if (st && sqlite3_step(st) == SQLITE_ROW) {
        sbuf b = {0};
        item->ID = sqlite3_column_int64(st, 0);
        item->Type = sqlite3_column_int(st, 1);
        item->nLenURL = sb_field(&b, col(st, 2));
        sb_add(&b, col(st, 3));
        ret = tl_ret(12, b.s);
        free(b.s);
    }
    sqlite3_finalize(st);
    db_unlock();
    return ret;
}
