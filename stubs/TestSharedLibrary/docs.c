/* Stand-in for TestSharedLibrary.Win32.dll: document rows, search and its cursor, tags, document
 * types, full text (FulltextDB.dat), search autofill, the in-queue and document file names. */
#define _GNU_SOURCE
#include "vellaza_lib.h"
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <dirent.h>
#include <unistd.h>

/* ---- result cursor shared by libSearch, libSearchBezeichnung, libSearchAutoFill, libFulltextSearch ---- */
static uint32_t *g_res;
static uint32_t g_res_n, g_res_cap, g_res_pos;

void search_reset(void) { g_res_n = g_res_pos = 0; }
int search_push(uint32_t key)
{
    if (g_res_n == g_res_cap) {
        g_res_cap = g_res_cap ? g_res_cap * 2 : 256;
        g_res = realloc(g_res, g_res_cap * sizeof *g_res);
    }
    g_res[g_res_n++] = key;
    return 1;
}

/* where: " AND ..." conditions with ? parameters whose values are in a (the limit is added to a) */
static int32_t run_search(const char *where, sql_args *a)
{
    uint16_t max = cfg_maxresult();
    sbuf q = {0};
    sb_add(&q, "SELECT d.key FROM docs d WHERE d.deleted=0");
    sb_add(&q, where);
    sb_add(&q, " ORDER BY d.ablage DESC, d.key DESC LIMIT ?");
    sa_int(a, max ? max : -1); /* -1: no limit */
    search_reset();
    sqlite3_stmt *st = sql_prep_a(q.s, a);
    while (st && sqlite3_step(st) == SQLITE_ROW) search_push((uint32_t)sqlite3_column_int64(st, 0));
    sqlite3_finalize(st);
    free(q.s);
    return (int32_t)g_res_n;
}

/* ---- words: ASCII and Latin-1 letters folded to lower case, UTF-8 kept ---- */
static int next_word(const char **p, char *w, size_t n)
{
    const unsigned char *s = (const unsigned char *)*p;
    while (*s && !(isalnum(*s) || *s >= 0x80)) s++;
    size_t l = 0;
    while (*s && (isalnum(*s) || *s >= 0x80)) {
        unsigned char c = *s++;
        if (c >= 'A' && c <= 'Z') c += 32;
        if (l && (unsigned char)w[l - 1] == 0xC3 && c >= 0x80 && c <= 0x9E && c != 0x97) c += 0x20;
        if (l + 1 < n) w[l++] = (char)c;
    }
    w[l] = 0;
    *p = (const char *)s;
    return l > 0;
}

void ft_reindex(uint32_t key)
{
    sqlite3_stmt *st = sql_prep("SELECT d.bez||' '||d.tags||' '||coalesce(a.name1,'')||' '||coalesce(p.txt,'') FROM docs d"
                                " LEFT JOIN addr a ON a.key=d.partner AND d.partner<>0 LEFT JOIN ft.pages p ON p.key=d.key"
                                " WHERE d.key=? AND d.deleted=0", "u", key);
    char *text = st && sqlite3_step(st) == SQLITE_ROW ? dupstr(col(st, 0)) : NULL;
    sqlite3_finalize(st);
    sql_exec("DELETE FROM ft.words WHERE key=?", "u", key);
    if (!text) return;
    sqlite3_stmt *ins = sql_prep("INSERT OR IGNORE INTO ft.words VALUES(?1,?2)", "tu", "", key);
    char w[128];
    for (const char *p = text; ins && next_word(&p, w, sizeof w);) {
        if (strlen(w) < 2) continue;
        sqlite3_bind_text(ins, 1, w, -1, SQLITE_TRANSIENT);
        sqlite3_step(ins);
        sqlite3_reset(ins);
    }
    sqlite3_finalize(ins);
    free(text);
}

/* appends "AND key has every word" of text to where, the words to a; extra_or: a fixed SQL expression
 * whose text may hold the word instead */
static void words_where(sbuf *where, sql_args *a, const char *text, const char *extra_or)
{
    char w[128];
    for (const char *p = text; next_word(&p, w, sizeof w);) {
        sb_add(where, " AND (d.key IN (SELECT key FROM ft.words WHERE word GLOB ?||'*')");
        sa_text(a, w);
        if (extra_or) {
            sb_add(where, " OR instr(lower(");
            sb_add(where, extra_or);
            sb_add(where, "),?)>0");
            sa_text(a, w);
        }
        sb_add(where, ")");
    }
}

/* ---- OCR words of the current document: <data>/aktDokuPages/OCRPage_<n>.txt, one word a line,
 *      "Left\tTop\tRight\tBottom\tText" (written by the image side's FulltextWriteOCRFile) ---- */
void ocr_page_file(uint32_t page, char *out, size_t n) { snprintf(out, n, "%s/aktDokuPages/OCRPage_%u.txt", g_data_path, page); }

