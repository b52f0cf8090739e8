/* Stand-in for the Microsoft Access ODBC driver, over SQLite (libsqlite3).
 * Registered with unixODBC as "Microsoft Access Driver (*.mdb)"; opens the file named by Dbq=
 * as a SQLite database and runs the program's SQL, bridging #m/d/yyyy# date literals,
 * DateDiff('m', a, b) and Now(). Columns are reported with the Access type names. */
#define _GNU_SOURCE
#include <sql.h>
#include <sqlext.h>
#include <sqlite3.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef struct { char state[6]; char msg[512]; int set; } Diag;
typedef struct { Diag d; sqlite3 *db; } Dbc;
typedef struct {
    Diag d; Dbc *dbc; sqlite3_stmt *st;
    int prefetched, ncols, *types, col, done; SQLLEN offset;
} Stmt;

/* Access type names, their ODBC types and column sizes; the index is what Stmt.types holds. */
enum { T_BINARY, T_DATETIME, T_SMALLINT, T_BYTE, T_REAL, T_INTEGER, T_VARCHAR, T_DOUBLE };
static const struct { const char *name; SQLSMALLINT type; SQLLEN size; } TYPES[] = {
    {"LONGBINARY", SQL_LONGVARBINARY, 1073741823}, {"DATETIME", SQL_TYPE_TIMESTAMP, 19},
    {"SMALLINT", SQL_SMALLINT, 5}, {"BYTE", SQL_TINYINT, 3}, {"REAL", SQL_REAL, 7},
    {"INTEGER", SQL_INTEGER, 10}, {"VARCHAR", SQL_VARCHAR, 255}, {"DOUBLE", SQL_DOUBLE, 15}};

static SQLRETURN fail(Diag *d, const char *state, const char *msg)
{
    snprintf(d->state, sizeof d->state, "%s", state);
    snprintf(d->msg, sizeof d->msg, "[Access stand-in] %s", msg);
    d->set = 1;
    return SQL_ERROR;
}

static SQLSMALLINT put_str(const char *s, SQLPOINTER buf, SQLLEN len)
{
    if (buf && len > 0)
        snprintf((char *)buf, len, "%s", s);
    return (SQLSMALLINT)strlen(s);
}

/* DateDiff('m', a, b): the month boundaries crossed from a to b, as Access counts them. */
static void datediff(sqlite3_context *c, int n, sqlite3_value **v)
{
    int y1, m1, y2, m2;
    const char *unit = (const char *)sqlite3_value_text(v[0]);
    const char *a = (const char *)sqlite3_value_text(v[1]);
    const char *b = (const char *)sqlite3_value_text(v[2]);
    if (!unit || strcasecmp(unit, "m") != 0) {
        sqlite3_result_error(c, "DateDiff: only the interval 'm' is supported", -1);
    } else if (a && b && sscanf(a, "%d-%d", &y1, &m1) == 2 && sscanf(b, "%d-%d", &y2, &m2) == 2) {
        sqlite3_result_int(c, (y2 - y1) * 12 + m2 - m1);
    } else {
        sqlite3_result_null(c);
    }
}

static void now(sqlite3_context *c, int n, sqlite3_value **v)
{
    char buf[20];
    time_t t = time(NULL);
    strftime(buf, sizeof buf, "%Y-%m-%d %H:%M:%S", localtime(&t));
    sqlite3_result_text(c, buf, -1, SQLITE_TRANSIENT);
}

/* Copies sql, turning each #m/d/yyyy# outside string literals into 'yyyy-mm-dd 00:00:00'. */
static char *translate(const char *sql)
{
    char *out = malloc(strlen(sql) * 2 + 1), *o = out, quote = 0;
    int m, d, y, used;
    for (const char *p = sql; *p; p++) {
        if (quote) {
            if (*p == quote) quote = 0;
        } else if (*p == '\'' || *p == '"') {
            quote = *p;
        } else if (*p == '#' && sscanf(p, "#%d/%d/%d#%n", &m, &d, &y, &used) == 3 && used > 0) {
            o += sprintf(o, "'%04d-%02d-%02d 00:00:00'", y, m, d);
            p += used - 1;
            continue;
        }
        *o++ = *p;
    }
    *o = 0;
    return out;
}

