/*
 * Stand-in for the device side of InTheHand.AdoceNet, not the device's own code: one library that
 * answers for adocewrapper.dll (the flat C layer over ADOCE's COM objects and the device's database),
 * coredll.dll (the Windows CE kernel) and oleaut32.dll, as shared/STANDIN.md describes. SQLite does
 * the database work on a file; this file only translates the calls. Only the functions that the
 * library calls are here.
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <sqlite3.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>

/* HRESULTs: OLE DB's and ADO's own codes. */
#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define DB_E_ERRORSINCOMMAND ((int)0x80040E14)
#define DB_E_DELETEDROW ((int)0x80040E23)
#define AD_E_INVALIDARGUMENT ((int)0x800A0BB9)
#define AD_E_NOCURRENTRECORD ((int)0x800A0BCD)
#define AD_E_FEATURENOTAVAILABLE ((int)0x800A0CB3)
#define AD_E_ITEMNOTFOUND ((int)0x800A0CC1)
#define AD_E_OBJECTCLOSED ((int)0x800A0E78)
#define AD_E_OBJECTOPEN ((int)0x800A0E79)

/* VARENUM values. */
#define VT_EMPTY 0
#define VT_NULL 1
#define VT_I2 2
#define VT_I4 3
#define VT_R8 5
#define VT_DATE 7
#define VT_BSTR 8
#define VT_BOOL 11
#define VT_UI1 17
#define VT_UI2 18
#define VT_UI4 19
#define VT_ARRAY 0x2000

/* The file that stands for the device's object store: what an empty connection string opens. */
#define OBJECT_STORE "adoce-objectstore.db"

/* The Error source that every recorded error names. */
#define ERROR_SOURCE "adocewrapper stand-in (SQLite)"

/* A VARIANT of a 32-bit device: 16 bytes, the type at offset 0, the value at offset 8. */
typedef struct
{
	uint16_t vt;
	uint16_t reserved[3];
	union
	{
		int16_t i2;
		int32_t i4;
		uint16_t ui2;
		uint32_t ui4;
		double r8;
		uint32_t ptr;
	} u;
} VARIANT;

/* A one-dimension SAFEARRAY of a 32-bit device: 24 bytes. */
typedef struct
{
	uint16_t cDims;
	uint16_t fFeatures;
	uint32_t cbElements;
	uint32_t cLocks;
	uint32_t pvData;
	uint32_t cElements;
	int32_t lLbound;
} SAFEARRAY;

/*
 * Low memory: the library reads the pointers inside a VARIANT as Int32, so everything that
 * LocalAlloc hands out lies in one region mapped below 2 GB. Each block has a header with its size
 * class and a tag; freed blocks go onto a list of their class.
 */
typedef struct block
{
	uint32_t size_class;
	uint32_t tag;
	struct block *next;
} block;

#define LOW_SIZE ((size_t)256 << 20)
#define TAG_SAFEARRAY 0x53414652

static pthread_mutex_t low_lock = PTHREAD_MUTEX_INITIALIZER;
static char *low_base;
static char *low_top;
static block *low_free[32];

static void *low_alloc(size_t bytes, uint32_t tag)
{
	block *b = NULL;
	uint32_t size_class = 5;
	uintptr_t at;
	while (((size_t)1 << size_class) < bytes + sizeof(block))
	{
		size_class++;
	}
	pthread_mutex_lock(&low_lock);
	/* Maps the region once, at the first free address from 256 MB on. */
	for (at = 0x10000000; low_base == NULL && at < 0x70000000; at += 0x10000000)
	{
		void *p = mmap((void *)at, LOW_SIZE, PROT_READ | PROT_WRITE,
				MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if (p == (void *)at)
		{
			low_base = low_top = p;
		}
		else if (p != MAP_FAILED)
		{
			munmap(p, LOW_SIZE);
		}
	}
	if (size_class < 32 && low_free[size_class] != NULL)
	{
		b = low_free[size_class];
		low_free[size_class] = b->next;
	}
	else if (size_class < 32 && low_base != NULL && low_top + ((size_t)1 << size_class) <= low_base + LOW_SIZE)
	{
		b = (block *)low_top;
		low_top += (size_t)1 << size_class;
	}
	pthread_mutex_unlock(&low_lock);
	if (b == NULL)
	{
		return NULL;
	}
	b->size_class = size_class;
	b->tag = tag;
	return b + 1;
}

/* The tag of a block that LocalAlloc handed out, or 0 for any other pointer. */
static uint32_t low_tag(void *p)
{
	if (low_base == NULL || (char *)p < low_base + sizeof(block) || (char *)p >= low_top)
	{
		return 0;
	}
	return ((block *)p - 1)->tag;
}

void *LocalAlloc(uint32_t flags, uint32_t bytes)
{
	void *p = low_alloc(bytes, 0);
	/* LMEM_ZEROINIT */
	if (p != NULL && (flags & 0x40))
	{
		memset(p, 0, bytes);
	}
	return p;
}

void *LocalFree(void *p)
{
	block *b = (block *)p - 1;
	if (p != NULL)
	{
		pthread_mutex_lock(&low_lock);
		b->tag = 0;
		b->next = low_free[b->size_class];
		low_free[b->size_class] = b;
		pthread_mutex_unlock(&low_lock);
	}
	return NULL;
}

/* A BSTR: a 4-byte byte count, the UTF-16 text, then a NUL; the pointer is to the text. */
static uint32_t bstr_alloc(const void *text, int bytes)
{
	uint32_t *p = low_alloc(bytes + 6, 0);
	p[0] = bytes;
	memcpy(p + 1, text, bytes);
	memset((char *)(p + 1) + bytes, 0, 2);
	return (uint32_t)(uintptr_t)(p + 1);
}

void SysFreeString(uint16_t *bstr)
{
	if (bstr != NULL)
	{
		LocalFree((uint32_t *)bstr - 1);
	}
}

int VariantInit(VARIANT *var)
{
	var->vt = VT_EMPTY;
	return S_OK;
}

/* Frees a BSTR and the SAFEARRAYs that this library made (the tag tells them), then empties var. */
int VariantClear(VARIANT *var)
{
	void *p = (void *)(uintptr_t)var->u.ptr;
	if (var->vt == VT_BSTR)
	{
		SysFreeString(p);
	}
	else if (var->vt == (VT_ARRAY | VT_UI1) && low_tag(p) == TAG_SAFEARRAY)
	{
		LocalFree(p);
	}
	var->vt = VT_EMPTY;
	return S_OK;
}

/*
 * A scratch database in memory, on which one-value SELECTs turn values from one form into another:
 * UTF-8 into UTF-16, OLE dates into SQLite's date text and back.
 */
static sqlite3 *scratch_db;

static sqlite3_stmt *scratch(const char *sql)
{
	sqlite3_stmt *st = NULL;
	pthread_mutex_lock(&low_lock);
	if (scratch_db == NULL)
	{
		sqlite3_open(":memory:", &scratch_db);
	}
	pthread_mutex_unlock(&low_lock);
	sqlite3_prepare_v2(scratch_db, sql, -1, &st, NULL);
	return st;
}

/* Steps a statement once and returns a copy of its first column, or NULL when it gives no row. */
static sqlite3_value *first_value(sqlite3_stmt *st)
{
	sqlite3_value *v = NULL;
	if (sqlite3_step(st) == SQLITE_ROW)
	{
		v = sqlite3_value_dup(sqlite3_column_value(st, 0));
	}
	sqlite3_finalize(st);
	return v;
}

static uint32_t value_bstr(sqlite3_value *v)
{
	const void *text = sqlite3_value_text16(v);
	return bstr_alloc(text != NULL ? text : "", sqlite3_value_bytes16(v));
}

/* Hands back a UTF-8 string as a new BSTR. */
static int put_bstr(void **out, const char *s)
{
	sqlite3_stmt *st = scratch("SELECT ?");
	sqlite3_value *v;
	sqlite3_bind_text(st, 1, s != NULL ? s : "", -1, SQLITE_TRANSIENT);
	v = first_value(st);
	*out = (void *)(uintptr_t)value_bstr(v);
	sqlite3_value_free(v);
	return S_OK;
}

/* Reference-counted objects, given back with ReleaseCOMPtr; finalizer threads release them too. */
enum
{
	KIND_CONNECTION,
	KIND_RECORDSET,
	KIND_FIELDS,
	KIND_FIELD,
	KIND_ERRORS,
	KIND_ERROR
};

typedef struct obj
{
	int refs;
	int kind;
	void (*destroy)(struct obj *);
} obj;

static void *obj_new(size_t size, int kind, void (*destroy)(obj *))
{
	obj *o = calloc(1, size);
	o->refs = 1;
	o->kind = kind;
	o->destroy = destroy;
	return o;
}

static void *obj_ref(void *p)
{
	__atomic_add_fetch(&((obj *)p)->refs, 1, __ATOMIC_SEQ_CST);
	return p;
}

int ReleaseCOMPtr(void *p)
{
	obj *o = p;
	if (o != NULL && __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST) == 0)
	{
		o->destroy(o);
		free(o);
	}
	return S_OK;
}