char *ocr_page_words(uint32_t page)
{
    char f[1200], line[2048];
    ocr_page_file(page, f, sizeof f);
    FILE *fp = fopen(f, "r");
    if (!fp) return NULL;
    sbuf b = {0};
    sb_add(&b, "");
    while (fgets(line, sizeof line, fp)) {
        line[strcspn(line, "\r\n")] = 0;
        char *t = line;
        for (int i = 0; i < 4 && strchr(t, '\t'); i++) t = strchr(t, '\t') + 1;
        if (!*t) continue;
        if (b.n) sb_add(&b, " ");
        sb_add(&b, t);
    }
    fclose(fp);
    return b.s;
}

static uint32_t ocr_max_page(void)
{
    char d[1200];
    snprintf(d, sizeof d, "%s/aktDokuPages", g_data_path);
    DIR *dir = opendir(d);
    struct dirent *e;
    uint32_t max = 0, n;
    while (dir && (e = readdir(dir)))
        if (sscanf(e->d_name, "OCRPage_%u.txt", &n) == 1 && n > max) max = n;
    if (dir) closedir(dir);
    return max;
}

EXPORT int32_t libFulltextAddAktDocument(uint32_t AccessKey, int32_t bSaveDB, uint32_t *nTexte)
{
    (void)bSaveDB; /* every document is committed at once */
    *nTexte = 0;
    db_lock();
    int ok = db_require() && sql_int(0, "SELECT count(*) FROM docs WHERE key=? AND deleted=0", "u", AccessKey) > 0;
    if (ok) {
        sbuf b = {0};
        sb_add(&b, "");
        uint32_t max = ocr_max_page();
        for (uint32_t p = 1; p <= max; p++) {
            char *t = ocr_page_words(p), w[128];
            for (const char *q = t; t && next_word(&q, w, sizeof w);) (*nTexte)++;
            if (t && *t) { if (b.n) sb_add(&b, "\n"); sb_add(&b, t); }
            free(t);
        }
        sql_exec("BEGIN", "");
        sql_exec("INSERT OR REPLACE INTO ft.pages VALUES(?,?)", "ut", AccessKey, b.s);
        ft_reindex(AccessKey);
        ok = sql_exec("COMMIT", "") == SQLITE_OK;
        free(b.s);
    } else if (g_db)
        set_err(E_NOTFOUND, "Dokument %u nicht gefunden", AccessKey);
    db_unlock();
    return ok;
}

EXPORT int32_t libFulltextSearch(const char *sText)
{
    db_lock();
    sbuf w = {0};
    sql_args a = {0};
    sb_add(&w, "");
    words_where(&w, &a, sText, NULL);
    int32_t n = db_require() ? run_search(w.s, &a) : 0;
    free(w.s);
    sa_free(&a);
    db_unlock();
    return n;
}

/* ---- rows ---- */
static void file_name(uint32_t key, uint32_t pages, uint32_t version, char *out, size_t n)
{
    uint8_t h[32];
    sha256(g_device, strlen(g_device), h);
    snprintf(out, n, "%08X_%02X%02X%02X%02X_%u_%u.DAT", key, h[0], h[1], h[2], h[3], pages, version);
}

static void index_data(uint32_t key, char *out, size_t n)
{
    sqlite3_stmt *st = sql_prep("SELECT version,date,doctype,bez,partner,tags,flags&1,betrag,nrows FROM docs WHERE key=?", "u", key);
    if (st && sqlite3_step(st) == SQLITE_ROW)
        snprintf(out, n, "Version:%d; Datum:%d; DocType:%d; Bezeichnung:%s; Partner:%lld; Tags:%s; Steuer:%d; Betrag:%lld; Pages:%d",
                 sqlite3_column_int(st, 0), sqlite3_column_int(st, 1), sqlite3_column_int(st, 2), col(st, 3),
                 (long long)sqlite3_column_int64(st, 4), col(st, 5), sqlite3_column_int(st, 6),
                 (long long)sqlite3_column_int64(st, 7), sqlite3_column_int(st, 8));
    else
        *out = 0;
    sqlite3_finalize(st);
}

static uint32_t g_q_open, g_q_target; /* queue entry being indexed and the row made from it */

static uint32_t add_row(uint32_t partner, uint32_t date, uint16_t doctype, int64_t betrag, uint8_t steuer,
                        const char *bez, const char *tags, uint16_t nrows, uint8_t bezahlt, uint32_t ablage, uint32_t userdev)
{
    if (!db_require()) return 0;
    uint32_t key = new_key("docs");
    char g[17], fn[128], data[2048];
    snprintf(g, sizeof g, "%08X%08X", now_sec(), rnd32());
    file_name(key, nrows, 1, fn, sizeof fn);
    sql_exec("BEGIN", "");
    int ok = sql_exec("INSERT INTO docs(key,guid,partner,date,doctype,betrag,flags,bez,tags,nrows,ablage,userdev,device,"
                      "version,filename,mt) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,1,?,?)", "utuuilittiuuttl",
                      key, g, partner, date, doctype, betrag, (steuer ? 1 : 0) | (bezahlt ? 2 : 0), bez, tags,
                      nrows, ablage ? ablage : now_sec(), userdev, g_device, fn, mtime_us()) == SQLITE_OK;
    if (ok) {
        index_data(key, data, sizeof data);
        history_add(1, 0, key, data);
        ft_reindex(key);
    }
    if (sql_exec(ok ? "COMMIT" : "ROLLBACK", "") != SQLITE_OK || !ok) {
        set_err(E_FILEIO, "Dokument nicht gespeichert");
        return 0;
    }
    if (g_q_open) g_q_target = key;
    return key;
}

