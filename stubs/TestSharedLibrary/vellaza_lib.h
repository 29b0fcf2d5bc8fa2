/* Stand-in for the native library TestSharedLibrary.Win32.dll that CysaTia/DatabaseMapper.cs and
 * CysaTia/Scanner.cs P/Invoke. Storage is SQLite (database/MainDB.dat, database/FulltextDB.dat).
 * This header holds every layout exchanged with C#; each struct must stay field by field equal to
 * its twin in src/LibFunctions/NativeStructs.cs (_ReturnAdressRow: DatabaseManager.AdressRow.cs); sequential,
 * natural alignment, no bool/char.
 * ABI: BOOL = int32_t, texts UTF-8, packed-text lengths in UTF-16 units. */
#ifndef VELLAZA_LIB_H
#define VELLAZA_LIB_H
#include <stdint.h>
#include <stddef.h>
#include <sqlite3.h>

#define EXPORT __attribute__((visibility("default")))
#define END_KEY UINT32_MAX

typedef struct {
    uint32_t AccessKey, AccessKeyPartner, Date, AblageDateTime;
    int64_t Betrag;
    uint16_t DocType, Flags, nRows;
    uint16_t nLenPartnerName, nLenPartnerOrt, nLenBez, nLenTags;
} _ReturnDataRow;

typedef struct {
    uint32_t AccessKey;
    uint16_t Type;
    uint32_t AnlageDateTime;
    uint16_t nLenName1, nLenName2, nLenName3, nLenLand, nLenPLZ, nLenOrt, nLenStrasse,
             nLenEmail, nLenTelefon, nLenKundenNr, nLenBankverbindung, nLenWebSite;
} _ReturnAdressRow;

typedef struct {
    int32_t nPage, nPages, nAdressDetails, nRechnNrDetails, nDatumDetails, nBetragDetails,
            nTemplateDetails, nStatus;
    uint16_t nLenRechnNr, nLenVerwendungsZweck, nLenEmpfaenger, nLenTemplateDetails;
} _ReturnAnalyzeData;

typedef struct { uint32_t AccessKey; uint16_t nLenName; } _ReturnAdressAutoFillRow;

typedef struct {
    uint32_t m_AccessKey, m_Sequenz, m_AnlageDateTime;
    uint16_t m_objectType, m_changeType, m_nLenUser, m_nLenDevice;
} _ReturnHistoryRow;

typedef struct { uint32_t m_AccessKey, m_DateTime; uint16_t m_nLenTitle; } _ReturnNotificationRow;

typedef struct {
    uint32_t AccessKey, AblageDateTime, OpenDateTime, RetryDateTime;
    int32_t nLenUser;
} _ReturnInQueueRow;

typedef struct { uint32_t ID; uint16_t Type, nLenURL; } _ReturnDynContentItem;

typedef struct {
    uint32_t m_tLastSync, m_tLastSyncUpdate, m_nkBImage, m_nkBStamps, m_nkBVolltexteDB, m_nkBDB,
             m_tLastStore, m_nDocs;
    uint16_t m_nDocsLocal, m_nStamps, m_nToLoad, m_nToUpload;
} _StatusData;

typedef struct {
    uint8_t bAppDataSD;
    uint16_t DokumenteLocalApp, DokumenteLocalPublic, StartMode, SyncMode;
    uint32_t SyncTimeIntervall;
    uint8_t bUploadNurBeiWLAN, bOCRAktiv;
    uint16_t BlitzMode;
    uint8_t bAutomatischAusloesen;
    uint16_t JPG_Quality, StampHeight, StampWidth, MaxResultSet;
    uint8_t CameraAPI, EinfuegenModus;
    uint16_t MaxLetzeDokumente;
    uint8_t bDesktopVersionAvailible, Analytics, PasswordStore;
    uint16_t LockTimeout;
    int32_t AppVersion;
    uint8_t LockMode;
    uint32_t PDFFormatTeilen, PDFFormatStorePublic, ExchangeFormat;
    int32_t BelegLeser;
} _DeviceConfig;

typedef struct {
    uint16_t width, height, mAspectRatioWidth, mAspectRatioHeight;
    int16_t ColorMode;
    uint16_t AufloesungDPI, Quelle;
    int16_t Helligkeit, Kontrast;
    uint16_t DocType, JPG_Quality;
    uint8_t BlitzMode, EmptyPageDetection;
} _CaptureTemplate;

typedef void (*cb_search_autofill_ready_t)(const char *pTexte);
typedef void (*cb_data_analyzer_ready_t)(const char *pTexte, _ReturnDataRow row, _ReturnAdressRow adr,
                                         _ReturnAnalyzeData ana); /* structs by value */
