/* Stand-in for TestSharedLibrary.Win32.dll: IBAN check, the document analyser (only what the page's
 * OCR words plainly give: a date, an amount, an IBAN), the scanner (a device: none is found here)
 * and the PDF index reader (no embedded index format exists, so nothing is read). */
#define _GNU_SOURCE
#include "vellaza_lib.h"
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* ---- IBAN: ISO 13616 length per country, ISO 7064 mod 97 ---- */
static const char IBAN_LEN[] =
    "AD24AE23AL28AT20AZ28BA20BE16BG22BH22BR29BY28CH21CR22CY28CZ24DE22DK18DO28EE20EG29ES24FI18FO18FR27GB22GE22"
    "GI23GL18GR27GT28HR21HU28IE22IL23IQ23IS26IT27JO30KW30KZ20LB28LC32LI21LT20LU20LV21MC27MD24ME22MK19MR27MT31"
    "MU30NL18NO15PK24PL28PS29PT25QA29RO24RS22SA24SC31SE24SI19SK24SM27ST25SV28TL23TN24TR26UA29VA22VG24XK20";

int32_t iban_ok(const char *in)
{
    char s[40];
    size_t n = 0;
    for (const char *p = in; p && *p; p++) {
        if (*p == ' ' || *p == '-') continue;
        if (!isalnum((unsigned char)*p) || n >= 34) return 0;
        s[n++] = (char)toupper((unsigned char)*p);
    }
    s[n] = 0;
    if (n < 15 || !isalpha((unsigned char)s[0]) || !isalpha((unsigned char)s[1]) || !isdigit((unsigned char)s[2]) ||
        !isdigit((unsigned char)s[3]))
        return 0;
    size_t want = 0;
    for (const char *c = IBAN_LEN; *c; c += 4)
        if (c[0] == s[0] && c[1] == s[1]) want = (size_t)((c[2] - '0') * 10 + (c[3] - '0'));
    if (want != n) return 0;
    unsigned rem = 0;
    for (size_t i = 0; i < n; i++) {
        char c = s[(i + 4) % n];
        unsigned v = isdigit((unsigned char)c) ? (unsigned)(c - '0') : (unsigned)(c - 'A' + 10);
        rem = (v >= 10 ? rem * 100 + v : rem * 10 + v) % 97;
    }
    return rem == 1;
}

EXPORT int32_t libCheckIBAN(const char *iban) { return iban_ok(iban); }

/* ---- analyser ---- */
typedef struct { uint32_t date; int64_t betrag; int has_betrag, betrag_kw; char iban[64]; } found_t;

static void trim_punct(char *w)
{
    size_t l = strlen(w);
    while (l && strchr(".,:;)\"'", w[l - 1])) w[--l] = 0;
    while (*w && strchr("(\"'", *w)) memmove(w, w + 1, strlen(w));
}

static uint32_t parse_date(const char *w)
{
    unsigned d, m, y;
    char rest;
    if (sscanf(w, "%2u.%2u.%4u%c", &d, &m, &y, &rest) == 3 || sscanf(w, "%2u/%2u/%4u%c", &d, &m, &y, &rest) == 3) {
        const char *last = strrchr(w, strchr(w, '/') ? '/' : '.') + 1;
        if (strlen(last) == 2) y += 2000;
        else if (strlen(last) != 4) return 0;
    } else if (sscanf(w, "%4u-%2u-%2u%c", &y, &m, &d, &rest) != 3 || strlen(w) != 10)
        return 0;
    static const unsigned mdays[] = {31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};
    if (y < 1900 || y > 2199 || m < 1 || m > 12 || d < 1 || d > mdays[m - 1]) return 0;
    if (m == 2 && d == 29 && !(y % 4 == 0 && (y % 100 != 0 || y % 400 == 0))) return 0;
    return y * 10000 + m * 100 + d;
}

/* 1.234,56 / 1234,56 / 1234.56 / 12,50€ -> hundredths */
static int parse_amount(const char *in, int64_t *out)
{
    char w[128];
    snprintf(w, sizeof w, "%s", in);
    size_t l = strlen(w);
    if (l >= 3 && strcmp(w + l - 3, "\xE2\x82\xAC") == 0) w[l -= 3] = 0; /* € */
    if (l >= 3 && strcasecmp(w + l - 3, "EUR") == 0) w[l -= 3] = 0;
    const char *p = w;
    int neg = *p == '-';
    if (neg) p++;
    l = strlen(p);
    if (l < 4 || (p[l - 3] != ',' && p[l - 3] != '.') || !isdigit((unsigned char)p[l - 1]) || !isdigit((unsigned char)p[l - 2]))
        return 0;
    char sep = p[l - 3], group = sep == ',' ? '.' : ',';
    int64_t v = 0;
    int digits = 0;
    for (size_t i = 0; i < l - 3; i++) {
        if (isdigit((unsigned char)p[i])) { v = v * 10 + (p[i] - '0'); digits++; }
        else if (p[i] != group) return 0;
    }
    if (!digits || digits > 12) return 0;
    *out = (neg ? -1 : 1) * (v * 100 + (p[l - 2] - '0') * 10 + (p[l - 1] - '0'));
    return 1;
}