EXPORT uint32_t libAddRow(uint32_t AccessKeyPartner, uint32_t Date, uint16_t DocType, int64_t Betrag, uint8_t bSteuerRelevant,
                          const char *Bezeichnung, const char *Tags, uint16_t nRows, uint8_t bBezahlt)
{
    db_lock();
    uint32_t k = add_row(AccessKeyPartner, Date, DocType, Betrag, bSteuerRelevant, Bezeichnung, Tags, nRows, bBezahlt, 0, 0);
    db_unlock();
    return k;
}

EXPORT uint32_t libAddDBRow(uint32_t AccessKeyPartner, uint32_t Date, uint16_t DocType, int64_t Betrag, uint8_t bSteuerRelevant,
                            const char *Bezeichnung, const char *Tags, uint16_t nRows, uint8_t bBezahlt, uint32_t AblageDate,
                            uint32_t UserDevice)
{
    db_lock();
    uint32_t k = add_row(AccessKeyPartner, Date, DocType, Betrag, bSteuerRelevant, Bezeichnung, Tags, nRows, bBezahlt,
                         AblageDate, UserDevice);
    db_unlock();
    return k;
}

EXPORT int32_t libUpdateRow(int32_t bDocChanged, uint32_t AccessKey, uint32_t AccessKeyPartner, uint32_t Date, uint16_t DocType,
                            int64_t Betrag, uint8_t bSteuerRelevant, const char *Bezeichnung, const char *Tags, uint16_t nRows,
                            uint8_t bBezahlt)
{
    db_lock();
    int ok = db_require();
    int version = ok ? (int)sql_int(-1, "SELECT version FROM docs WHERE key=? AND deleted=0", "u", AccessKey) : -1;
    if (ok && version < 0) { set_err(E_NOTFOUND, "Dokument %u nicht gefunden", AccessKey); ok = 0; }
    if (ok) {
        char fn[128], data[2048];
        char *old = sql_text("SELECT filename FROM docs WHERE key=?", "u", AccessKey);
        if (bDocChanged) file_name(AccessKey, nRows, ++version, fn, sizeof fn);
        else snprintf(fn, sizeof fn, "%s", old ? old : "");
        free(old);
        sql_exec("BEGIN", "");
        ok = sql_exec("UPDATE docs SET partner=?,date=?,doctype=?,betrag=?,flags=?,bez=?,tags=?,nrows=?,version=?,"
                      "filename=?,mt=? WHERE key=?", "uuilittiitlu", AccessKeyPartner, Date, DocType, Betrag,
                      (bSteuerRelevant ? 1 : 0) | (bBezahlt ? 2 : 0), Bezeichnung, Tags, nRows, version, fn,
                      mtime_us(), AccessKey) == SQLITE_OK;
        index_data(AccessKey, data, sizeof data);
        history_add(1, 1, AccessKey, data);
        if (bDocChanged) history_add(0, 1, AccessKey, fn);
        ft_reindex(AccessKey);
        ok = sql_exec(ok ? "COMMIT" : "ROLLBACK", "") == SQLITE_OK && ok;
    }
    db_unlock();
    return ok;
}

static void cache_file(const char *dir, const char *name, const char *ext, const void *data, size_t n)
{
    char d[1200], f[1500];
    snprintf(d, sizeof d, "%s/%s", g_data_path, dir);
    mkdirs(d);
    snprintf(f, sizeof f, "%s/%.*s%s", d, (int)(strrchr(name, '.') ? strrchr(name, '.') - name : (long)strlen(name)), name, ext);
    FILE *fp = fopen(f, "wb");
    if (fp) { fwrite(data, 1, n, fp); fclose(fp); }
}

EXPORT int32_t libDeleteRow(uint32_t AccessKey)
{
    db_lock();
    int ok = db_require();
    char *fn = ok ? sql_text("SELECT filename FROM docs WHERE key=? AND deleted=0", "u", AccessKey) : NULL;
    if (ok && !fn) { set_err(E_NOTFOUND, "Dokument %u nicht gefunden", AccessKey); ok = 0; }
    if (ok) {
        sql_exec("BEGIN", "");
        sql_exec("UPDATE docs SET deleted=1, mt=? WHERE key=?", "lu", mtime_us(), AccessKey);
        sql_exec("DELETE FROM ft.words WHERE key=?; DELETE FROM ft.pages WHERE key=?", "u", AccessKey);
        history_add(1, 2, AccessKey, fn);
        ok = sql_exec("COMMIT", "") == SQLITE_OK;
        if (ok && meta_int("cloud_provider", 0) != 0) /* WorkerCloud deletes the cloud copy */
            cache_file("cloudUploadCache", fn, ".DEL", fn, strlen(fn));
    }
    free(fn);
    db_unlock();
    return ok;
}