/* The file that a connection string names after "Source=", or the object store's. */
static const char *source_path(const char *cs)
{
	const char *s = cs != NULL ? strstr(cs, "Source=") : NULL;
	return s != NULL && s[7] != '\0' ? s + 7 : OBJECT_STORE;
}

static int db_open(const char *cs, sqlite3 **db)
{
	int rc = sqlite3_open_v2(source_path(cs), db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, NULL);
	sqlite3_busy_timeout(*db, 2000);
	return rc;
}

/* Errors: the provider's error of a connection's last failure. */
typedef struct
{
	obj o;
	int number;
	int native;
	char *description;
} error;

typedef struct
{
	obj o;
	error *item;
} errors;

static void error_destroy(obj *o)
{
	free(((error *)o)->description);
}

static void errors_destroy(obj *o)
{
	ReleaseCOMPtr(((errors *)o)->item);
}

int Errors_get_Item(errors *e, int index, void **out)
{
	if (index != 0 || e->item == NULL)
	{
		return AD_E_ITEMNOTFOUND;
	}
	*out = obj_ref(e->item);
	return S_OK;
}

int Errors_Clear(errors *e)
{
	ReleaseCOMPtr(e->item);
	e->item = NULL;
	return S_OK;
}

int Error_get_Description(error *e, void **out)
{
	return put_bstr(out, e->description);
}

int Error_get_Number(error *e, int *out)
{
	*out = e->number;
	return S_OK;
}

int Error_get_NativeError(error *e, int *out)
{
	*out = e->native;
	return S_OK;
}

int Error_get_Source(error *e, void **out)
{
	return put_bstr(out, ERROR_SOURCE);
}

/* Connection */
typedef struct
{
	obj o;
	char *cs;
	sqlite3 *db;
	errors *errs;
} connection;

static void connection_destroy(obj *o)
{
	connection *c = (connection *)o;
	sqlite3_close_v2(c->db);
	free(c->cs);
	ReleaseCOMPtr(c->errs);
}

/* Records the error of a failure on the connection, in place of the last one, and returns hr. */
static int connection_fail(connection *c, int hr, int native, const char *message)
{
	error *e = obj_new(sizeof(error), KIND_ERROR, error_destroy);
	e->number = hr;
	e->native = native;
	e->description = strdup(message);
	ReleaseCOMPtr(c->errs->item);
	c->errs->item = e;
	return hr;
}

int _Connection_Create(void **out)
{
	connection *c = obj_new(sizeof(connection), KIND_CONNECTION, connection_destroy);
	c->cs = strdup("");
	c->errs = obj_new(sizeof(errors), KIND_ERRORS, errors_destroy);
	*out = c;
	return S_OK;
}

int _Connection_get_ConnectionString(connection *c, void **out)
{
	return put_bstr(out, c->cs);
}

int _Connection_put_ConnectionString(connection *c, const char *cs)
{
	free(c->cs);
	c->cs = strdup(cs != NULL ? cs : "");
	return S_OK;
}