typedef int32_t (*cb_read_ocr_ausschnitt_t)(const char *sFilename);
typedef void (*cb_sent_to_appcenter_t)(uint32_t typ, const char *className, const char *errMsg);
typedef void (*cb_appcenter_event_t)(const char *sEvent, uint32_t value);
typedef void (*cb_page_scanned_t)(uint32_t nPage);

/* error codes of libDBGetLastError (DatabaseManager.enError) */
enum { E_OK = 0, E_FILEIO = 1, E_NOTFOUND = 4, E_DUPLICATE = 5, E_NOTVALID = 7, E_PARAM = 8,
       E_CRYPTO = 11, E_PASSWORD = 12, E_VOLLTEXT = 16, E_NEWFORMAT = 21, E_CONNECTED = 23 };

/* ---- internal helpers shared by the .c files (core.c) ---- */
#define DB_FORMAT 1
extern sqlite3 *g_db;              /* MainDB.dat with FulltextDB.dat attached as "ft"; NULL when closed */
extern char g_app_path[1024], g_data_path[1024], g_device[256], g_user[256];
extern uint8_t g_key[32];          /* derived key of the open database */
extern uint32_t g_version;         /* app version from libOpenTrace */
extern cb_search_autofill_ready_t g_cb_autofill;
extern cb_data_analyzer_ready_t g_cb_analyzer;

void db_lock(void);
void db_unlock(void);
void set_err(uint32_t code, const char *fmt, ...);
void trace(int level, const char *fmt, ...);
char *norm_path(const char *p);            /* malloc'd copy, '\\' -> '/' */
void mkdirs(const char *path);             /* mkdir -p */
char *tl_ret(int slot, const char *s);     /* copy into a thread-local buffer owned by the library */
char *dupstr(const char *s);               /* malloc'd copy (C# frees with FreeHGlobal) */
uint16_t u16len(const char *s);            /* length in UTF-16 units */
uint32_t now_sec(void);
uint32_t rnd32(void);
void sha256(const void *data, size_t len, uint8_t out[32]);
void derive_key(const char *pw_or_hash, uint8_t key[32]);  /* accepts a password or a libGenHash text */
void key_verifier(const uint8_t key[32], const char *salt_hex, char out_hex[65]);
void hex(const uint8_t *b, size_t n, char *out);

typedef struct { char *s; size_t n, cap; } sbuf;
void sb_add(sbuf *b, const char *s);
void sb_printf(sbuf *b, const char *fmt, ...);
uint16_t sb_field(sbuf *b, const char *s);  /* append, return its UTF-16 length */

/* sqlite helpers (db.c). Values never go into the SQL text: they are bound to its parameters (? or ?NNN).
 * types has one code per value, in parameter order: t text (const char *, NULL binds NULL), i int32,
 * u uint32, l int64 (int64_t); "" for none. In a statement list (sql_exec) every statement binds its
 * parameters 1..n from the same values. SQL text may only be pieced together from fixed fragments. */
typedef struct { char t; int64_t i; char *s; } sql_val;
typedef struct { sql_val *v; int n, cap; } sql_args;  /* values collected for a dynamic WHERE; {0} = empty */
void sa_text(sql_args *a, const char *s);   /* copies s */
void sa_int(sql_args *a, int64_t i);
void sa_free(sql_args *a);
int sql_exec_a(const char *sql, const sql_args *a);
sqlite3_stmt *sql_prep_a(const char *sql, const sql_args *a);
int sql_exec(const char *sql, const char *types, ...);  /* returns SQLITE_OK */
sqlite3_stmt *sql_prep(const char *sql, const char *types, ...);
int64_t sql_int(int64_t dflt, const char *sql, const char *types, ...);
char *sql_text(const char *sql, const char *types, ...); /* malloc'd first column of first row or NULL */
char *meta_get(const char *k);              /* malloc'd or NULL */
void meta_set(const char *k, const char *v);
int64_t meta_int(const char *k, int64_t dflt);
void meta_set_int(const char *k, int64_t v);
const char *col(sqlite3_stmt *st, int i);   /* column text, never NULL */
void history_add(int otype, int ctype, uint32_t key, const char *data);
int db_require(void);                       /* FALSE + error if no database is open */
uint32_t new_key(const char *table);
void ft_reindex(uint32_t key);              /* words of title, tags, partner and page text */
void ocr_page_file(uint32_t page, char *out, size_t n);
char *ocr_page_words(uint32_t page);        /* malloc'd text of the page words, NULL if none */
int32_t iban_ok(const char *iban);
uint16_t cfg_maxresult(void);     /* MaxResultSet of the stored device configuration, 0 = no limit */
int64_t mtime_us(void);            /* strictly increasing change stamp for merges */
void search_reset(void);
int search_push(uint32_t key);
void doc_row(uint32_t key, _ReturnDataRow *row, sbuf *txt, int *found);
#endif