void doc_row(uint32_t key, _ReturnDataRow *r, sbuf *txt, int *found)
{
    sqlite3_stmt *st = sql_prep("SELECT d.key,d.partner,d.date,d.ablage,d.betrag,d.doctype,d.flags,d.nrows,"
                                "coalesce(a.name1,''),coalesce(a.ort,''),d.bez,d.tags FROM docs d LEFT JOIN addr a"
                                " ON a.key=d.partner AND d.partner<>0 AND a.deleted=0 WHERE d.key=? AND d.deleted=0", "u", key);
    *found = st && sqlite3_step(st) == SQLITE_ROW;
    if (*found) {
        r->AccessKey = sqlite3_column_int64(st, 0);
        r->AccessKeyPartner = sqlite3_column_int64(st, 1);
        r->Date = sqlite3_column_int64(st, 2);
        r->AblageDateTime = sqlite3_column_int64(st, 3);
        r->Betrag = sqlite3_column_int64(st, 4);
        r->DocType = sqlite3_column_int(st, 5);
        r->Flags = sqlite3_column_int(st, 6);
        r->nRows = sqlite3_column_int(st, 7);
        r->nLenPartnerName = sb_field(txt, col(st, 8));
        r->nLenPartnerOrt = sb_field(txt, col(st, 9));
        r->nLenBez = sb_field(txt, col(st, 10));
        r->nLenTags = sb_field(txt, col(st, 11));
    }
    sqlite3_finalize(st);
}

EXPORT char *libFetchNext(_ReturnDataRow *r)
{
    memset(r, 0, sizeof *r);
    db_lock();
    int found = 0;
    sbuf b = {0};
    while (g_db && !found && g_res_pos < g_res_n) {
        memset(r, 0, sizeof *r);
        b.n = 0;
        sb_add(&b, "");
        doc_row(g_res[g_res_pos++], r, &b, &found);
    }
    db_unlock();
    if (!found) { free(b.s); memset(r, 0, sizeof *r); r->AccessKey = END_KEY; return NULL; }
    return b.s; /* malloc'd: C# frees it with FreeHGlobal */
}

static char *get_row(const char *where_key, uint32_t key, const char *full, _ReturnDataRow *r)
{
    memset(r, 0, sizeof *r);
    db_lock();
    int found = 0;
    sbuf b = {0};
    sb_add(&b, "");
    if (g_db) {
        if (where_key == NULL) key = (uint32_t)sql_int(0, "SELECT key FROM docs WHERE guid=? AND deleted=0", "t", full);
        if (key) doc_row(key, r, &b, &found);
    }
    db_unlock();
    if (!found) { free(b.s); memset(r, 0, sizeof *r); return NULL; } /* AccessKey 0 = not found */
    return b.s;
}

EXPORT char *libGetRow(uint32_t AccessKey, _ReturnDataRow *r) { return get_row("key", AccessKey, NULL, r); }
EXPORT char *libGetRowFullAccessKey(const char *FullAccessKey, _ReturnDataRow *r) { return get_row(NULL, 0, FullAccessKey, r); }

EXPORT char *libGetFullAccessKey(uint32_t nAccessKey)
{
    db_lock();
    char *v = g_db ? sql_text("SELECT guid FROM docs WHERE key=?", "u", nAccessKey) : NULL, *r = v ? tl_ret(13, v) : NULL;
    free(v);
    db_unlock();
    return r;
}

EXPORT char *libGetDocFilename(uint32_t AccessKey)
{
    db_lock();
    char *v = g_db ? sql_text("SELECT filename FROM docs WHERE key=?", "u", AccessKey) : NULL, *r = NULL;
    if (!v && g_db && sql_int(0, "SELECT count(*) FROM queue WHERE key=?", "u", AccessKey)) {
        char q[32];
        snprintf(q, sizeof q, "Q%08X.DAT", AccessKey);
        v = dupstr(q);
    }
    if (v) r = tl_ret(14, v);
    free(v);
    db_unlock();
    return r;
}

EXPORT char *libGetNextDocToLoad(uint32_t *AccessKey)
{
    *AccessKey = 0;
    db_lock();
    char *r = NULL;
    sqlite3_stmt *st = g_db && meta_int("cloud_provider", 0) != 0
        ? sql_prep("SELECT key, filename FROM docs WHERE deleted=0 ORDER BY ablage DESC", "") : NULL;
    while (st && sqlite3_step(st) == SQLITE_ROW) {
        char f[1500];
        snprintf(f, sizeof f, "%s/dokumentes/%s", g_data_path, col(st, 1));
        if (access(f, F_OK) != 0) {
            *AccessKey = sqlite3_column_int64(st, 0);
            r = tl_ret(15, col(st, 1));
            break;
        }
    }
    sqlite3_finalize(st);
    db_unlock();
    return r;
}