/* Opens the file that cs names, or that the ConnectionString property names when cs is empty. */
int _Connection_Open(connection *c, const char *cs)
{
	int rc;
	if (c->db != NULL)
	{
		return AD_E_OBJECTOPEN;
	}
	if (cs != NULL && cs[0] != '\0')
	{
		_Connection_put_ConnectionString(c, cs);
	}
	rc = db_open(c->cs, &c->db);
	if (rc != SQLITE_OK)
	{
		connection_fail(c, E_FAIL, rc, sqlite3_errmsg(c->db));
		sqlite3_close_v2(c->db);
		c->db = NULL;
		return E_FAIL;
	}
	return S_OK;
}

int _Connection_Close(connection *c)
{
	if (c->db == NULL)
	{
		return AD_E_OBJECTCLOSED;
	}
	sqlite3_close_v2(c->db);
	c->db = NULL;
	return S_OK;
}

int _Connection_get_State(connection *c, int *out)
{
	*out = c->db != NULL;
	return S_OK;
}

int _Connection_get_Version(connection *c, void **out)
{
	return put_bstr(out, sqlite3_libversion());
}

int _Connection_get_Errors(connection *c, void **out)
{
	*out = obj_ref(c->errs);
	return S_OK;
}

/*
 * Recordset: its rows are read at Open. Each row keeps a key: the table's rowid where the rows can
 * be changed, else its place in the order read. pos is 0 before the first row, 1..nrows on a row
 * and nrows + 1 after the last.
 */
typedef struct
{
	sqlite3_int64 key;
	sqlite3_value *v[];
} row;

typedef struct
{
	char *name;
	char *origin;
	int type;
	int size;
	int notnull;
} column;

typedef struct
{
	obj o;
	char *source;
	char *cs;
	char *table;
	sqlite3 *db;
	int state;
	int lock;
	int options;
	int page_size;
	int ncols;
	int nrows;
	int pos;
	int deleted;
	int edit;
	column *cols;
	row **rows;
	sqlite3_value **pending;
} recordset;

/* ADO's DataTypeEnum for a column's declared type, by its first word; 0 where none fits. */
static const struct
{
	const char *prefix;
	int type;
} declared_types[] =
{
	{ "UNSIGNED SMALLINT", 18 }, { "UNSIGNED INT", 19 }, { "SMALLINT", 2 }, { "INT", 3 },
	{ "FLOAT", 5 }, { "DOUBLE", 5 }, { "REAL", 5 }, { "DATE", 7 }, { "BIT", 11 }, { "BOOLEAN", 11 },
	{ "VARCHAR", 202 }, { "NVARCHAR", 202 }, { "CHAR", 202 }, { "NCHAR", 202 }, { "TEXT", 203 },
	{ "NTEXT", 203 }, { "MEMO", 203 }, { "VARBINARY", 204 }, { "IMAGE", 205 }, { "BLOB", 205 }
};

static void column_read(column *c, sqlite3_stmt *st, int i)
{
	const char *decl = sqlite3_column_decltype(st, i);
	const char *origin = sqlite3_column_origin_name(st, i);
	const char *table = sqlite3_column_table_name(st, i);
	size_t k;
	c->name = strdup(sqlite3_column_name(st, i));
	c->origin = origin != NULL ? strdup(origin) : NULL;
	for (k = 0; decl != NULL && c->type == 0 && k < sizeof(declared_types) / sizeof(declared_types[0]); k++)
	{
		if (strncasecmp(decl, declared_types[k].prefix, strlen(declared_types[k].prefix)) == 0)
		{
			c->type = declared_types[k].type;
			c->size = strchr(decl, '(') != NULL ? atoi(strchr(decl, '(') + 1) : 0;
		}
	}
	if (origin != NULL && table != NULL)
	{
		sqlite3_table_column_metadata(sqlite3_db_handle(st), sqlite3_column_database_name(st, i),
				table, origin, NULL, NULL, &c->notnull, NULL, NULL);
	}
}

/* Reads the row that st stands on; with a rowid first (skip 1) that is its key. */
static row *row_read(recordset *r, sqlite3_stmt *st, int skip)
{
	row *w = malloc(sizeof(row) + r->ncols * sizeof(sqlite3_value *));
	int i;
	w->key = skip ? sqlite3_column_int64(st, 0) : r->nrows + 1;
	for (i = 0; i < r->ncols; i++)
	{
		w->v[i] = sqlite3_value_dup(sqlite3_column_value(st, i + skip));
	}
	return w;
}

static void recordset_append(recordset *r, row *w)
{
	r->rows = realloc(r->rows, (r->nrows + 1) * sizeof(row *));
	r->rows[r->nrows++] = w;
}

/* Reads the columns and every row of st. */
static int recordset_fill(recordset *r, sqlite3_stmt *st, int skip)
{
	int i, rc;
	r->ncols = sqlite3_column_count(st) - skip;
	r->cols = calloc(r->ncols, sizeof(column));
	for (i = 0; i < r->ncols; i++)
	{
		column_read(&r->cols[i], st, i + skip);
	}
	while ((rc = sqlite3_step(st)) == SQLITE_ROW)
	{
		recordset_append(r, row_read(r, st, skip));
	}
	r->pos = r->nrows > 0;
	return rc == SQLITE_DONE ? SQLITE_OK : rc;
}

static void row_free(recordset *r, row *w)
{
	int i;
	for (i = 0; i < r->ncols; i++)
	{
		sqlite3_value_free(w->v[i]);
	}
	free(w);
}

static void pending_free(recordset *r)
{
	int i;
	for (i = 0; r->pending != NULL && i < r->ncols; i++)
	{
		sqlite3_value_free(r->pending[i]);
	}
	free(r->pending);
	r->pending = NULL;
}

/* Drops what Open read; source, connection string, lock type and page size stay. */
static void recordset_clear(recordset *r)
{
	int i;
	pending_free(r);
	for (i = 0; i < r->nrows; i++)
	{
		row_free(r, r->rows[i]);
	}
	for (i = 0; i < r->ncols; i++)
	{
		free(r->cols[i].name);
		free(r->cols[i].origin);
	}
	free(r->rows);
	free(r->cols);
	free(r->table);
	sqlite3_close_v2(r->db);
	r->rows = NULL;
	r->cols = NULL;
	r->table = NULL;
	r->db = NULL;
	r->state = r->ncols = r->nrows = r->pos = r->deleted = r->edit = 0;
}