static void analyse_text(const char *text, found_t *f)
{
    char *copy = dupstr(text), *save = NULL, *tok[4096];
    int n = 0;
    for (char *t = strtok_r(copy, " \t\r\n", &save); t && n < 4096; t = strtok_r(NULL, " \t\r\n", &save)) tok[n++] = t;
    int kw_at = -100;
    for (int i = 0; i < n; i++) {
        char w[128];
        snprintf(w, sizeof w, "%s", tok[i]);
        trim_punct(w);
        if (strcasestr(w, "summe") || strcasestr(w, "gesamt") || strcasestr(w, "betrag") || strcasestr(w, "total")) kw_at = i;
        uint32_t d;
        int64_t a;
        if (!f->date && (d = parse_date(w))) f->date = d;
        else if (parse_amount(w, &a)) {
            int kw = i - kw_at <= 3;
            if (!f->has_betrag || (kw && !f->betrag_kw) || (kw == f->betrag_kw && !f->betrag_kw && a > f->betrag)) {
                f->betrag = a;
                f->betrag_kw = kw;
                f->has_betrag = 1;
            }
        }
        if (!f->iban[0] && isalpha((unsigned char)w[0]) && isalpha((unsigned char)w[1]) && isdigit((unsigned char)w[2]) &&
            isdigit((unsigned char)w[3])) {
            char cand[64] = "";
            for (int j = i; j < n && strlen(cand) + strlen(tok[j]) <= 34; j++) {
                strcat(cand, tok[j]);
                if (iban_ok(cand)) { snprintf(f->iban, sizeof f->iban, "%s", cand); break; }
            }
        }
    }
    free(copy);
}

/* the callback/return layout: address block (12 fields), document block (4), 4 analyser texts */
static char *result_text(const found_t *f, _ReturnDataRow *row, _ReturnAdressRow *adr, _ReturnAnalyzeData *ana)
{
    memset(row, 0, sizeof *row);
    memset(adr, 0, sizeof *adr);
    adr->AccessKey = END_KEY; /* no stored partner is claimed: a new address at most */
    ana->nDatumDetails = f->date != 0;
    ana->nBetragDetails = f->has_betrag;
    ana->nAdressDetails = f->iban[0] != 0;
    ana->nRechnNrDetails = ana->nTemplateDetails = 0;
    ana->nLenRechnNr = ana->nLenVerwendungsZweck = ana->nLenEmpfaenger = ana->nLenTemplateDetails = 0;
    if (!f->date && !f->has_betrag && !f->iban[0]) return NULL;
    row->Date = f->date;
    row->Betrag = f->has_betrag ? f->betrag : 0;
    row->DocType = 8; /* no type is read from the page: the program's default type for new documents */
    adr->nLenBankverbindung = u16len(f->iban);
    return dupstr(f->iban); /* every other field is empty */
}

static pthread_mutex_t g_anmx = PTHREAD_MUTEX_INITIALIZER;
static uint32_t g_an_queue[256], g_an_n, g_an_max_page;
static int g_an_running;
static unsigned g_an_gen;
static found_t g_an_found;

static uint32_t page_count(void)
{
    char d[1200];
    snprintf(d, sizeof d, "%s/aktDokuPages", g_data_path);
    DIR *dir = opendir(d);
    struct dirent *e;
    uint32_t n = 0, p;
    while (dir && (e = readdir(dir)))
        if (sscanf(e->d_name, "OrgImage_%u.jpg", &p) == 1) n++;
    if (dir) closedir(dir);
    return n;
}

static void *an_thread(void *arg)
{
    (void)arg;
    for (;;) {
        pthread_mutex_lock(&g_anmx);
        if (!g_an_n) { g_an_running = 0; pthread_mutex_unlock(&g_anmx); return NULL; }
        uint32_t page = g_an_queue[0];
        memmove(g_an_queue, g_an_queue + 1, --g_an_n * sizeof *g_an_queue);
        unsigned gen = g_an_gen;
        pthread_mutex_unlock(&g_anmx);

        char *words = ocr_page_words(page);
        uint32_t pages = page_count();
        pthread_mutex_lock(&g_anmx);
        if (words) analyse_text(words, &g_an_found);
        found_t f = g_an_found;
        if (pages < g_an_max_page) pages = g_an_max_page;
        int last = g_an_n == 0;
        pthread_mutex_unlock(&g_anmx);
        free(words);

        _ReturnDataRow row;
        _ReturnAdressRow adr;
        _ReturnAnalyzeData ana;
        memset(&ana, 0, sizeof ana);
        char *text = result_text(&f, &row, &adr, &ana);
        ana.nPage = (int32_t)page;
        ana.nPages = (int32_t)pages;
        ana.nStatus = (last ? 2 : 0) | (last && page >= pages ? 1 : 0);
        pthread_mutex_lock(&g_anmx);
        int current = gen == g_an_gen;
        pthread_mutex_unlock(&g_anmx);
        if (current && g_cb_analyzer) g_cb_analyzer(text, row, adr, ana);
        free(text);
    }
}