EXPORT char *libNextDocToUpLoad(void) { return NULL; } /* obsolete: uploads go through cloudUploadCache */

EXPORT char *libGetSubject(uint32_t AccessKey)
{
    db_lock();
    char out[600] = "Vellaza Dokument";
    sqlite3_stmt *st = g_db && AccessKey ? sql_prep("SELECT bez, date, ablage FROM docs WHERE key=?", "u", AccessKey) : NULL;
    if (st && sqlite3_step(st) == SQLITE_ROW) {
        uint32_t d = sqlite3_column_int64(st, 1);
        if (!d) {
            time_t t = sqlite3_column_int64(st, 2);
            struct tm tm;
            localtime_r(&t, &tm);
            d = (tm.tm_year + 1900) * 10000 + (tm.tm_mon + 1) * 100 + tm.tm_mday;
        }
        snprintf(out, sizeof out, "%s %02u.%02u.%04u", *col(st, 0) ? col(st, 0) : "Dokument", d % 100, d / 100 % 100, d / 10000);
    }
    sqlite3_finalize(st);
    db_unlock();
    return tl_ret(16, out);
}

/* ---- search ---- */
#define NO_BETRAG_BELOW (INT64_MIN / 2) /* BETRAG_EMPTY * 100 arrives as INT64_MIN */

/* a search condition with one value */
static void cond(sbuf *w, sql_args *a, int on, const char *sql, int64_t v)
{
    if (on) { sb_add(w, sql); sa_int(a, v); }
}

EXPORT int32_t libSearch(uint32_t AblageDatumVon, uint32_t AblageDatumBis, uint32_t AccessKeyPartner, uint32_t DateVon,
                         uint32_t DateBis, uint16_t DocType, int64_t BetragVon, int64_t BetragBis, uint32_t Flags,
                         uint32_t SearchValidFlags, const char *sBezeichnung, const char *Tags, const char *Volltext)
{
    sbuf w = {0};
    sql_args a = {0};
    sb_add(&w, "");
    cond(&w, &a, AblageDatumVon, " AND d.ablage>=?", AblageDatumVon);
    cond(&w, &a, AblageDatumBis, " AND d.ablage<=?", AblageDatumBis);
    cond(&w, &a, AccessKeyPartner, " AND d.partner=?", AccessKeyPartner);
    cond(&w, &a, DateVon, " AND d.date>=?", DateVon);
    cond(&w, &a, DateBis, " AND d.date<=?", DateBis);
    cond(&w, &a, DocType, " AND d.doctype=?", DocType);
    cond(&w, &a, BetragVon > NO_BETRAG_BELOW, " AND d.betrag>=?", BetragVon);
    cond(&w, &a, BetragBis > NO_BETRAG_BELOW, " AND d.betrag<=?", BetragBis);
    uint32_t mask = SearchValidFlags & 3;
    if (mask) { sb_add(&w, " AND (d.flags&?)=?"); sa_int(&a, mask); sa_int(&a, Flags & mask); }
    if (sBezeichnung && *sBezeichnung) { sb_add(&w, " AND instr(lower(d.bez),lower(?))>0"); sa_text(&a, sBezeichnung); }
    char *tags = dupstr(Tags), *save = NULL;
    for (char *t = strtok_r(tags, ";", &save); t; t = strtok_r(NULL, ";", &save)) {
        while (*t == ' ') t++;
        size_t l = strlen(t);
        while (l && t[l - 1] == ' ') t[--l] = 0;
        if (!l) continue;
        sb_add(&w, " AND instr(';'||d.tags||';',';'||?||';')>0");
        sa_text(&a, t);
    }
    free(tags);
    words_where(&w, &a, Volltext ? Volltext : "", NULL);
    db_lock();
    int32_t n = db_require() ? run_search(w.s, &a) : 0;
    db_unlock();
    free(w.s);
    sa_free(&a);
    return n;
}

EXPORT int32_t libSearchBezeichnung(const char *Bezeichnung)
{
    sql_args a = {0};
    sa_text(&a, Bezeichnung);
    db_lock();
    int32_t n = db_require() ? run_search(" AND instr(lower(d.bez),lower(?))>0", &a) : 0;
    db_unlock();
    sa_free(&a);
    return n;
}

/* ---- search autofill: a library thread calls SearchAutoFillReady ---- */
static pthread_mutex_t g_afmx = PTHREAD_MUTEX_INITIALIZER;
static unsigned g_af_gen;
typedef struct { char *text; uint32_t flags; unsigned gen; } af_job;