static void recordset_destroy(obj *o)
{
	recordset *r = (recordset *)o;
	recordset_clear(r);
	free(r->source);
	free(r->cs);
}

static recordset *recordset_new(void)
{
	recordset *r = obj_new(sizeof(recordset), KIND_RECORDSET, recordset_destroy);
	r->lock = 1;
	r->page_size = 10;
	return r;
}

int _Recordset_Create(void **out)
{
	*out = recordset_new();
	return S_OK;
}

/* Runs one statement; one that gives columns hands back an open, read-only recordset. */
int _Connection_Execute(connection *c, const char *sql, void **out)
{
	sqlite3_stmt *st = NULL;
	recordset *r;
	int rc;
	*out = NULL;
	if (c->db == NULL)
	{
		return AD_E_OBJECTCLOSED;
	}
	rc = sqlite3_prepare_v2(c->db, sql, -1, &st, NULL);
	if (rc == SQLITE_OK && sqlite3_column_count(st) == 0)
	{
		rc = sqlite3_step(st);
		rc = rc == SQLITE_DONE ? SQLITE_OK : rc;
	}
	else if (rc == SQLITE_OK)
	{
		r = recordset_new();
		r->source = strdup(sql);
		r->cs = strdup(c->cs);
		r->state = 1;
		rc = recordset_fill(r, st, 0);
		if (rc == SQLITE_OK)
		{
			*out = r;
		}
		else
		{
			ReleaseCOMPtr(r);
		}
	}
	if (rc != SQLITE_OK)
	{
		connection_fail(c, DB_E_ERRORSINCOMMAND, rc, sqlite3_errmsg(c->db));
	}
	sqlite3_finalize(st);
	return rc == SQLITE_OK ? S_OK : DB_E_ERRORSINCOMMAND;
}

int _Recordset_put_Source(recordset *r, const char *source)
{
	free(r->source);
	r->source = strdup(source != NULL ? source : "");
	return S_OK;
}

/* The text after a leading SELECT keyword, or NULL when sql does not start with one. */
static const char *after_select(const char *sql)
{
	sql += strspn(sql, " \t\r\n");
	return strncasecmp(sql, "SELECT", 6) == 0 ? sql + 6 : NULL;
}

/* The table that every column of st comes from, or NULL. */
static char *only_table(sqlite3_stmt *st)
{
	const char *table = sqlite3_column_count(st) > 0 ? sqlite3_column_table_name(st, 0) : NULL;
	int i;
	for (i = 1; table != NULL && i < sqlite3_column_count(st); i++)
	{
		const char *other = sqlite3_column_table_name(st, i);
		if (other == NULL || strcmp(other, table) != 0)
		{
			table = NULL;
		}
	}
	return table != NULL ? strdup(table) : NULL;
}

/*
 * Opens a table by name (options adCmdTableDirect, or -1 with a bare name) or runs SQL. With lock
 * type 3 over one table the rowids are read as well, so that the rows can be changed.
 */
int _Recordset_Open(recordset *r, const char *source, const char *cs, int cursor, int lock, int options)
{
	sqlite3_stmt *st = NULL;
	sqlite3_stmt *with_rowid = NULL;
	char *sql;
	const char *rest;
	int rc;
	if (r->state)
	{
		return AD_E_OBJECTOPEN;
	}
	if (source != NULL && source[0] != '\0')
	{
		_Recordset_put_Source(r, source);
	}
	if (r->source == NULL)
	{
		return AD_E_INVALIDARGUMENT;
	}
	free(r->cs);
	r->cs = strdup(cs != NULL ? cs : "");
	r->lock = lock != -1 ? lock : r->lock;
	r->options = options;
	if (options == 512 || (options == -1 && strpbrk(r->source, " \t\r\n") == NULL))
	{
		sql = sqlite3_mprintf("SELECT * FROM \"%w\"", r->source);
	}
	else
	{
		sql = sqlite3_mprintf("%s", r->source);
	}
	rc = db_open(r->cs, &r->db);
	if (rc == SQLITE_OK)
	{
		rc = sqlite3_prepare_v2(r->db, sql, -1, &st, NULL);
	}
	rest = after_select(sql);
	if (rc == SQLITE_OK && r->lock == 3 && rest != NULL && (r->table = only_table(st)) != NULL)
	{
		char *sql_rowid = sqlite3_mprintf("SELECT rowid, %s", rest);
		if (sqlite3_prepare_v2(r->db, sql_rowid, -1, &with_rowid, NULL) == SQLITE_OK)
		{
			sqlite3_finalize(st);
			st = with_rowid;
		}
		else
		{
			free(r->table);
			r->table = NULL;
		}
		sqlite3_free(sql_rowid);
	}
	if (rc == SQLITE_OK)
	{
		rc = recordset_fill(r, st, r->table != NULL);
	}
	sqlite3_finalize(st);
	sqlite3_free(sql);
	if (rc != SQLITE_OK)
	{
		recordset_clear(r);
		return DB_E_ERRORSINCOMMAND;
	}
	r->state = 1;
	return S_OK;
}

int _Recordset_Close(recordset *r)
{
	if (!r->state)
	{
		return AD_E_OBJECTCLOSED;
	}
	recordset_clear(r);
	return S_OK;
}

int _Recordset_get_State(recordset *r, int *out)
{
	*out = r->state;
	return S_OK;
}

int _Recordset_get_Source(recordset *r, void **out)
{
	return put_bstr(out, r->source);
}

int _Recordset_get_ActiveConnection(recordset *r, void **out)
{
	return put_bstr(out, r->cs);
}

int _Recordset_get_RecordCount(recordset *r, int *out)
{
	*out = r->nrows;
	return S_OK;
}

static int recordset_bof(recordset *r)
{
	return !r->deleted && (r->nrows == 0 || r->pos == 0);
}

static int recordset_eof(recordset *r)
{
	return !r->deleted && (r->nrows == 0 || r->pos > r->nrows);
}

int _Recordset_get_BOF(recordset *r, int *out)
{
	*out = recordset_bof(r) ? -1 : 0;
	return S_OK;
}

