/* Stand-in for TestSharedLibrary.Win32.dll: the address book (partners; key 0 is the own address). */
#define _GNU_SOURCE
#include "vellaza_lib.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FIELDS "name1,name2,name3,land,plz,ort,strasse,email,telefon,kundennr,bank,website"
#define SET_FIELDS "name1=?1,name2=?2,name3=?3,land=?4,plz=?5,ort=?6,strasse=?7,email=?8,telefon=?9,kundennr=?10,bank=?11,website=?12"
static const char *F[12] = {"name1", "name2", "name3", "land", "plz", "ort", "strasse", "email", "telefon", "kundennr", "bank", "website"};

static uint32_t *g_list, g_list_n, g_list_pos;   /* libAdressSearch cursor */
static uint32_t *g_auto, g_auto_n, g_auto_pos;   /* libAdressAutofill cursor */

static void fill(uint32_t **l, uint32_t *n, uint32_t *pos, sqlite3_stmt *st)
{
    free(*l);
    *l = NULL;
    *n = *pos = 0;
    uint32_t cap = 0;
    while (st && sqlite3_step(st) == SQLITE_ROW) {
        if (*n == cap) *l = realloc(*l, (cap = cap ? cap * 2 : 64) * sizeof **l);
        (*l)[(*n)++] = sqlite3_column_int64(st, 0);
    }
    sqlite3_finalize(st);
}

/* row + text Name1 ... Bankverbindung, Website; library-owned text */
static char *addr_row(uint32_t key, _ReturnAdressRow *r, int slot)
{
    sqlite3_stmt *st = sql_prep("SELECT key,type,anlage," FIELDS " FROM addr WHERE key=? AND deleted=0", "u", key);
    char *ret = NULL;
    if (st && sqlite3_step(st) == SQLITE_ROW) {
        sbuf b = {0};
        uint16_t *len[12] = {&r->nLenName1, &r->nLenName2, &r->nLenName3, &r->nLenLand, &r->nLenPLZ, &r->nLenOrt,
                             &r->nLenStrasse, &r->nLenEmail, &r->nLenTelefon, &r->nLenKundenNr, &r->nLenBankverbindung,
                             &r->nLenWebSite};
        sb_add(&b, "");
        r->AccessKey = sqlite3_column_int64(st, 0);
        r->Type = sqlite3_column_int(st, 1);
        r->AnlageDateTime = sqlite3_column_int64(st, 2);
        for (int i = 0; i < 12; i++) *len[i] = sb_field(&b, col(st, 3 + i));
        ret = tl_ret(slot, b.s);
        free(b.s);
    }
    sqlite3_finalize(st);
    return ret;
}

/* the 12 texts as values ?1..?12 (NULL stored as ""), then the given numbers */
static void field_args(sql_args *a, const char *const v[12], int n, const int64_t *more)
{
    for (int i = 0; i < 12; i++) sa_text(a, v[i] ? v[i] : "");
    for (int i = 0; i < n; i++) sa_int(a, more[i]);
}

EXPORT uint32_t libAdressAddRow(uint16_t Type, const char *n1, const char *n2, const char *n3, const char *land,
                                const char *plz, const char *ort, const char *str, const char *mail, const char *tel,
                                const char *kd, const char *bank, const char *web)
{
    const char *const v[12] = {n1, n2, n3, land, plz, ort, str, mail, tel, kd, bank, web};
    db_lock();
    uint32_t key = 0;
    if (db_require()) {
        char g[17];
        sql_args a = {0};
        key = new_key("addr");
        snprintf(g, sizeof g, "%08X%08X", now_sec(), rnd32());
        field_args(&a, v, 4, (int64_t[]){key, Type, now_sec(), mtime_us()});
        sa_text(&a, g);
        if (sql_exec_a("INSERT INTO addr(" FIELDS ",key,type,anlage,mt,guid) VALUES(?1,?2,?3,?4,?5,?6,?7,?8,?9,?10,?11,?12,"
                       "?13,?14,?15,?16,?17)", &a) == SQLITE_OK)
            history_add(2, 0, key, n1);
        else key = 0;
        sa_free(&a);
    }
    db_unlock();
    return key;
}

EXPORT int32_t libAdressUpdate(uint32_t AccessKey, uint16_t Type, const char *n1, const char *n2, const char *n3,
                               const char *land, const char *plz, const char *ort, const char *str, const char *mail,
                               const char *tel, const char *kd, const char *bank, const char *web)
{
    const char *const v[12] = {n1, n2, n3, land, plz, ort, str, mail, tel, kd, bank, web};
    db_lock();
    int ok = db_require();
    if (ok && AccessKey == 0) /* the own address exists once, with the same guid on every device */
        sql_exec("INSERT OR IGNORE INTO addr(key,guid,type,anlage,mt) VALUES(0,'OWNADDRESS',?,?,0)", "iu", Type, now_sec());
    if (ok) {
        sql_args a = {0};
        field_args(&a, v, 3, (int64_t[]){Type, mtime_us(), AccessKey});
        ok = sql_exec_a("UPDATE addr SET " SET_FIELDS ", type=?13, deleted=0, mt=?14 WHERE key=?15 AND (deleted=0 OR key=0)",
                        &a) == SQLITE_OK && sqlite3_changes(g_db) > 0;
        sa_free(&a);
        if (ok) {
            history_add(2, 1, AccessKey, n1);
            sqlite3_stmt *st = sql_prep("SELECT key FROM docs WHERE partner=? AND deleted=0", "u", AccessKey);
            while (st && sqlite3_step(st) == SQLITE_ROW) ft_reindex((uint32_t)sqlite3_column_int64(st, 0));
            sqlite3_finalize(st);
        } else set_err(E_NOTFOUND, "Adresse %u nicht gefunden", AccessKey);
    }
    db_unlock();
    return ok;
}