static void *af_thread(void *arg)
{
    af_job *j = arg;
    sbuf out = {0};
    sb_add(&out, "");
    db_lock();
    pthread_mutex_lock(&g_afmx);
    int current = j->gen == g_af_gen;
    pthread_mutex_unlock(&g_afmx);
    if (current && g_db) {
        const char *all = "d.bez||' '||d.tags||' '||coalesce((SELECT name1 FROM addr WHERE key=d.partner AND d.partner<>0),'')"
                          "||' '||coalesce((SELECT name FROM doctypes WHERE id=d.doctype),'')";
        if (j->flags == 0) { /* search: the rows are read with libFetchNext; a suggestion's prefix names its field */
            static const char *pre[4][2] = {
                {"Bezeichnung:", " AND instr(lower(d.bez),lower(?))>0"},
                {"Adresse:", " AND d.partner IN (SELECT key FROM addr WHERE deleted=0 AND instr(lower(name1),lower(?))>0)"},
                {"Schlagwort:", " AND instr(';'||d.tags||';',';'||?||';')>0"},
                {"Ort:", " AND d.partner IN (SELECT key FROM addr WHERE deleted=0 AND instr(lower(ort),lower(?))>0)"}};
            sbuf w = {0};
            sql_args a = {0};
            sb_add(&w, "");
            int k = 0;
            while (k < 4 && strncmp(j->text, pre[k][0], strlen(pre[k][0])) != 0) k++;
            if (k < 4) {
                const char *v = j->text + strlen(pre[k][0]);
                while (*v == ' ') v++;
                sb_add(&w, pre[k][1]);
                sa_text(&a, v);
            } else
                words_where(&w, &a, j->text, all);
            run_search(w.s, &a);
            free(w.s);
            sa_free(&a);
        } else { /* suggestions, one a line as AutoComplete.FillData reads them: "0;" and the kind's prefix */
            char w[128] = "";
            const char *p = j->text;
            next_word(&p, w, sizeof w);
            sqlite3_stmt *st = sql_prep(
                "SELECT '0;'||s FROM (SELECT 'Bezeichnung: '||bez s, 1 o FROM docs WHERE deleted=0 AND instr(lower(bez),lower(?1))>0"
                " UNION SELECT 'Schlagwort: '||name, 2 FROM tags WHERE deleted=0 AND instr(lower(name),lower(?1))>0"
                " UNION SELECT name, 3 FROM doctypes WHERE deleted=0 AND instr(lower(name),lower(?1))>0"
                " UNION SELECT 'Adresse: '||name1, 4 FROM addr WHERE deleted=0 AND instr(lower(name1),lower(?1))>0"
                " UNION SELECT 'Ort: '||ort, 5 FROM addr WHERE deleted=0 AND instr(lower(ort),lower(?1))>0"
                " UNION SELECT word, 6 FROM ft.words WHERE ?2 AND word GLOB ?3||'*')"
                " WHERE s<>'' GROUP BY s ORDER BY min(o), s LIMIT 20", "tit", j->text, w[0] != 0, w);
            while (st && sqlite3_step(st) == SQLITE_ROW) {
                char *s = dupstr(col(st, 0));
                for (char *c = s; *c; c++) if (*c == '\n' || *c == '\r') *c = ' ';
                sb_add(&out, s);
                sb_add(&out, "\n");
                free(s);
            }
            sqlite3_finalize(st);
        }
    }
    db_unlock();
    pthread_mutex_lock(&g_afmx);
    current = j->gen == g_af_gen;
    pthread_mutex_unlock(&g_afmx);
    if (current && g_cb_autofill) g_cb_autofill(out.s);
    free(out.s);
    free(j->text);
    free(j);
    return NULL;
}

EXPORT int32_t libSearchAutoFill(const char *sBezeichung, uint32_t Flags)
{
    af_job *j = malloc(sizeof *j);
    j->text = dupstr(sBezeichung);
    j->flags = Flags;
    pthread_mutex_lock(&g_afmx);
    j->gen = ++g_af_gen;
    pthread_mutex_unlock(&g_afmx);
    pthread_t t;
    if (pthread_create(&t, NULL, af_thread, j) != 0) { free(j->text); free(j); return 0; }
    pthread_detach(t);
    return 1;
}

EXPORT int32_t libSearchAutoFillAbort(void)
{
    pthread_mutex_lock(&g_afmx);
    g_af_gen++;
    pthread_mutex_unlock(&g_afmx);
    return 1;
}

/* ---- tags and document types (small ids probed from 1 upward; soft-deleted so ids stay) ---- */
typedef struct { const char *table; int otype; const char *use; } named_t; /* use: docs that carry it */
static const named_t TAGS = {"tags", 4, "instr(';'||tags||';',';'||?||';')>0"}; /* ? = the name */
static const named_t TYPES = {"doctypes", 5, "doctype=?"};                          /* ? = the id */

/* SQL text with the fixed table name of t put in for %s; values stay parameters */
static const char *tsql(char q[256], const named_t *t, const char *fmt)
{
    snprintf(q, 256, fmt, t->table);
    return q;
}

static uint32_t uses(const named_t *t, int32_t id, const char *name)
{
    char q[256];
    snprintf(q, sizeof q, "SELECT count(*) FROM docs WHERE deleted=0 AND %s", t->use);
    return t == &TAGS ? sql_int(0, q, "t", name) : sql_int(0, q, "i", id);
}