int _Recordset_get_EOF(recordset *r, int *out)
{
	*out = recordset_eof(r) ? -1 : 0;
	return S_OK;
}

/* The current row, or NULL at BOF, at EOF or on a deleted row. */
static row *recordset_row(recordset *r)
{
	return !r->deleted && r->pos >= 1 && r->pos <= r->nrows ? r->rows[r->pos - 1] : NULL;
}

static int recordset_save(recordset *r);

/* Moves to pos, held between BOF and EOF, saving a pending change first as ADO does. */
static int recordset_goto(recordset *r, int pos)
{
	int hr;
	if (!r->state)
	{
		return AD_E_OBJECTCLOSED;
	}
	hr = recordset_save(r);
	if (hr < 0)
	{
		return hr;
	}
	r->pos = pos < 0 ? 0 : pos > r->nrows ? r->nrows + 1 : pos;
	r->deleted = 0;
	r->edit = 0;
	return S_OK;
}

int _Recordset_MoveFirst(recordset *r)
{
	return recordset_goto(r, 1);
}

int _Recordset_MoveLast(recordset *r)
{
	return recordset_goto(r, r->nrows);
}

/*
 * Moves n rows from the current row (start 0), the first (1) or the last (2). After a Delete the
 * rows behind the deleted one have moved up, so the next row is at pos itself.
 */
int _Recordset_Move(recordset *r, int n, int start)
{
	int from = start == 1 ? 1 : start == 2 ? r->nrows : r->pos - (r->deleted && n > 0);
	if (start == 0 && ((n > 0 && recordset_eof(r)) || (n < 0 && recordset_bof(r))))
	{
		return AD_E_NOCURRENTRECORD;
	}
	return recordset_goto(r, from + n);
}

int _Recordset_MoveNext(recordset *r)
{
	return _Recordset_Move(r, 1, 0);
}

int _Recordset_MovePrevious(recordset *r)
{
	return _Recordset_Move(r, -1, 0);
}

/* Fields and Field: each keeps its recordset alive. */
typedef struct
{
	obj o;
	recordset *r;
	int col;
} field;

static void field_destroy(obj *o)
{
	ReleaseCOMPtr(((field *)o)->r);
}

static void *field_new(recordset *r, int col, int kind)
{
	field *f = obj_new(sizeof(field), kind, field_destroy);
	f->r = obj_ref(r);
	f->col = col;
	return f;
}

int _Recordset_get_Fields(recordset *r, void **out)
{
	*out = field_new(r, 0, KIND_FIELDS);
	return S_OK;
}

int _Collection_get_Count(obj *o, int *out)
{
	*out = o->kind == KIND_ERRORS ? ((errors *)o)->item != NULL : ((field *)o)->r->ncols;
	return S_OK;
}

int Fields_get_Item(field *fields, int index, void **out)
{
	if (index < 0 || index >= fields->r->ncols)
	{
		return AD_E_ITEMNOTFOUND;
	}
	*out = field_new(fields->r, index, KIND_FIELD);
	return S_OK;
}

/* Finds a field by its name, in any case. */
int Fields_get_StrItem(field *fields, const char *name, void **out)
{
	int i;
	for (i = 0; i < fields->r->ncols; i++)
	{
		if (strcasecmp(fields->r->cols[i].name, name) == 0)
		{
			return Fields_get_Item(fields, i, out);
		}
	}
	return AD_E_ITEMNOTFOUND;
}

/* The column of a field, or NULL once its recordset is closed. */
static column *field_column(field *f)
{
	return f->r->state && f->col < f->r->ncols ? &f->r->cols[f->col] : NULL;
}

/* The value a field shows now: a pending change, NULL on a new row, or the current row's. */
static int field_value(field *f, sqlite3_value **v)
{
	recordset *r = f->r;
	*v = NULL;
	if (field_column(f) == NULL)
	{
		return AD_E_OBJECTCLOSED;
	}
	if (r->deleted)
	{
		return DB_E_DELETEDROW;
	}
	if (r->pending != NULL && r->pending[f->col] != NULL)
	{
		*v = r->pending[f->col];
		return S_OK;
	}
	if (r->edit == 2)
	{
		return S_OK;
	}
	if (recordset_row(r) == NULL)
	{
		return AD_E_NOCURRENTRECORD;
	}
	*v = recordset_row(r)->v[f->col];
	return S_OK;
}

static int value_type(sqlite3_value *v)
{
	return v != NULL ? sqlite3_value_type(v) : SQLITE_NULL;
}

/* The declared type's DataTypeEnum; a column declared with none takes it from its value. */
static int field_type(field *f)
{
	recordset *r = f->r;
	sqlite3_value *v = NULL;
	if (r->cols[f->col].type != 0)
	{
		return r->cols[f->col].type;
	}
	if (field_value(f, &v) < 0 && r->nrows > 0)
	{
		v = r->rows[0]->v[f->col];
	}
	switch (value_type(v))
	{
	case SQLITE_INTEGER:
		return 3;
	case SQLITE_FLOAT:
		return 5;
	case SQLITE_BLOB:
		return 205;
	}
	return 202;
}

/* The byte size of the fixed-size types, 0 for the others. */
static int fixed_size(int type)
{
	switch (type)
	{
	case 2:
	case 11:
	case 18:
		return 2;
	case 3:
	case 19:
		return 4;
	case 5:
	case 7:
		return 8;
	}
	return 0;
}

/* Gives the field's type, or fails once its recordset is closed. */
static int field_type_open(field *f, int *type)
{
	if (field_column(f) == NULL)
	{
		return AD_E_OBJECTCLOSED;
	}
	*type = field_type(f);
	return S_OK;
}

int Field_get_Name(field *f, void **out)
{
	if (field_column(f) == NULL)
	{
		return AD_E_OBJECTCLOSED;
	}
	return put_bstr(out, field_column(f)->name);
}

int Field_get_Type(field *f, int *out)
{
	return field_type_open(f, out);
}