/* UTF-8 to UTF-16 (SQLWCHAR), for SQL_C_WCHAR; *bytes gets the length in bytes. */
static SQLWCHAR *to_utf16(const unsigned char *p, SQLLEN n, SQLLEN *bytes)
{
    SQLWCHAR *out = malloc((n + 1) * sizeof(SQLWCHAR)), *o = out;
    for (SQLLEN i = 0; i < n;) {
        unsigned c = p[i], extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (i++; extra-- && i < n; i++)
            c = c << 6 | (p[i] & 0x3F);
        if (c > 0xFFFF) {
            *o++ = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        *o++ = c;
    }
    *bytes = (o - out) * sizeof(SQLWCHAR);
    return out;
}

static int column_type(sqlite3_stmt *st, int i)
{
    const char *decl = sqlite3_column_decltype(st, i);
    if (!decl) {
        switch (sqlite3_column_type(st, i)) {
        case SQLITE_INTEGER: return T_INTEGER;
        case SQLITE_FLOAT: return T_DOUBLE;
        case SQLITE_BLOB: return T_BINARY;
        default: return T_VARCHAR;
        }
    }
    if (strcasestr(decl, "BINARY") || strcasestr(decl, "BLOB")) return T_BINARY;
    if (strcasestr(decl, "DATE") || strcasestr(decl, "TIME")) return T_DATETIME;
    if (strcasestr(decl, "SMALLINT")) return T_SMALLINT;
    if (strcasestr(decl, "BYTE")) return T_BYTE;
    if (strcasestr(decl, "REAL") || strcasestr(decl, "FLOAT")) return T_REAL;
    if (strcasestr(decl, "DOUBLE")) return T_DOUBLE;
    if (strcasestr(decl, "INT")) return T_INTEGER;
    return T_VARCHAR;
}

static void close_cursor(Stmt *s)
{
    sqlite3_finalize(s->st);
    free(s->types);
    s->st = NULL;
    s->types = NULL;
    s->ncols = s->prefetched = 0;
}

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE in, SQLHANDLE *out)
{
    if (type == SQL_HANDLE_STMT) {
        Stmt *s = calloc(1, sizeof(Stmt));
        s->dbc = (Dbc *)in;
        *out = s;
    } else if (type == SQL_HANDLE_DBC) {
        *out = calloc(1, sizeof(Dbc));
    } else if (type == SQL_HANDLE_ENV) {
        *out = calloc(1, sizeof(Diag));
    } else {
        return SQL_ERROR;
    }
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT type, SQLHANDLE h)
{
    if (type == SQL_HANDLE_STMT)
        close_cursor((Stmt *)h);
    else if (type == SQL_HANDLE_DBC && ((Dbc *)h)->db)
        sqlite3_close_v2(((Dbc *)h)->db);
    free(h);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV h, SQLINTEGER attr, SQLPOINTER v, SQLINTEGER len) { return SQL_SUCCESS; }
SQLRETURN SQL_API SQLSetConnectAttr(SQLHDBC h, SQLINTEGER attr, SQLPOINTER v, SQLINTEGER len) { return SQL_SUCCESS; }
SQLRETURN SQL_API SQLSetStmtAttr(SQLHSTMT h, SQLINTEGER attr, SQLPOINTER v, SQLINTEGER len) { return SQL_SUCCESS; }
SQLRETURN SQL_API SQLMoreResults(SQLHSTMT h) { return SQL_NO_DATA; }