static int32_t named_add(const named_t *t, const char *name)
{
    db_lock();
    set_err(0, "");
    int32_t id = 0;
    char q[256];
    if (!db_require())
        id = 0;
    else if (!name || !*name)
        set_err(E_PARAM, "Der Name ist leer.");
    else if ((id = sql_int(0, tsql(q, t, "SELECT id FROM %s WHERE deleted=0 AND name=? COLLATE NOCASE"), "t", name))) {
        set_err(E_DUPLICATE, "%s ist bereits vorhanden.", name);
        id = -id;
    } else {
        char g[17];
        snprintf(g, sizeof g, "%08X%08X", now_sec(), rnd32());
        id = sql_int(0, tsql(q, t, "SELECT max(id) FROM %s"), "") + 1;
        if (sql_exec(tsql(q, t, "INSERT INTO %s(id,guid,name,mt) VALUES(?,?,?,?)"), "ittl", id, g, name, mtime_us()) != SQLITE_OK)
            id = 0;
        else history_add(t->otype, 0, id, name);
    }
    db_unlock();
    return id;
}

static char *named_get(const named_t *t, int32_t id, uint32_t *nCount, int slot)
{
    db_lock();
    char *r = NULL, q[256];
    if (!g_db || id > sql_int(0, tsql(q, t, "SELECT max(id) FROM %s"), "")) {
        *nCount = END_KEY; /* past the last id: the caller's loop ends */
    } else {
        char *name = sql_text(tsql(q, t, "SELECT name FROM %s WHERE id=? AND deleted=0"), "i", id);
        *nCount = name ? uses(t, id, name) : 0;
        if (name) r = tl_ret(slot, name);
        free(name);
    }
    db_unlock();
    return r;
}

static int32_t named_update(const named_t *t, int32_t id, const char *name)
{
    db_lock();
    set_err(0, "");
    int ok = db_require();
    char q[256], *old = ok ? sql_text(tsql(q, t, "SELECT name FROM %s WHERE id=? AND deleted=0"), "i", id) : NULL;
    if (ok && !old) { set_err(E_NOTFOUND, "Eintrag %d nicht gefunden.", id); ok = 0; }
    else if (ok && (!name || !*name)) { set_err(E_PARAM, "Der Name ist leer."); ok = 0; }
    else if (ok && sql_int(0, tsql(q, t, "SELECT count(*) FROM %s WHERE deleted=0 AND id<>? AND name=? COLLATE NOCASE"), "it", id,
                           name)) {
        set_err(E_DUPLICATE, "%s ist bereits vorhanden.", name);
        ok = 0;
    }
    if (ok) {
        sql_exec("BEGIN", "");
        sql_exec(tsql(q, t, "UPDATE %s SET name=?, mt=? WHERE id=?"), "tli", name, mtime_us(), id);
        if (t == &TAGS) { /* the documents carry tag names: rename them there too */
            snprintf(q, sizeof q, "SELECT key, tags FROM docs WHERE deleted=0 AND %s", t->use);
            sqlite3_stmt *st = sql_prep(q, "t", old);
            while (st && sqlite3_step(st) == SQLITE_ROW) {
                uint32_t key = sqlite3_column_int64(st, 0);
                char *tags = dupstr(col(st, 1)), *save = NULL;
                sbuf nt = {0};
                sb_add(&nt, "");
                for (char *p = strtok_r(tags, ";", &save); p; p = strtok_r(NULL, ";", &save)) {
                    if (nt.n) sb_add(&nt, ";");
                    sb_add(&nt, strcmp(p, old) == 0 ? name : p);
                }
                sql_exec("UPDATE docs SET tags=?, mt=? WHERE key=?", "tlu", nt.s, mtime_us(), key);
                ft_reindex(key);
                free(nt.s);
                free(tags);
            }
            sqlite3_finalize(st);
        }
        history_add(t->otype, 1, id, name);
        ok = sql_exec("COMMIT", "") == SQLITE_OK;
    }
    free(old);
    db_unlock();
    return ok;
}

static int32_t named_remove(const named_t *t, int32_t id)
{
    db_lock();
    set_err(0, "");
    int ok = db_require();
    char q[256], *name = ok ? sql_text(tsql(q, t, "SELECT name FROM %s WHERE id=? AND deleted=0"), "i", id) : NULL;
    if (ok && !name) { set_err(E_NOTFOUND, "Eintrag %d nicht gefunden.", id); ok = 0; }
    else if (ok && uses(t, id, name)) {
        set_err(E_CONNECTED, "Es gibt noch Dokumente, die damit verknüpft sind.");
        ok = 0;
    }
    if (ok) {
        ok = sql_exec(tsql(q, t, "UPDATE %s SET deleted=1, mt=? WHERE id=?"), "li", mtime_us(), id) == SQLITE_OK;
        history_add(t->otype, 2, id, name);
    }
    free(name);
    db_unlock();
    return ok;
}