/* Fixed types give their size, (N)VARCHAR(n) and VARBINARY(n) their n, long types 2^30 - 1. */
int Field_get_DefinedSize(field *f, int *out)
{
	int type;
	int hr = field_type_open(f, &type);
	if (hr < 0)
	{
		return hr;
	}
	*out = fixed_size(type);
	if (type == 202 || type == 204)
	{
		*out = field_column(f)->size > 0 ? field_column(f)->size : 255;
	}
	else if (type == 203 || type == 205)
	{
		*out = 0x3FFFFFFF;
	}
	return S_OK;
}

/* The current value's length in bytes: UTF-16 for text, 0 for NULL. */
int Field_get_ActualSize(field *f, int *out)
{
	sqlite3_value *v;
	int hr = field_value(f, &v);
	if (hr < 0)
	{
		return hr;
	}
	switch (value_type(v))
	{
	case SQLITE_NULL:
		*out = 0;
		break;
	case SQLITE_TEXT:
		*out = sqlite3_value_bytes16(v);
		break;
	case SQLITE_BLOB:
		*out = sqlite3_value_bytes(v);
		break;
	default:
		*out = fixed_size(field_type(f)) ? fixed_size(field_type(f)) : sqlite3_value_bytes(v);
	}
	return S_OK;
}

int Field_get_Precision(field *f, int16_t *out)
{
	int type = 0;
	int hr = field_type_open(f, &type);
	*out = type == 2 || type == 18 ? 5 : type == 3 || type == 19 ? 10 : type == 5 ? 15 : 255;
	return hr;
}

int Field_get_NumericScale(field *f, int16_t *out)
{
	int type = 0;
	int hr = field_type_open(f, &type);
	*out = type == 2 || type == 3 || type == 18 || type == 19 ? 0 : 255;
	return hr;
}

/* FieldAttributeEnum: adFldUpdatable 0x4, adFldFixed 0x10, adFldIsNullable 0x20, adFldMayBeNull 0x40, adFldLong 0x80. */
int Field_get_Attributes(field *f, int *out)
{
	column *c = field_column(f);
	int type;
	int hr = field_type_open(f, &type);
	if (hr < 0)
	{
		return hr;
	}
	*out = (fixed_size(type) ? 0x10 : 0) | (type == 203 || type == 205 ? 0x80 : 0) | (c->notnull ? 0 : 0x60)
			| (f->r->lock == 3 && f->r->table != NULL && c->origin != NULL ? 0x4 : 0);
	return S_OK;
}

/* Fills the caller's VARIANT by the field's type; on failure it stays VT_EMPTY. */
int Field_get_ValueVar(field *f, VARIANT **pvar)
{
	VARIANT *var = *pvar;
	sqlite3_value *v;
	sqlite3_stmt *st;
	int hr = field_value(f, &v);
	if (hr < 0)
	{
		return hr;
	}
	if (value_type(v) == SQLITE_NULL)
	{
		var->vt = VT_NULL;
		return S_OK;
	}
	switch (field_type(f))
	{
	case 2:
		var->vt = VT_I2;
		var->u.i2 = (int16_t)sqlite3_value_int(v);
		break;
	case 3:
		var->vt = VT_I4;
		var->u.i4 = sqlite3_value_int(v);
		break;
	case 18:
		var->vt = VT_UI2;
		var->u.ui2 = (uint16_t)sqlite3_value_int(v);
		break;
	case 19:
		var->vt = VT_UI4;
		var->u.ui4 = (uint32_t)sqlite3_value_int64(v);
		break;
	case 5:
		var->vt = VT_R8;
		var->u.r8 = sqlite3_value_double(v);
		break;
	case 7:
		/* An OLE date counts days from 1899-12-30, Julian day 2415018.5; before it, its fraction
		   still counts the time of day forwards, so -1.25 is 1899-12-29 06:00. */
		st = scratch("SELECT CASE typeof(?1) WHEN 'text' THEN julianday(?1) - 2415018.5 ELSE ?1 END");
		sqlite3_bind_value(st, 1, v);
		v = first_value(st);
		var->vt = VT_DATE;
		var->u.r8 = sqlite3_value_double(v) < 0 ? 2 * floor(sqlite3_value_double(v)) - sqlite3_value_double(v) : sqlite3_value_double(v);
		sqlite3_value_free(v);
		break;
	case 11:
		var->vt = VT_BOOL;
		var->u.i2 = sqlite3_value_int(v) ? -1 : 0;
		break;
	case 204:
	case 205:
		{
			const void *data = sqlite3_value_blob(v);
			int bytes = sqlite3_value_bytes(v);
			SAFEARRAY *sa = low_alloc(sizeof(SAFEARRAY) + bytes, TAG_SAFEARRAY);
			memset(sa, 0, sizeof(SAFEARRAY));
			sa->cDims = 1;
			sa->cbElements = 1;
			sa->cElements = bytes;
			sa->pvData = (uint32_t)(uintptr_t)(sa + 1);
			memcpy(sa + 1, data, bytes);
			var->vt = VT_ARRAY | VT_UI1;
			var->u.ptr = (uint32_t)(uintptr_t)sa;
		}
		break;
	default:
		var->vt = VT_BSTR;
		var->u.ptr = value_bstr(v);
	}
	return S_OK;
}

/*
 * coredll's database volumes: the handle of the open SQLite file goes into the 16-byte guid. The
 * library mounts with OPEN_EXISTING (3): only a file that is there, and an empty path names none.
 */