SQLRETURN SQL_API SQLGetInfo(SQLHDBC h, SQLUSMALLINT type, SQLPOINTER buf, SQLSMALLINT len, SQLSMALLINT *outlen)
{
    Dbc *c = h;
    if (type != SQL_DRIVER_ODBC_VER)
        return fail(&c->d, "HY096", "information type not supported");
    SQLSMALLINT n = put_str("03.00", buf, len);
    if (outlen) *outlen = n;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDriverConnect(SQLHDBC h, SQLHWND w, SQLCHAR *in, SQLSMALLINT inlen, SQLCHAR *out,
                                   SQLSMALLINT outmax, SQLSMALLINT *outlen, SQLUSMALLINT completion)
{
    Dbc *c = h;
    char conn[1024], file[400] = "", msg[450];
    snprintf(conn, sizeof conn, "%.*s", inlen == SQL_NTS ? (int)strlen((char *)in) : inlen, (char *)in);
    c->d.set = 0;
    for (char *p = strtok(conn, ";"); p; p = strtok(NULL, ";"))
        if (strncasecmp(p, "DBQ=", 4) == 0)
            snprintf(file, sizeof file, "%s", p + 4);
    if (sqlite3_open_v2(file, &c->db, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK) {
        snprintf(msg, sizeof msg, "Could not find file '%s'.", file);
        sqlite3_close_v2(c->db);
        c->db = NULL;
        return fail(&c->d, "08001", msg);
    }
    sqlite3_create_function(c->db, "DateDiff", 3, SQLITE_UTF8, NULL, datediff, NULL, NULL);
    sqlite3_create_function(c->db, "Now", 0, SQLITE_UTF8, NULL, now, NULL, NULL);
    SQLSMALLINT n = put_str((char *)in, out, outmax);
    if (outlen) *outlen = n;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDisconnect(SQLHDBC h)
{
    Dbc *c = h;
    sqlite3_close_v2(c->db);
    c->db = NULL;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT h, SQLCHAR *text, SQLINTEGER len)
{
    Stmt *s = h;
    char *raw = len == SQL_NTS ? strdup((char *)text) : strndup((char *)text, len);
    char *sql = translate(raw);
    int rc;
    free(raw);
    s->d.set = 0;
    close_cursor(s);
    rc = sqlite3_prepare_v2(s->dbc->db, sql, -1, &s->st, NULL);
    free(sql);
    if (rc == SQLITE_OK)
        rc = sqlite3_step(s->st);
    if (rc != SQLITE_ROW && rc != SQLITE_DONE) {
        SQLRETURN r = fail(&s->d, "42000", sqlite3_errmsg(s->dbc->db));
        close_cursor(s);
        return r;
    }
    /* The first row is read now, so that computed columns get a type from their value. */
    s->prefetched = rc == SQLITE_ROW ? 1 : -1;
    s->ncols = sqlite3_column_count(s->st);
    s->types = calloc(s->ncols + 1, sizeof(int));
    for (int i = 0; i < s->ncols; i++)
        s->types[i] = column_type(s->st, i);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLNumResultCols(SQLHSTMT h, SQLSMALLINT *n)
{
    *n = ((Stmt *)h)->ncols;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLRowCount(SQLHSTMT h, SQLLEN *n)
{
    Stmt *s = h;
    *n = s->ncols ? -1 : sqlite3_changes(s->dbc->db);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFetch(SQLHSTMT h)
{
    Stmt *s = h;
    int rc;
    s->d.set = 0;
    s->col = -1;
    if (!s->st || s->prefetched < 0)
        return SQL_NO_DATA;
    if (s->prefetched) {
        s->prefetched = 0;
        return SQL_SUCCESS;
    }
    rc = sqlite3_step(s->st);
    if (rc == SQLITE_ROW)
        return SQL_SUCCESS;
    if (rc == SQLITE_DONE) {
        s->prefetched = -1;
        return SQL_NO_DATA;
    }
    return fail(&s->d, "HY000", sqlite3_errmsg(s->dbc->db));
}

SQLRETURN SQL_API SQLFreeStmt(SQLHSTMT h, SQLUSMALLINT option)
{
    if (option == SQL_DROP)
        return SQLFreeHandle(SQL_HANDLE_STMT, h);
    if (option == SQL_CLOSE)
        close_cursor((Stmt *)h);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLColAttribute(SQLHSTMT h, SQLUSMALLINT col, SQLUSMALLINT field, SQLPOINTER buf,
                                  SQLSMALLINT len, SQLSMALLINT *outlen, SQLLEN *num)
{
    Stmt *s = h;
    const char *str = NULL;
    SQLLEN n = 0;
    if (col < 1 || col > s->ncols)
        return fail(&s->d, "07009", "invalid column number");
    int t = s->types[col - 1];
    switch (field) {
    case SQL_DESC_NAME:
        str = sqlite3_column_name(s->st, col - 1); break;
    case SQL_DESC_TYPE_NAME:
        str = TYPES[t].name; break;
    case SQL_DESC_CONCISE_TYPE:
        n = TYPES[t].type; break;
    case SQL_DESC_OCTET_LENGTH: case SQL_COLUMN_PRECISION:
        n = TYPES[t].size; break;
    case SQL_DESC_NULLABLE:
        n = SQL_NULLABLE; break;
    case SQL_DESC_UPDATABLE:
        n = SQL_ATTR_READWRITE_UNKNOWN; break;
    }
    if (str) {
        SQLSMALLINT l = put_str(str, buf, len);
        if (outlen) *outlen = l;
    } else if (num) {
        *num = n;
    }
    return SQL_SUCCESS;
}

/* Reads column col of the current row as the C type asked for. Text and bytes come in parts
 * when the buffer is short; after the last part one SQL_NO_DATA, and the next call starts over. */
SQLRETURN SQL_API SQLGetData(SQLHSTMT h, SQLUSMALLINT col, SQLSMALLINT ctype, SQLPOINTER buf,
                             SQLLEN len, SQLLEN *ind)
{
    Stmt *s = h;
    int i = col - 1;
    s->d.set = 0;
    if (!s->st || col < 1 || col > s->ncols)
        return fail(&s->d, "07009", "invalid column number");
    if (i != s->col) {
        s->col = i;
        s->offset = 0;
        s->done = 0;
    }
    if (sqlite3_column_type(s->st, i) == SQLITE_NULL) {
        *ind = SQL_NULL_DATA;
        return SQL_SUCCESS;
    }
    switch (ctype) {
    case SQL_C_SLONG:
        *(SQLINTEGER *)buf = sqlite3_column_int(s->st, i); *ind = sizeof(SQLINTEGER); return SQL_SUCCESS;
    case SQL_C_SSHORT:
        *(SQLSMALLINT *)buf = sqlite3_column_int(s->st, i); *ind = sizeof(SQLSMALLINT); return SQL_SUCCESS;
    case SQL_C_FLOAT:
        *(SQLREAL *)buf = sqlite3_column_double(s->st, i); *ind = sizeof(SQLREAL); return SQL_SUCCESS;
    case SQL_C_DOUBLE:
        *(SQLDOUBLE *)buf = sqlite3_column_double(s->st, i); *ind = sizeof(SQLDOUBLE); return SQL_SUCCESS;
    case SQL_C_TYPE_TIMESTAMP: {
        SQL_TIMESTAMP_STRUCT *ts = buf;
        int y = 0, mo = 0, d = 0, hh = 0, mi = 0, ss = 0;
        if (sscanf((const char *)sqlite3_column_text(s->st, i), "%d-%d-%d %d:%d:%d", &y, &mo, &d, &hh, &mi, &ss) < 3)
            return fail(&s->d, "22018", "value is not a date");
        memset(ts, 0, sizeof *ts);
        ts->year = y; ts->month = mo; ts->day = d; ts->hour = hh; ts->minute = mi; ts->second = ss;
        *ind = sizeof *ts;
        return SQL_SUCCESS;
    }
    case SQL_C_CHAR: case SQL_C_WCHAR: case SQL_C_BINARY: {
        /* term: the size of the terminating NUL that text gets; wide text is UTF-16. */
        int term = ctype == SQL_C_CHAR ? 1 : ctype == SQL_C_WCHAR ? 2 : 0;
        const unsigned char *v = ctype == SQL_C_BINARY ? sqlite3_column_blob(s->st, i) : sqlite3_column_text(s->st, i);
        SQLLEN total = sqlite3_column_bytes(s->st, i);
        SQLWCHAR *wide = NULL;
        if (s->done) {
            s->offset = s->done = 0;
            return SQL_NO_DATA;
        }
        if (ctype == SQL_C_WCHAR) {
            wide = to_utf16(v, total, &total);
            v = (const unsigned char *)wide;
        }
        SQLLEN left = total - s->offset, room = term == 2 ? (len - 2) & ~1 : len - term;
        SQLLEN part = left < room ? left : (room > 0 ? room : 0);
        if (buf) {
            memcpy(buf, v + s->offset, part);
            if (term && len >= term) memset((char *)buf + part, 0, term);
        }
        free(wide);
        *ind = left;
        s->offset += part;
        if (s->offset < total) {
            snprintf(s->d.state, sizeof s->d.state, "01004");
            snprintf(s->d.msg, sizeof s->d.msg, "[Access stand-in] String data, right truncated");
            s->d.set = 1;
            return SQL_SUCCESS_WITH_INFO;
        }
        s->done = 1;
        return SQL_SUCCESS;
    }
    }
    return fail(&s->d, "HY003", "C type not supported");
}

static Diag *diag_of(SQLSMALLINT type, SQLHANDLE h)
{
    return type == SQL_HANDLE_STMT ? &((Stmt *)h)->d : type == SQL_HANDLE_DBC ? &((Dbc *)h)->d : (Diag *)h;
}

SQLRETURN SQL_API SQLGetDiagRec(SQLSMALLINT type, SQLHANDLE h, SQLSMALLINT rec, SQLCHAR *state,
                                SQLINTEGER *native, SQLCHAR *msg, SQLSMALLINT len, SQLSMALLINT *outlen)
{
    Diag *d = diag_of(type, h);
    if (rec != 1 || !d->set)
        return SQL_NO_DATA;
    if (state) put_str(d->state, state, 6);
    if (native) *native = 0;
    SQLSMALLINT n = put_str(d->msg, msg, len);
    if (outlen) *outlen = n;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetDiagField(SQLSMALLINT type, SQLHANDLE h, SQLSMALLINT rec, SQLSMALLINT field,
                                  SQLPOINTER info, SQLSMALLINT len, SQLSMALLINT *outlen)
{
    Diag *d = diag_of(type, h);
    const char *str = NULL;
    if (field == SQL_DIAG_NUMBER) {
        *(SQLINTEGER *)info = d->set;
        return SQL_SUCCESS;
    }
    if (rec != 1 || !d->set)
        return SQL_NO_DATA;
    switch (field) {
    case SQL_DIAG_SQLSTATE: str = d->state; break;
    case SQL_DIAG_MESSAGE_TEXT: str = d->msg; break;
    case SQL_DIAG_CLASS_ORIGIN: case SQL_DIAG_SUBCLASS_ORIGIN: str = "ODBC 3.0"; break;
    case SQL_DIAG_CONNECTION_NAME: case SQL_DIAG_SERVER_NAME: str = ""; break;
    case SQL_DIAG_NATIVE: *(SQLINTEGER *)info = 0; return SQL_SUCCESS;
    default: return SQL_ERROR;
    }
    SQLSMALLINT n = put_str(str, info, len);
    if (outlen) *outlen = n;
    return SQL_SUCCESS;
}