EXPORT int32_t libAddTag(const char *Tag) { return named_add(&TAGS, Tag); }
EXPORT char *libGetTag(int32_t nTag, uint32_t *nCount) { return named_get(&TAGS, nTag, nCount, 17); }
EXPORT int32_t libUpdateTag(int32_t nTag, const char *Tag) { return named_update(&TAGS, nTag, Tag); }
EXPORT int32_t libRemoveTag(int32_t nTag) { return named_remove(&TAGS, nTag); }
EXPORT int32_t libAddDokuTyp(const char *s) { return named_add(&TYPES, s); }
EXPORT char *libGetDokuTyp(int32_t n, uint32_t *nCount) { return named_get(&TYPES, n, nCount, 18); }
EXPORT int32_t libUpdateDokuTyp(int32_t n, const char *s) { return named_update(&TYPES, n, s); }
EXPORT int32_t libRemoveDokuTyp(int32_t n) { return named_remove(&TYPES, n); }

EXPORT int32_t libGetTagByName(const char *Tag)
{
    db_lock();
    int32_t id = g_db ? sql_int(0, "SELECT id FROM tags WHERE deleted=0 AND name=? COLLATE NOCASE", "t", Tag) : 0;
    db_unlock();
    return id;
}

/* ---- in-queue: documents received (e.g. by mail) and not yet indexed ---- */
EXPORT uint32_t libInQueueAdd(void)
{
    db_lock();
    uint32_t key = 0;
    if (db_require()) {
        char g[17];
        key = new_key("queue");
        snprintf(g, sizeof g, "%08X%08X", now_sec(), rnd32());
        if (sql_exec("INSERT INTO queue(key,guid,ablage,opened,retry,user,device,mt) VALUES(?,?,?,0,0,?,?,?)", "ututtl", key, g,
                     now_sec(), g_user, g_device, mtime_us()) == SQLITE_OK)
            history_add(3, 0, key, "");
        else key = 0;
    }
    db_unlock();
    return key;
}

EXPORT char *libInQueueGet(uint32_t index, _ReturnInQueueRow *r)
{
    memset(r, 0, sizeof *r);
    db_lock();
    char *ret = NULL;
    sqlite3_stmt *st = g_db ? sql_prep("SELECT key,ablage,opened,retry,user,device FROM queue WHERE deleted=0"
                                       " ORDER BY ablage, key LIMIT 1 OFFSET ?", "u", index) : NULL;
    if (st && sqlite3_step(st) == SQLITE_ROW) {
        sbuf b = {0};
        r->AccessKey = sqlite3_column_int64(st, 0);
        r->AblageDateTime = sqlite3_column_int64(st, 1);
        r->OpenDateTime = sqlite3_column_int64(st, 2);
        r->RetryDateTime = sqlite3_column_int64(st, 3);
        r->nLenUser = sb_field(&b, col(st, 4));
        sb_add(&b, col(st, 5));
        ret = tl_ret(19, b.s);
        free(b.s);
    }
    sqlite3_finalize(st);
    db_unlock();
    return ret;
}

EXPORT char *libInQueueOpen(uint32_t AccessKey)
{
    db_lock();
    char *r = NULL;
    if (db_require() && sql_exec("UPDATE queue SET opened=?, user=?, device=?, mt=? WHERE key=? AND deleted=0", "uttlu", now_sec(),
                                 g_user, g_device, mtime_us(), AccessKey) == SQLITE_OK && sqlite3_changes(g_db) > 0) {
        char q[32];
        snprintf(q, sizeof q, "Q%08X.DAT", AccessKey);
        g_q_open = AccessKey;
        g_q_target = 0;
        history_add(3, 1, AccessKey, "open");
        r = tl_ret(20, q);
    }
    db_unlock();
    return r;
}

EXPORT int32_t libInQueueRemove(uint32_t AccessKey)
{
    db_lock();
    int ok = db_require() && sql_exec("UPDATE queue SET deleted=1, mt=? WHERE key=? AND deleted=0", "lu", mtime_us(),
                                      AccessKey) == SQLITE_OK && sqlite3_changes(g_db) > 0;
    if (ok) {
        uint32_t target = AccessKey == g_q_open ? g_q_target : 0; /* 0: delete the job, else move it to that document */
        char q[32];
        snprintf(q, sizeof q, "Q%08X.DAT", AccessKey);
        history_add(3, 2, AccessKey, "");
        if (meta_int("cloud_provider", 0) != 0) cache_file("queueCloudUploadCache", q, ".REO", &target, 4);
        if (AccessKey == g_q_open) g_q_open = g_q_target = 0;
    } else if (g_db)
        set_err(E_NOTFOUND, "Queue-Eintrag %u nicht gefunden", AccessKey);
    db_unlock();
    return ok;
}

EXPORT int32_t libInQueueSetRetry(uint32_t AccessKey, uint32_t RetryDateTime)
{
    db_lock();
    int ok = db_require() && sql_exec("UPDATE queue SET retry=?, mt=? WHERE key=? AND deleted=0", "ulu", RetryDateTime,
                                      mtime_us(), AccessKey) == SQLITE_OK && sqlite3_changes(g_db) > 0;
    db_unlock();
    return ok;
}