EXPORT char *libAdressGet(uint32_t AccessKey, _ReturnAdressRow *r)
{
    memset(r, 0, sizeof *r);
    db_lock();
    char *ret = g_db ? addr_row(AccessKey, r, 21) : NULL;
    if (!ret && AccessKey == 0 && g_db) ret = tl_ret(21, ""); /* own address, still empty: key 0, empty texts */
    else if (!ret) r->AccessKey = END_KEY;                    /* unknown: C# gets null */
    db_unlock();
    return ret;
}

EXPORT int32_t libAdressDelete(uint32_t AccessKey)
{
    db_lock();
    set_err(0, "");
    int ok = db_require();
    if (ok && !sql_int(0, "SELECT count(*) FROM addr WHERE key=? AND deleted=0", "u", AccessKey)) {
        set_err(E_NOTFOUND, "Adresse %u nicht gefunden", AccessKey);
        ok = 0;
    } else if (ok && sql_int(0, "SELECT count(*) FROM docs WHERE partner=? AND deleted=0", "u", AccessKey)) {
        set_err(E_CONNECTED, "Es gibt noch Dokumente, die mit dieser Adresse verknüpft sind.");
        ok = 0;
    }
    if (ok) {
        ok = sql_exec("UPDATE addr SET deleted=1, mt=? WHERE key=?", "lu", mtime_us(), AccessKey) == SQLITE_OK;
        history_add(2, 2, AccessKey, "");
    }
    db_unlock();
    return ok;
}

EXPORT int32_t libAdressSearch(uint32_t AnlageDatumVon, uint32_t AnlageDatumBis, uint16_t Type, const char *sName,
                               const char *sLand, const char *sPLZ, const char *sOrt, const char *sStrasse, const char *sEmail,
                               const char *sTelefon, const char *sKundenNr, const char *sBankverbindung, const char *sWebsite)
{
    const char *v[12] = {sName, NULL, NULL, sLand, sPLZ, sOrt, sStrasse, sEmail, sTelefon, sKundenNr, sBankverbindung, sWebsite};
    sbuf w = {0};
    sql_args a = {0};
    sb_add(&w, "SELECT key FROM addr WHERE deleted=0");
    if (AnlageDatumVon) { sb_add(&w, " AND anlage>=?"); sa_int(&a, AnlageDatumVon); }
    if (AnlageDatumBis) { sb_add(&w, " AND anlage<=?"); sa_int(&a, AnlageDatumBis); }
    if (Type) { sb_add(&w, " AND type=?"); sa_int(&a, Type); }
    for (int i = 0; i < 12; i++) {
        if (!v[i] || !*v[i]) continue;
        if (i == 0) sb_add(&w, " AND instr(lower(name1||' '||name2||' '||name3),lower(?))>0");
        else sb_printf(&w, " AND instr(lower(%s),lower(?))>0", F[i]); /* column name from the fixed list */
        sa_text(&a, v[i]);
    }
    sb_add(&w, " ORDER BY name1, key");
    db_lock();
    int32_t n = 0;
    if (db_require()) {
        fill(&g_list, &g_list_n, &g_list_pos, sql_prep_a(w.s, &a));
        n = g_list_n;
    }
    db_unlock();
    free(w.s);
    sa_free(&a);
    return n;
}

EXPORT char *libAdressFetchNext(_ReturnAdressRow *r)
{
    memset(r, 0, sizeof *r);
    db_lock();
    char *ret = NULL;
    while (g_db && !ret && g_list_pos < g_list_n) ret = addr_row(g_list[g_list_pos++], r, 22);
    db_unlock();
    if (!ret) { memset(r, 0, sizeof *r); r->AccessKey = END_KEY; }
    return ret;
}

EXPORT int32_t libAdressAutofill(const char *sBezeichung)
{
    db_lock();
    int32_t n = 0;
    if (db_require()) {
        fill(&g_auto, &g_auto_n, &g_auto_pos,
             sql_prep("SELECT key FROM addr WHERE deleted=0 AND key<>0 AND instr(lower(name1||' '||name2),lower(?1))>0"
                      " ORDER BY instr(lower(name1),lower(?1))<>1, name1 LIMIT 50", "t", sBezeichung));
        n = g_auto_n;
    }
    db_unlock();
    return n;
}

EXPORT char *libAdressFetchNextAutoFill(_ReturnAdressAutoFillRow *r)
{
    memset(r, 0, sizeof *r);
    r->AccessKey = END_KEY;
    db_lock();
    char *ret = NULL;
    while (g_db && !ret && g_auto_pos < g_auto_n) {
        uint32_t key = g_auto[g_auto_pos++];
        sqlite3_stmt *st = sql_prep("SELECT name1, ort FROM addr WHERE key=? AND deleted=0", "u", key);
        if (st && sqlite3_step(st) == SQLITE_ROW) {
            sbuf b = {0};
            r->AccessKey = key;
            r->nLenName = sb_field(&b, col(st, 0));
            sb_add(&b, col(st, 1));
            ret = b.s; /* malloc'd: C# frees it */
        }
        sqlite3_finalize(st);
    }
    db_unlock();
    return ret;
}