EXPORT int32_t libStartAnalyzePages(uint32_t nPage)
{
    if (nPage == 0) return 0;
    pthread_mutex_lock(&g_anmx);
    if (nPage == 1) { memset(&g_an_found, 0, sizeof g_an_found); g_an_max_page = 0; } /* a new document starts */
    if (nPage > g_an_max_page) g_an_max_page = nPage;
    int ok = g_an_n < 256;
    if (ok) g_an_queue[g_an_n++] = nPage;
    if (ok && !g_an_running) {
        pthread_t t;
        g_an_running = pthread_create(&t, NULL, an_thread, NULL) == 0;
        if (g_an_running) pthread_detach(t);
        ok = g_an_running;
    }
    pthread_mutex_unlock(&g_anmx);
    return ok;
}

EXPORT int32_t libStopAnalyzePages(void)
{
    pthread_mutex_lock(&g_anmx);
    g_an_n = 0;
    g_an_gen++;
    pthread_mutex_unlock(&g_anmx);
    return 1;
}

/* synchronous analysis of a stored document from the page text kept in FulltextDB.dat */
EXPORT char *libAnalyzeDoc(uint32_t AccessKey, _ReturnDataRow *row, _ReturnAdressRow *adr, _ReturnAnalyzeData *ana)
{
    found_t f;
    memset(&f, 0, sizeof f);
    memset(ana, 0, sizeof *ana);
    db_lock();
    char *txt = g_db ? sql_text("SELECT txt FROM ft.pages WHERE key=?", "u", AccessKey) : NULL;
    db_unlock();
    if (txt) analyse_text(txt, &f);
    free(txt);
    char *t = result_text(&f, row, adr, ana);
    row->AccessKey = AccessKey;
    ana->nPage = ana->nPages = 1;
    ana->nStatus = 3;
    char *r = t ? tl_ret(23, t) : NULL;
    free(t);
    return r;
}

/* ---- PDF index data: the app's PDF writer embeds none, so there is nothing to read ---- */
EXPORT char *libLoadVellazaPDF(const uint8_t *data, int32_t size, _ReturnDataRow *row, _ReturnAdressRow *adr, _ReturnAdressRow *sender)
{
    (void)data; (void)size;
    memset(row, 0, sizeof *row);
    memset(adr, 0, sizeof *adr);
    memset(sender, 0, sizeof *sender);
    row->AccessKey = adr->AccessKey = sender->AccessKey = END_KEY;
    return NULL;
}

EXPORT char *libReadVellazaPDFInfo(const char *sFilename, _ReturnDataRow *row, uint32_t mode)
{
    (void)sFilename; (void)mode;
    memset(row, 0, sizeof *row);
    row->AccessKey = END_KEY;
    return NULL;
}

/* ---- scanner: a device; this stand-in finds none and says so (WIA_S_NO_DEVICE_AVAILABLE) ---- */
#define NO_SCANNER 0x80210015u
static cb_page_scanned_t g_cb_page;
static uint32_t g_scan_err;

EXPORT void libSetCallbackPageScanned(cb_page_scanned_t fn) { g_cb_page = fn; }
EXPORT int32_t libAnzScannerDevices(uint32_t *pError) { *pError = g_scan_err = NO_SCANNER; return 0; }
EXPORT char *libScannerDeviceName(int32_t nIdx) { (void)nIdx; return NULL; }
EXPORT int32_t libScannerOpen(const char *sScanner, uint32_t *pError) { (void)sScanner; *pError = g_scan_err = NO_SCANNER; return 0; }
EXPORT int32_t libScannerClose(void) { return 1; }
EXPORT int32_t libOptimizeTemplate(uint32_t Id, _CaptureTemplate *t, const char *sName) { (void)Id; (void)t; (void)sName; return 1; }
EXPORT int32_t libScanStapel(_CaptureTemplate *t, int32_t *pnScannedPages, uint32_t *pError)
{
    (void)t;
    *pnScannedPages = 0;
    *pError = g_scan_err = NO_SCANNER;
    return 0;
}
EXPORT void libStopScanStapel(void) {}
EXPORT int32_t libScannerGetQuellen(const uint8_t **p, int32_t *n) { *p = NULL; *n = 0; return 0; }
EXPORT int32_t libScannerGetPapierformate(const uint8_t **p, int32_t *n) { *p = NULL; *n = 0; return 0; }
EXPORT int32_t libScannerGetDPI(const int32_t **p, int32_t *n) { *p = NULL; *n = 0; return 0; }
EXPORT char *libScannerGetLastError(uint32_t *nLastError)
{
    *nLastError = g_scan_err;
    return g_scan_err ? tl_ret(24, "Kein Scanner gefunden.") : NULL;
}
EXPORT void libRemoveEmptyPages(void) {}