int CeMountDBVol(sqlite3 **guid, const char *path, int flags)
{
	*guid = NULL;
	if (path[0] == '\0' || sqlite3_open_v2(path, guid, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK)
	{
		sqlite3_close_v2(*guid);
		*guid = NULL;
		return 0;
	}
	return 1;
}

/* Writes what the volume's write-ahead log holds into the file itself, so that it is on disk. */
int CeFlushDBVol(sqlite3 **guid)
{
	return *guid != NULL && sqlite3_exec(*guid, "PRAGMA wal_checkpoint(TRUNCATE)", NULL, NULL, NULL) == SQLITE_OK;
}

int CeUnmountDBVol(sqlite3 **guid)
{
	int closed = *guid != NULL && sqlite3_close_v2(*guid) == SQLITE_OK;
	*guid = NULL;
	return closed;
}

/* Changes need lock type 3 and a base table whose rowids were read. */
static int recordset_changeable(recordset *r)
{
	return r->state && r->lock == 3 && r->table != NULL;
}

/* Runs sql on the recordset's file with the pending values bound in order, then key unless 0. */
static int recordset_run(recordset *r, const char *sql, sqlite3_int64 key)
{
	sqlite3_stmt *st = NULL;
	int i, n = 0;
	int rc = sqlite3_prepare_v2(r->db, sql, -1, &st, NULL);
	for (i = 0; rc == SQLITE_OK && i < r->ncols; i++)
	{
		if (r->pending != NULL && r->pending[i] != NULL && r->cols[i].origin != NULL)
		{
			sqlite3_bind_value(st, ++n, r->pending[i]);
		}
	}
	if (rc == SQLITE_OK && key != 0)
	{
		sqlite3_bind_int64(st, n + 1, key);
	}
	if (rc == SQLITE_OK)
	{
		rc = sqlite3_step(st);
	}
	sqlite3_finalize(st);
	return rc == SQLITE_DONE ? S_OK : DB_E_ERRORSINCOMMAND;
}

/*
 * Saves a pending change (EditMode 1 or 2) into the base table and reads the row back by its rowid,
 * so that the cursor shows what the table holds. A new row goes last and becomes the current row.
 */
static int recordset_save(recordset *r)
{
	sqlite3_str *change;
	sqlite3_str *reread;
	sqlite3_stmt *st = NULL;
	char *sql;
	int i, n = 0, hr = S_OK;
	if (r->edit != 1 && r->edit != 2)
	{
		return S_OK;
	}
	change = sqlite3_str_new(r->db);
	reread = sqlite3_str_new(r->db);
	sqlite3_str_appendf(change, r->edit == 2 ? "INSERT INTO \"%w\" (" : "UPDATE \"%w\" SET ", r->table);
	sqlite3_str_appendall(reread, "SELECT rowid");
	for (i = 0; i < r->ncols; i++)
	{
		if (r->pending[i] != NULL && r->cols[i].origin != NULL)
		{
			sqlite3_str_appendf(change, r->edit == 2 ? "%s\"%w\"" : "%s\"%w\" = ?", n++ ? ", " : "", r->cols[i].origin);
		}
		if (r->cols[i].origin != NULL)
		{
			sqlite3_str_appendf(reread, ", \"%w\"", r->cols[i].origin);
		}
		else
		{
			sqlite3_str_appendall(reread, ", NULL");
		}
	}
	sqlite3_str_appendf(reread, " FROM \"%w\" WHERE rowid = ?", r->table);
	for (i = 0; r->edit == 2 && i < n; i++)
	{
		sqlite3_str_appendall(change, i ? ", ?" : ") VALUES (?");
	}
	sqlite3_str_appendall(change, r->edit == 1 ? " WHERE rowid = ?" : n ? ")" : "");
	sql = sqlite3_str_finish(change);
	if (r->edit == 2 && n == 0)
	{
		sqlite3_free(sql);
		sql = sqlite3_mprintf("INSERT INTO \"%w\" DEFAULT VALUES", r->table);
	}
	if (n > 0 || r->edit == 2)
	{
		hr = recordset_run(r, sql, r->edit == 1 ? recordset_row(r)->key : 0);
	}
	sqlite3_free(sql);
	sql = sqlite3_str_finish(reread);
	if (hr == S_OK && sqlite3_prepare_v2(r->db, sql, -1, &st, NULL) == SQLITE_OK)
	{
		sqlite3_bind_int64(st, 1, r->edit == 2 ? sqlite3_last_insert_rowid(r->db) : recordset_row(r)->key);
		if (sqlite3_step(st) != SQLITE_ROW)
		{
			/* The row is gone from the table: the cursor keeps what it had. */
		}
		else if (r->edit == 2)
		{
			recordset_append(r, row_read(r, st, 1));
			r->pos = r->nrows;
		}
		else
		{
			row_free(r, r->rows[r->pos - 1]);
			r->rows[r->pos - 1] = row_read(r, st, 1);
		}
	}
	sqlite3_finalize(st);
	sqlite3_free(sql);
	if (hr == S_OK)
	{
		pending_free(r);
		r->edit = 0;
	}
	return hr;
}

int _Recordset_Update(recordset *r)
{
	return recordset_changeable(r) ? recordset_save(r) : AD_E_FEATURENOTAVAILABLE;
}

int _Recordset_CancelUpdate(recordset *r)
{
	if (r->edit == 1 || r->edit == 2)
	{
		pending_free(r);
		r->edit = 0;
	}
	return S_OK;
}

/* Starts a new row (EditMode 2), saving a pending change first. */
int _Recordset_AddNewMode(recordset *r)
{
	int hr = recordset_changeable(r) ? recordset_save(r) : AD_E_FEATURENOTAVAILABLE;
	if (hr < 0)
	{
		return hr;
	}
	r->pending = calloc(r->ncols, sizeof(sqlite3_value *));
	r->deleted = 0;
	r->edit = 2;
	return S_OK;
}

/* Deletes the current row from the table; the cursor stays on it (EditMode 4) until it moves. */
int _Recordset_Delete(recordset *r)
{
	char *sql;
	row *w;
	int hr;
	if (!recordset_changeable(r))
	{
		return AD_E_FEATURENOTAVAILABLE;
	}
	if (r->deleted)
	{
		return DB_E_DELETEDROW;
	}
	_Recordset_CancelUpdate(r);
	w = recordset_row(r);
	if (w == NULL)
	{
		return AD_E_NOCURRENTRECORD;
	}
	sql = sqlite3_mprintf("DELETE FROM \"%w\" WHERE rowid = ?", r->table);
	hr = recordset_run(r, sql, w->key);
	sqlite3_free(sql);
	if (hr < 0)
	{
		return hr;
	}
	row_free(r, w);
	memmove(&r->rows[r->pos - 1], &r->rows[r->pos], (r->nrows - r->pos) * sizeof(row *));
	r->nrows--;
	r->deleted = 1;
	r->edit = 4;
	return S_OK;
}

int _Recordset_get_EditMode(recordset *r, int *out)
{
	*out = r->edit;
	return S_OK;
}

/* Stores a value that Field.Value's setter wrote as a pending change, in the column's form. */
int Field_put_ValueVar(field *f, VARIANT *var)
{
	recordset *r = f->r;
	void *p = (void *)(uintptr_t)var->u.ptr;
	sqlite3_stmt *st;
	if (field_column(f) == NULL)
	{
		return AD_E_OBJECTCLOSED;
	}
	if (!recordset_changeable(r))
	{
		return AD_E_FEATURENOTAVAILABLE;
	}
	if (r->deleted)
	{
		return DB_E_DELETEDROW;
	}
	if (r->edit == 0)
	{
		if (recordset_row(r) == NULL)
		{
			return AD_E_NOCURRENTRECORD;
		}
		r->pending = calloc(r->ncols, sizeof(sqlite3_value *));
		r->edit = 1;
	}
	/* A date is kept as SQLite's text, from the OLE date's days since Julian day 2415018.5. */
	st = scratch(var->vt == VT_DATE ? "SELECT datetime(? + 2415018.5)" : "SELECT ?");
	switch (var->vt)
	{
	case VT_I2:
		sqlite3_bind_int(st, 1, var->u.i2);
		break;
	case VT_I4:
		sqlite3_bind_int(st, 1, var->u.i4);
		break;
	case VT_UI2:
		sqlite3_bind_int(st, 1, var->u.ui2);
		break;
	case VT_UI4:
		sqlite3_bind_int64(st, 1, var->u.ui4);
		break;
	case VT_BOOL:
		sqlite3_bind_int(st, 1, var->u.i2 != 0);
		break;
	case VT_R8:
		sqlite3_bind_double(st, 1, var->u.r8);
		break;
	case VT_DATE:
		sqlite3_bind_double(st, 1, var->u.r8 < 0 ? 2 * trunc(var->u.r8) - var->u.r8 : var->u.r8);
		break;
	case VT_BSTR:
		/* A BSTR's byte count stands in the 4 bytes before its text. */
		sqlite3_bind_text16(st, 1, p, ((uint32_t *)p)[-1], SQLITE_TRANSIENT);
		break;
	case VT_ARRAY | VT_UI1:
		sqlite3_bind_blob(st, 1, (void *)(uintptr_t)((SAFEARRAY *)p)->pvData, ((SAFEARRAY *)p)->cElements, SQLITE_TRANSIENT);
		break;
	}
	sqlite3_value_free(r->pending[f->col]);
	r->pending[f->col] = first_value(st);
	return S_OK;
}

/* 1-based; -2 at BOF and -3 at EOF. On a deleted row, the place it had. */
int _Recordset_get_AbsolutePosition(recordset *r, int *out)
{
	*out = r->deleted || recordset_row(r) != NULL ? r->pos : recordset_bof(r) ? -2 : -3;
	return S_OK;
}

int _Recordset_put_AbsolutePosition(recordset *r, int pos)
{
	return pos < 1 || pos > r->nrows ? AD_E_INVALIDARGUMENT : recordset_goto(r, pos);
}

/* A bookmark is the row's key as text. */
int _Recordset_get_Bookmark(recordset *r, void **out)
{
	char text[24];
	if (recordset_row(r) == NULL)
	{
		return AD_E_NOCURRENTRECORD;
	}
	sqlite3_snprintf(sizeof(text), text, "%lld", recordset_row(r)->key);
	return put_bstr(out, text);
}

int _Recordset_put_Bookmark(recordset *r, const char *bookmark)
{
	int i;
	for (i = 0; bookmark != NULL && i < r->nrows; i++)
	{
		if (r->rows[i]->key == atoll(bookmark))
		{
			return recordset_goto(r, i + 1);
		}
	}
	return AD_E_INVALIDARGUMENT;
}

int _Recordset_get_PageSize(recordset *r, int *out)
{
	*out = r->page_size;
	return S_OK;
}

int _Recordset_put_PageSize(recordset *r, int size)
{
	if (size < 1)
	{
		return AD_E_INVALIDARGUMENT;
	}
	r->page_size = size;
	return S_OK;
}

int _Recordset_get_PageCount(recordset *r, int *out)
{
	*out = (r->nrows + r->page_size - 1) / r->page_size;
	return S_OK;
}

/* The page of the current row; -2 at BOF and -3 at EOF as AbsolutePosition. */
int _Recordset_get_AbsolutePage(recordset *r, int *out)
{
	int pos;
	_Recordset_get_AbsolutePosition(r, &pos);
	*out = pos > 0 ? (pos - 1) / r->page_size + 1 : pos;
	return S_OK;
}

/* Moves to the first row of a page. */
int _Recordset_put_AbsolutePage(recordset *r, int page)
{
	int count;
	_Recordset_get_PageCount(r, &count);
	return page < 1 || page > count ? AD_E_INVALIDARGUMENT : recordset_goto(r, (page - 1) * r->page_size + 1);
}

/* CursorOptionEnum: Bookmark, MovePrevious and ApproxPosition always; AddNew, Delete and Update where the rows can be changed. */
int _Recordset_Supports(recordset *r, int options, int16_t *out)
{
	int supported = 0x2000 | 0x200 | 0x4000 | (recordset_changeable(r) ? 0x1000400 | 0x1000800 | 0x1008000 : 0);
	*out = (options & ~supported) == 0 ? -1 : 0;
	return S_OK;
}

/* A second open recordset over the same rows, read again from the same source, at its first row. */
int _Recordset_Clone(recordset *r, int lock, void **out)
{
	recordset *c;
	int hr;
	*out = NULL;
	if (!r->state)
	{
		return AD_E_OBJECTCLOSED;
	}
	c = recordset_new();
	c->page_size = r->page_size;
	hr = _Recordset_Open(c, r->source, r->cs, 1, lock, r->options);
	if (hr < 0)
	{
		ReleaseCOMPtr(c);
		return hr;
	}
	*out = c;
	return S_OK;
}

int _Recordset_get_LockType(recordset *r, int *out)
{
	*out = r->lock;
	return S_OK;
}

int _Recordset_put_LockType(recordset *r, int lock)
{
	if (r->state)
	{
		return AD_E_OBJECTOPEN;
	}
	r->lock = lock;
	return S_OK;
}
