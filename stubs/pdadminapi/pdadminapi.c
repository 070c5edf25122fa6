/*
 * STAND-IN for the Access Manager's native admin client library (pdadminapi).
 *
 * The real library talks to a policy server and a user registry, neither of which can be had
 * here. This small replacement keeps the policy and the registry in one SQLite file, named by
 * the environment setting PDADMIN_STORE (default "pdadmin.db"), so that an admin program, the
 * tests and a web host see the same policy. A new store holds one administrator, sec_master,
 * whose password is taken from PDADMIN_SEC_MASTER_PASSWORD when the store is made.
 *
 * The C# callers keep every handle and pointer in a 32-bit int, so everything handed back
 * through an int (or inside a returned array) lives in an arena mapped below 2 GiB, with a
 * small allocator behind ivadmin_free. A string that a getter returns belongs to the record
 * it was read from and goes with that record's ivadmin_free.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <sqlite3.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <arpa/inet.h>
#include <time.h>

#define IVADMIN_INFO 0
#define IVADMIN_ERROR 2
#define E_EXISTS 1
#define E_MISSING 2
#define E_AUTH 3
#define E_CONTEXT 4
#define E_INVALID 5

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

/* ---------------------------------------------------------------- arena below 2 GiB */

#define ARENA_SIZE (1UL << 28)
#define BLOCK_MAGIC 0x41524e41u

typedef struct block { uint32_t magic; uint32_t cls; uint64_t pad; } block;

static char *arena, *arena_top;
static block *free_list[40];

static void arena_init(void)
{
	uintptr_t hint;
	for (hint = 0x10000000; !arena && hint + ARENA_SIZE < 0x80000000UL; hint += 0x1000000) {
		void *p = mmap((void *)hint, ARENA_SIZE, PROT_READ | PROT_WRITE,
			MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_FIXED_NOREPLACE, -1, 0);
		if (p == MAP_FAILED)
			continue;
		if ((uintptr_t)p + ARENA_SIZE < 0x80000000UL)
			arena = p;
		else
			munmap(p, ARENA_SIZE);
	}
	if (!arena) {
		fprintf(stderr, "pdadminapi: no memory below 2 GiB\n");
		abort();
	}
	arena_top = arena;
}

static void *amalloc(size_t n)
{
	uint32_t cls = 0;
	block *b;
	while (((size_t)16 << cls) < n + sizeof(block))
		cls++;
	pthread_mutex_lock(&lock);
	if (!arena)
		arena_init();
	if ((b = free_list[cls]) != NULL) {
		free_list[cls] = *(block **)(b + 1);
	} else {
		if (arena_top + ((size_t)16 << cls) > arena + ARENA_SIZE)
			abort();
		b = (block *)arena_top;
		arena_top += (size_t)16 << cls;
	}
	pthread_mutex_unlock(&lock);
	b->magic = BLOCK_MAGIC;
	b->cls = cls;
	memset(b + 1, 0, ((size_t)16 << cls) - sizeof(block));
	return b + 1;
}

/* Releases a block that this library handed back; anything else is ignored. */
void ivadmin_free(void *p)
{
	block *b = (block *)p - 1;
	if (!p || !arena || (char *)p < arena || (char *)p >= arena_top || b->magic != BLOCK_MAGIC)
		return;
	pthread_mutex_lock(&lock);
	b->magic = 0;
	*(block **)(b + 1) = free_list[b->cls];
	free_list[b->cls] = b;
	pthread_mutex_unlock(&lock);
}

static int h(void *p) { return (int)(intptr_t)p; }
static void *ptr(int handle) { return (void *)(intptr_t)handle; }

static char *astrdup(const char *s)
{
	char *d;
	if (!s)
		return NULL;
	d = amalloc(strlen(s) + 1);
	strcpy(d, s);
	return d;
}

/* ---------------------------------------------------------------- responses */

typedef struct response { int ok; int count; int modifier; int code; char message[]; } response;

static int respond(int *rsp, int ok, int code, const char *fmt, ...)
{
	char msg[1024] = "";
	response *r;
	if (fmt) {
		va_list ap;
		va_start(ap, fmt);
		vsnprintf(msg, sizeof msg, fmt, ap);
		va_end(ap);
	}
	r = amalloc(sizeof(response) + strlen(msg) + 1);
	r->ok = ok;
	r->count = fmt ? 1 : 0;
	r->modifier = ok ? IVADMIN_INFO : IVADMIN_ERROR;
	r->code = code;
	strcpy(r->message, msg);
	if (rsp)
		*rsp = h(r);
	return ok;
}

#define OK(rsp) respond(rsp, 1, 0, NULL)
#define FAIL(rsp, code, ...) respond(rsp, 0, code, __VA_ARGS__)

int ivadmin_response_getok(int rsp) { return rsp ? ((response *)ptr(rsp))->ok : 0; }
int ivadmin_response_getcount(int rsp) { return rsp ? ((response *)ptr(rsp))->count : 0; }
int ivadmin_response_getmodifier(int rsp, int i) { return ivadmin_response_getcount(rsp) > i ? ((response *)ptr(rsp))->modifier : 0; }
int ivadmin_response_getcode(int rsp, int i) { return ivadmin_response_getcount(rsp) > i ? ((response *)ptr(rsp))->code : 0; }
int ivadmin_response_getmessage(int rsp, int i) { return ivadmin_response_getcount(rsp) > i ? h(((response *)ptr(rsp))->message) : 0; }

/* ---------------------------------------------------------------- the store */

static sqlite3 *db;
static char db_file[4096];

static const char *schema =
	"CREATE TABLE IF NOT EXISTS users(id TEXT PRIMARY KEY, dn TEXT UNIQUE, cn TEXT, sn TEXT, pwd TEXT,"
	" description TEXT, account_valid INT DEFAULT 1, password_valid INT DEFAULT 1, sso INT DEFAULT 0, am INT DEFAULT 1);"
	"CREATE TABLE IF NOT EXISTS groups(id TEXT PRIMARY KEY, dn TEXT UNIQUE, cn TEXT, description TEXT,"
	" container TEXT, am INT DEFAULT 1);"
	"CREATE TABLE IF NOT EXISTS members(grp TEXT, usr TEXT, PRIMARY KEY(grp, usr));"
	"CREATE TABLE IF NOT EXISTS acls(id TEXT PRIMARY KEY);"
	"CREATE TABLE IF NOT EXISTS acl_entries(acl TEXT, kind TEXT, name TEXT, perms TEXT, PRIMARY KEY(acl, kind, name));"
	"CREATE TABLE IF NOT EXISTS objects(name TEXT PRIMARY KEY, type INT, description TEXT, pa INT DEFAULT 1,"
	" acl TEXT, pop TEXT, rule TEXT, space INT DEFAULT 0);"
	"CREATE TABLE IF NOT EXISTS attrs(obj TEXT, key TEXT, value TEXT, PRIMARY KEY(obj, key, value));"
	"CREATE TABLE IF NOT EXISTS domains(id TEXT PRIMARY KEY, admin TEXT, pwd TEXT, description TEXT);"
	"CREATE TABLE IF NOT EXISTS action_groups(id TEXT PRIMARY KEY);"
	"CREATE TABLE IF NOT EXISTS actions(grp TEXT, id TEXT, description TEXT, type TEXT, PRIMARY KEY(grp, id));"
	"CREATE TABLE IF NOT EXISTS pops(id TEXT PRIMARY KEY, description TEXT, days INT DEFAULT 0, start INT DEFAULT 0,"
	" end INT DEFAULT 0, reference INT DEFAULT 0, anyother INT DEFAULT 0, warn INT DEFAULT 0, audit INT DEFAULT 0,"
	" qop TEXT DEFAULT 'none');"
	"CREATE TABLE IF NOT EXISTS ipauth(pop TEXT, network INT, netmask INT, level INT, PRIMARY KEY(pop, network, netmask));"
	"CREATE TABLE IF NOT EXISTS rules(id TEXT PRIMARY KEY, description TEXT, text TEXT, reason TEXT);"
	"CREATE TABLE IF NOT EXISTS ssoweb(id TEXT PRIMARY KEY, description TEXT);"
	"CREATE TABLE IF NOT EXISTS ssocreds(target TEXT, type INT, usr TEXT, ssouser TEXT, ssopwd TEXT, PRIMARY KEY(target, type, usr));"
	"CREATE TABLE IF NOT EXISTS servers(id TEXT PRIMARY KEY, app TEXT, host TEXT, mode INT, port INT);"
	"INSERT OR IGNORE INTO action_groups(id) VALUES('primary');";

static int bindv(sqlite3_stmt *st, const char *fmt, va_list ap)
{
	int i;
	for (i = 0; fmt && fmt[i]; i++) {
		if (fmt[i] == 's')
			sqlite3_bind_text(st, i + 1, va_arg(ap, const char *), -1, SQLITE_TRANSIENT);
		else if (fmt[i] == 'l')
			sqlite3_bind_int64(st, i + 1, va_arg(ap, int64_t));
		else
			sqlite3_bind_int(st, i + 1, va_arg(ap, int));
	}
	return i;
}

static sqlite3_stmt *prepare(const char *sql, const char *fmt, va_list ap)
{
	sqlite3_stmt *st = NULL;
	const char *file = getenv("PDADMIN_STORE") ? getenv("PDADMIN_STORE") : "pdadmin.db";
	if (db && strcmp(file, db_file)) {
		/* The setting names another store: open that one. */
		sqlite3_close_v2(db);
		db = NULL;
	}
	if (!db) {
		snprintf(db_file, sizeof db_file, "%s", file);
		sqlite3_open_v2(file, &db,
			SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE | SQLITE_OPEN_FULLMUTEX, NULL);
		sqlite3_busy_timeout(db, 10000);
		sqlite3_exec(db, schema, NULL, NULL, NULL);
		st = NULL;
		sqlite3_prepare_v2(db, "INSERT OR IGNORE INTO users(id, dn, cn, sn, pwd) VALUES('sec_master',"
			" 'cn=SecurityMaster', 'sec_master', 'sec_master', ?)", -1, &st, NULL);
		sqlite3_bind_text(st, 1, getenv("PDADMIN_SEC_MASTER_PASSWORD"), -1, SQLITE_TRANSIENT);
		sqlite3_step(st);
		sqlite3_finalize(st);
		sqlite3_exec(db, "INSERT OR IGNORE INTO domains(id, description) VALUES('Default', 'Default domain')",
			NULL, NULL, NULL);
	}
	if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) != SQLITE_OK) {
		fprintf(stderr, "pdadminapi: %s: %s\n", sql, sqlite3_errmsg(db));
		return NULL;
	}
	bindv(st, fmt, ap);
	return st;
}

/* Runs a statement; returns the rows changed, or -1 when a constraint refused it. */
static int run(const char *sql, const char *fmt, ...)
{
	va_list ap;
	sqlite3_stmt *st;
	int rc, changes;
	pthread_mutex_lock(&lock);
	va_start(ap, fmt);
	st = prepare(sql, fmt, ap);
	va_end(ap);
	rc = st ? sqlite3_step(st) : SQLITE_ERROR;
	sqlite3_finalize(st);
	changes = rc == SQLITE_DONE ? sqlite3_changes(db) : -1;
	pthread_mutex_unlock(&lock);
	return changes;
}

/*
 * Runs a query and keeps its rows: each row's columns as strings in one arena block,
 * an array of `cols` pointers followed by the text they point at.
 */
typedef struct rows { int count; int cols; char **cell; } rows;

static rows query(const char *sql, const char *fmt, ...)
{
	va_list ap;
	sqlite3_stmt *st;
	rows r = { 0, 0, NULL };
	int cap = 0;
	pthread_mutex_lock(&lock);
	va_start(ap, fmt);
	st = prepare(sql, fmt, ap);
	va_end(ap);
	while (st && sqlite3_step(st) == SQLITE_ROW) {
		int c;
		size_t size;
		char *text;
		r.cols = sqlite3_column_count(st);
		size = r.cols * sizeof(char *);
		for (c = 0; c < r.cols; c++)
			size += sqlite3_column_bytes(st, c) + 1;
		if (r.count == cap) {
			cap = cap ? cap * 2 : 8;
			r.cell = realloc(r.cell, cap * sizeof(char *));
		}
		r.cell[r.count] = amalloc(size);
		text = r.cell[r.count] + r.cols * sizeof(char *);
		for (c = 0; c < r.cols; c++) {
			const char *v = (const char *)sqlite3_column_text(st, c);
			((char **)r.cell[r.count])[c] = v ? text : NULL;
			if (v) {
				strcpy(text, v);
				text += strlen(v) + 1;
			}
		}
		r.count++;
	}
	sqlite3_finalize(st);
	pthread_mutex_unlock(&lock);
	return r;
}

static char *col(int record, int c) { return record ? ((char **)ptr(record))[c] : NULL; }
static int coli(int record, int c) { return col(record, c) ? atoi(col(record, c)) : 0; }

static void drop(rows r)
{
	int i;
	for (i = 0; i < r.count; i++)
		ivadmin_free(r.cell[i]);
	free(r.cell);
}

/* The first row as a record handle, or 0 when there is none. */
static int first(rows r)
{
	int i, record = r.count ? h(r.cell[0]) : 0;
	for (i = 1; i < r.count; i++)
		ivadmin_free(r.cell[i]);
	free(r.cell);
	return record;
}

static int exists(const char *sql, const char *fmt, const char *a, const char *b)
{
	int record = first(query(sql, fmt, a, b));
	ivadmin_free(ptr(record));
	return record != 0;
}

/* The first column of each row as an arena array of arena strings. */
static void names(rows r, int *count, char ***out)
{
	int i;
	*count = r.count;
	*out = amalloc((r.count ? r.count : 1) * sizeof(char *));
	for (i = 0; i < r.count; i++)
		(*out)[i] = astrdup(((char **)r.cell[i])[0]);
	drop(r);
}

/* Answers a statement that must change a row: missing, duplicate or done. */
static int changed(int *rsp, int n, const char *what, const char *name)
{
	if (n < 0)
		return FAIL(rsp, E_EXISTS, "%s %s already exists", what, name ? name : "");
	if (n == 0)
		return FAIL(rsp, E_MISSING, "%s %s does not exist", what, name ? name : "");
	return OK(rsp);
}

/* ---------------------------------------------------------------- contexts */

#define CONTEXT_MAGIC 0x43545854

typedef struct context { int magic; int timeout; time_t last; char user[256]; char domain[256]; } context;

static int valid(int ctx, int *rsp)
{
	context *c = ptr(ctx);
	if (!ctx || (char *)c < arena || (char *)c >= arena_top || c->magic != CONTEXT_MAGIC)
		return FAIL(rsp, E_CONTEXT, "Invalid administration context");
	if (c->timeout > 0 && time(NULL) - c->last > c->timeout)
		return FAIL(rsp, E_CONTEXT, "Administration context for %s has timed out", c->user);
	c->last = time(NULL);
	return 1;
}

#define CTX(ctx, rsp) if (!valid(ctx, rsp)) return 0

int ivadmin_context_createdefault2(const char *user, const char *pwd, const char *domain, int *ctx, int *rsp)
{
	context *c;
	int record = 0;
	*ctx = 0;
	if (!domain || !strcmp(domain, "Default")) {
		if (!exists("SELECT id FROM users WHERE id = ? AND pwd = ? AND am = 1 AND account_valid = 1",
				"ss", user ? user : "", pwd ? pwd : ""))
			return FAIL(rsp, E_AUTH, "Login failed for %s: unknown user, wrong password or invalid account", user ? user : "");
	} else if (!exists("SELECT id FROM domains WHERE id = ?", "s", domain, NULL)) {
		return FAIL(rsp, E_MISSING, "Domain %s does not exist", domain);
	} else if (!(record = first(query("SELECT id FROM domains WHERE id = ? AND admin = ? AND pwd = ?", "sss",
			domain, user ? user : "", pwd ? pwd : "")))) {
		return FAIL(rsp, E_AUTH, "Login to domain %s failed for %s", domain, user ? user : "");
	}
	ivadmin_free(ptr(record));
	c = amalloc(sizeof(context));
	c->magic = CONTEXT_MAGIC;
	c->last = time(NULL);
	snprintf(c->user, sizeof c->user, "%s", user);
	snprintf(c->domain, sizeof c->domain, "%s", domain ? domain : "Default");
	*ctx = h(c);
	return OK(rsp);
}

int ivadmin_context_createdefault(const char *user, const char *pwd, int *ctx, int *rsp)
{
	return ivadmin_context_createdefault2(user, pwd, NULL, ctx, rsp);
}

int ivadmin_context_settimeout(int ctx, int seconds, int *rsp)
{
	CTX(ctx, rsp);
	if (seconds < 0)
		return FAIL(rsp, E_INVALID, "Invalid time-out %d", seconds);
	((context *)ptr(ctx))->timeout = seconds;
	return OK(rsp);
}

int ivadmin_context_delete(int ctx, int *rsp)
{
	/* A context that has timed out can still be deleted. */
	if (ctx && (char *)ptr(ctx) >= arena && (char *)ptr(ctx) < arena_top)
		((context *)ptr(ctx))->timeout = 0;
	CTX(ctx, rsp);
	((context *)ptr(ctx))->magic = 0;
	return OK(rsp);
}

/* ---------------------------------------------------------------- users */

int ivadmin_user_create3(int ctx, const char *id, const char *dn, const char *cn, const char *sn,
	const char *pwd, int ngroups, const char **groups, int sso, int nopolicy, int *rsp)
{
	int i;
	CTX(ctx, rsp);
	if (!nopolicy && (!pwd || strlen(pwd) < 8))
		return FAIL(rsp, E_INVALID, "The password for %s violates the password policy (8 characters at least)", id);
	for (i = 0; i < ngroups; i++)
		if (!exists("SELECT id FROM groups WHERE id = ? AND am = 1", "s", groups[i], NULL))
			return FAIL(rsp, E_MISSING, "Group %s does not exist", groups[i]);
	if (run("INSERT INTO users(id, dn, cn, sn, pwd, sso) VALUES(?, ?, ?, ?, ?, ?)", "sssssi",
			id, dn, cn, sn, pwd, sso) < 0)
		return FAIL(rsp, E_EXISTS, "User %s already exists", id);
	for (i = 0; i < ngroups; i++)
		run("INSERT INTO members(grp, usr) VALUES(?, ?)", "ss", groups[i], id);
	return OK(rsp);
}

int ivadmin_user_import2(int ctx, const char *id, const char *dn, const char *group, int sso, int *rsp)
{
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM users WHERE dn = ?", "s", dn, NULL))
		return FAIL(rsp, E_MISSING, "Registry entry %s does not exist", dn);
	if (!changed(rsp, run("UPDATE users SET id = ?, sso = ?, am = 1 WHERE dn = ? AND am = 0", "sis", id, sso, dn),
			"User", id))
		return 0;
	if (group)
		run("INSERT OR IGNORE INTO members(grp, usr) VALUES(?, ?)", "ss", group, id);
	return 1;
}

int ivadmin_user_delete2(int ctx, const char *id, int registry, int *rsp)
{
	CTX(ctx, rsp);
	if (!changed(rsp, run(registry ? "DELETE FROM users WHERE id = ? AND am = 1"
			: "UPDATE users SET am = 0 WHERE id = ? AND am = 1", "s", id), "User", id))
		return 0;
	run("DELETE FROM members WHERE usr = ?", "s", id);
	run("DELETE FROM acl_entries WHERE kind = 'user' AND name = ?", "s", id);
	return 1;
}

static int user_set(int ctx, const char *sql, const char *fmt, const void *value, const char *id, int *rsp)
{
	CTX(ctx, rsp);
	if (fmt[0] == 's')
		return changed(rsp, run(sql, fmt, (const char *)value, id), "User", id);
	return changed(rsp, run(sql, fmt, (int)(intptr_t)value, id), "User", id);
}

int ivadmin_user_setaccountvalid(int ctx, const char *id, int v, int *rsp)
{ return user_set(ctx, "UPDATE users SET account_valid = ? WHERE id = ? AND am = 1", "is", (void *)(intptr_t)(v != 0), id, rsp); }
int ivadmin_user_setpasswordvalid(int ctx, const char *id, int v, int *rsp)
{ return user_set(ctx, "UPDATE users SET password_valid = ? WHERE id = ? AND am = 1", "is", (void *)(intptr_t)(v != 0), id, rsp); }
int ivadmin_user_setssouser(int ctx, const char *id, int v, int *rsp)
{ return user_set(ctx, "UPDATE users SET sso = ? WHERE id = ? AND am = 1", "is", (void *)(intptr_t)(v != 0), id, rsp); }
int ivadmin_user_setpassword(int ctx, const char *id, const char *pwd, int *rsp)
{ return user_set(ctx, "UPDATE users SET pwd = ? WHERE id = ? AND am = 1", "ss", pwd, id, rsp); }
int ivadmin_user_setdescription(int ctx, const char *id, const char *d, int *rsp)
{ return user_set(ctx, "UPDATE users SET description = ? WHERE id = ? AND am = 1", "ss", d, id, rsp); }

int ivadmin_user_get(int ctx, const char *id, int *user, int *rsp)
{
	CTX(ctx, rsp);
	*user = first(query("SELECT id, dn, cn, sn, description, account_valid, password_valid, sso"
		" FROM users WHERE id = ? AND am = 1", "s", id));
	return *user ? OK(rsp) : FAIL(rsp, E_MISSING, "User %s does not exist", id);
}

int ivadmin_user_getdn(int u) { return h(col(u, 1)); }
int ivadmin_user_getcn(int u) { return h(col(u, 2)); }
int ivadmin_user_getsn(int u) { return h(col(u, 3)); }
int ivadmin_user_getdescription(int u) { return h(col(u, 4)); }
int ivadmin_user_getaccountvalid(int u) { return coli(u, 5); }
int ivadmin_user_getpasswordvalid(int u) { return coli(u, 6); }
int ivadmin_user_getssouser(int u) { return coli(u, 7); }

int ivadmin_user_getmemberships(int ctx, const char *id, int *count, char ***groups, int *rsp)
{
	*count = 0;
	*groups = NULL;
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM users WHERE id = ? AND am = 1", "s", id, NULL))
		return FAIL(rsp, E_MISSING, "User %s does not exist", id);
	names(query("SELECT grp FROM members WHERE usr = ? ORDER BY grp", "s", id), count, groups);
	return OK(rsp);
}

int ivadmin_user_list(int ctx, const char *pattern, int max, int *count, char ***ids, int *rsp)
{
	*count = 0;
	*ids = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM users WHERE am = 1 AND id GLOB ? ORDER BY id LIMIT ?", "si",
		pattern ? pattern : "*", max > 0 ? max : -1), count, ids);
	return OK(rsp);
}

/* ---------------------------------------------------------------- groups */

int ivadmin_group_create2(int ctx, const char *id, const char *dn, const char *cn, const char *container, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("INSERT INTO groups(id, dn, cn, container) VALUES(?, ?, ?, ?)", "ssss",
		id, dn, cn, container), "Group", id);
}

int ivadmin_group_import2(int ctx, const char *id, const char *dn, const char *container, int *rsp)
{
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM groups WHERE dn = ?", "s", dn, NULL))
		return FAIL(rsp, E_MISSING, "Registry entry %s does not exist", dn);
	return changed(rsp, run("UPDATE groups SET id = ?, container = ?, am = 1 WHERE dn = ? AND am = 0", "sss",
		id, container, dn), "Group", id);
}

int ivadmin_group_delete2(int ctx, const char *id, int registry, int *rsp)
{
	CTX(ctx, rsp);
	if (!changed(rsp, run(registry ? "DELETE FROM groups WHERE id = ? AND am = 1"
			: "UPDATE groups SET am = 0 WHERE id = ? AND am = 1", "s", id), "Group", id))
		return 0;
	run("DELETE FROM members WHERE grp = ?", "s", id);
	run("DELETE FROM acl_entries WHERE kind = 'group' AND name = ?", "s", id);
	return 1;
}

int ivadmin_group_setdescription(int ctx, const char *id, const char *d, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("UPDATE groups SET description = ? WHERE id = ? AND am = 1", "ss", d, id), "Group", id);
}

int ivadmin_group_get(int ctx, const char *id, int *group, int *rsp)
{
	CTX(ctx, rsp);
	*group = first(query("SELECT id, dn, cn, description FROM groups WHERE id = ? AND am = 1", "s", id));
	return *group ? OK(rsp) : FAIL(rsp, E_MISSING, "Group %s does not exist", id);
}

int ivadmin_group_getdn(int g) { return h(col(g, 1)); }
int ivadmin_group_getcn(int g) { return h(col(g, 2)); }
int ivadmin_group_getdescription(int g) { return h(col(g, 3)); }

static int group_members(int ctx, const char *id, int count, const char **users, int add, int *rsp)
{
	int i;
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM groups WHERE id = ? AND am = 1", "s", id, NULL))
		return FAIL(rsp, E_MISSING, "Group %s does not exist", id);
	for (i = 0; i < count; i++) {
		if (!exists("SELECT id FROM users WHERE id = ? AND am = 1", "s", users[i], NULL))
			return FAIL(rsp, E_MISSING, "User %s does not exist", users[i]);
		if (exists("SELECT usr FROM members WHERE grp = ? AND usr = ?", "ss", id, users[i]) == add)
			return FAIL(rsp, add ? E_EXISTS : E_MISSING, add ? "User %s is already a member of %s"
				: "User %s is not a member of %s", users[i], id);
	}
	for (i = 0; i < count; i++)
		run(add ? "INSERT INTO members(grp, usr) VALUES(?, ?)" : "DELETE FROM members WHERE grp = ? AND usr = ?",
			"ss", id, users[i]);
	return OK(rsp);
}

int ivadmin_group_addmembers(int ctx, const char *id, int count, const char **users, int *rsp)
{ return group_members(ctx, id, count, users, 1, rsp); }
int ivadmin_group_removemembers(int ctx, const char *id, int count, const char **users, int *rsp)
{ return group_members(ctx, id, count, users, 0, rsp); }

int ivadmin_group_getmembers(int ctx, const char *id, int *count, char ***users, int *rsp)
{
	*count = 0;
	*users = NULL;
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM groups WHERE id = ? AND am = 1", "s", id, NULL))
		return FAIL(rsp, E_MISSING, "Group %s does not exist", id);
	names(query("SELECT usr FROM members WHERE grp = ? ORDER BY usr", "s", id), count, users);
	return OK(rsp);
}

int ivadmin_group_list(int ctx, const char *pattern, int max, int *count, char ***ids, int *rsp)
{
	*count = 0;
	*ids = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM groups WHERE am = 1 AND id GLOB ? ORDER BY id LIMIT ?", "si",
		pattern ? pattern : "*", max > 0 ? max : -1), count, ids);
	return OK(rsp);
}

/* ---------------------------------------------------------------- ACLs */

int ivadmin_acl_create(int ctx, const char *id, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("INSERT INTO acls(id) VALUES(?)", "s", id), "ACL", id);
}

int ivadmin_acl_delete(int ctx, const char *id, int *rsp)
{
	CTX(ctx, rsp);
	if (exists("SELECT name FROM objects WHERE acl = ?", "s", id, NULL))
		return FAIL(rsp, E_INVALID, "ACL %s is attached to an object", id);
	if (!changed(rsp, run("DELETE FROM acls WHERE id = ?", "s", id), "ACL", id))
		return 0;
	run("DELETE FROM acl_entries WHERE acl = ?", "s", id);
	return 1;
}

int ivadmin_acl_list(int ctx, int *count, char ***ids, int *rsp)
{
	*count = 0;
	*ids = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM acls ORDER BY id", NULL), count, ids);
	return OK(rsp);
}

int ivadmin_acl_get(int ctx, const char *id, int *acl, int *rsp)
{
	CTX(ctx, rsp);
	*acl = first(query("SELECT id FROM acls WHERE id = ?", "s", id));
	return *acl ? OK(rsp) : FAIL(rsp, E_MISSING, "ACL %s does not exist", id);
}

static int acl_set(int ctx, const char *id, const char *kind, const char *name, const char *perms, int *rsp)
{
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM acls WHERE id = ?", "s", id, NULL))
		return FAIL(rsp, E_MISSING, "ACL %s does not exist", id);
	if (!strcmp(kind, "user") && !exists("SELECT id FROM users WHERE id = ? AND am = 1", "s", name, NULL))
		return FAIL(rsp, E_MISSING, "User %s does not exist", name);
	if (!strcmp(kind, "group") && !exists("SELECT id FROM groups WHERE id = ? AND am = 1", "s", name, NULL))
		return FAIL(rsp, E_MISSING, "Group %s does not exist", name);
	run("INSERT OR REPLACE INTO acl_entries(acl, kind, name, perms) VALUES(?, ?, ?, ?)", "ssss",
		id, kind, name, perms ? perms : "");
	return OK(rsp);
}

static int acl_remove(int ctx, const char *id, const char *kind, const char *name, int *rsp)
{
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM acls WHERE id = ?", "s", id, NULL))
		return FAIL(rsp, E_MISSING, "ACL %s does not exist", id);
	return changed(rsp, run("DELETE FROM acl_entries WHERE acl = ? AND kind = ? AND name = ?", "sss",
		id, kind, name), "ACL entry", name);
}

int ivadmin_acl_setuser(int ctx, const char *id, const char *u, const char *p, int *rsp) { return acl_set(ctx, id, "user", u, p, rsp); }
int ivadmin_acl_setgroup(int ctx, const char *id, const char *g, const char *p, int *rsp) { return acl_set(ctx, id, "group", g, p, rsp); }
int ivadmin_acl_setanyother(int ctx, const char *id, const char *p, int *rsp) { return acl_set(ctx, id, "any-other", "any-other", p, rsp); }
int ivadmin_acl_setunauth(int ctx, const char *id, const char *p, int *rsp) { return acl_set(ctx, id, "unauthenticated", "unauthenticated", p, rsp); }
int ivadmin_acl_removeuser(int ctx, const char *id, const char *u, int *rsp) { return acl_remove(ctx, id, "user", u, rsp); }
int ivadmin_acl_removegroup(int ctx, const char *id, const char *g, int *rsp) { return acl_remove(ctx, id, "group", g, rsp); }
int ivadmin_acl_removeanyother(int ctx, const char *id, int *rsp) { return acl_remove(ctx, id, "any-other", "any-other", rsp); }
int ivadmin_acl_removeunauth(int ctx, const char *id, int *rsp) { return acl_remove(ctx, id, "unauthenticated", "unauthenticated", rsp); }

static int acl_entry(int acl, const char *kind, const char *name)
{
	int record = first(query("SELECT perms FROM acl_entries WHERE acl = ? AND kind = ? AND name = ?", "sss",
		col(acl, 0), kind, name));
	int result = h(astrdup(col(record, 0)));
	ivadmin_free(ptr(record));
	return result;
}

int ivadmin_acl_getuser(int acl, const char *u) { return acl_entry(acl, "user", u); }
int ivadmin_acl_getgroup(int acl, const char *g) { return acl_entry(acl, "group", g); }
int ivadmin_acl_getanyother(int acl) { return acl_entry(acl, "any-other", "any-other"); }
int ivadmin_acl_getunauth(int acl) { return acl_entry(acl, "unauthenticated", "unauthenticated"); }

int ivadmin_acl_listusers(int acl, int *count, char ***ids)
{
	names(query("SELECT name FROM acl_entries WHERE acl = ? AND kind = 'user' ORDER BY name", "s", col(acl, 0)), count, ids);
	return 1;
}

int ivadmin_acl_listgroups(int acl, int *count, char ***ids)
{
	names(query("SELECT name FROM acl_entries WHERE acl = ? AND kind = 'group' ORDER BY name", "s", col(acl, 0)), count, ids);
	return 1;
}

/* ---------------------------------------------------------------- protected objects */

/* A name without its trailing slash ("/" stays "/"). */
static void trim(char *out, size_t size, const char *name)
{
	size_t n;
	snprintf(out, size, "%s", name ? name : "");
	n = strlen(out);
	while (n > 1 && out[n - 1] == '/')
		out[--n] = 0;
}

/* An object exists when it was created, or when an object below it was. */
static int object_exists(const char *name)
{
	char below[4096];
	snprintf(below, sizeof below, "%s/*", strcmp(name, "/") ? name : "");
	return exists("SELECT name FROM objects WHERE name = ? OR name GLOB ?", "ss", name, below);
}

/* The value of a column (acl, pop or rule) on the object or on its nearest ancestor that has one. */
static char *effective(const char *name, const char *column)
{
	char path[4096], sql[128], *slash;
	snprintf(path, sizeof path, "%s", name);
	snprintf(sql, sizeof sql, "SELECT %s FROM objects WHERE name = ? AND %s IS NOT NULL", column, column);
	for (;;) {
		int record = first(query(sql, "s", path));
		if (record) {
			char *value = astrdup(col(record, 0));
			ivadmin_free(ptr(record));
			return value;
		}
		if (!strcmp(path, "/"))
			return NULL;
		slash = strrchr(path, '/');
		if (!slash)
			return NULL;
		if (slash == path)
			slash[1] = 0;
		else
			*slash = 0;
	}
}

int ivadmin_protobj_create(int ctx, const char *name, int type, const char *desc, int *rsp)
{
	CTX(ctx, rsp);
	if (!name || name[0] != '/')
		return FAIL(rsp, E_INVALID, "Object name %s must start with /", name ? name : "");
	return changed(rsp, run("INSERT INTO objects(name, type, description) VALUES(?, ?, ?)", "sis",
		name, type, desc), "Object", name);
}

int ivadmin_protobj_delete(int ctx, const char *name, int *rsp)
{
	CTX(ctx, rsp);
	if (!changed(rsp, run("DELETE FROM objects WHERE name = ?", "s", name), "Object", name))
		return 0;
	run("DELETE FROM attrs WHERE obj = ?", "s", name);
	return 1;
}

int ivadmin_protobj_exists(int ctx, const char *name, int *found, int *rsp)
{
	char n[4096];
	*found = 0;
	CTX(ctx, rsp);
	trim(n, sizeof n, name);
	*found = object_exists(n);
	return OK(rsp);
}

static int attach(int ctx, const char *name, const char *column, const char *table, const char *id, int *rsp)
{
	char sql[128];
	CTX(ctx, rsp);
	if (id) {
		snprintf(sql, sizeof sql, "SELECT id FROM %s WHERE id = ?", table);
		if (!exists(sql, "s", id, NULL))
			return FAIL(rsp, E_MISSING, "%s %s does not exist", table, id);
	}
	if (!object_exists(name))
		return FAIL(rsp, E_MISSING, "Object %s does not exist", name);
	/* An implicit object becomes an explicit one when policy is attached to it. */
	run("INSERT OR IGNORE INTO objects(name, type) VALUES(?, 0)", "s", name);
	snprintf(sql, sizeof sql, "UPDATE objects SET %s = ? WHERE name = ?", column);
	run(sql, "ss", id, name);
	return OK(rsp);
}

int ivadmin_protobj_attachacl(int ctx, const char *o, const char *acl, int *rsp) { return attach(ctx, o, "acl", "acls", acl, rsp); }
int ivadmin_protobj_detachacl(int ctx, const char *o, int *rsp) { return attach(ctx, o, "acl", "acls", NULL, rsp); }
int ivadmin_protobj_attachauthzrule(int ctx, const char *o, const char *r, int *rsp) { return attach(ctx, o, "rule", "rules", r, rsp); }
int ivadmin_protobj_detachauthzrule(int ctx, const char *o, int *rsp) { return attach(ctx, o, "rule", "rules", NULL, rsp); }
int ivadmin_pop_attach(int ctx, const char *pop, const char *o, int *rsp) { return attach(ctx, o, "pop", "pops", pop, rsp); }
int ivadmin_pop_detach(int ctx, const char *o, int *rsp) { return attach(ctx, o, "pop", "pops", NULL, rsp); }

/* Record columns: name, type, description, policy attachable, acl, pop, rule, then the effective three. */
int ivadmin_protobj_get3(int ctx, const char *name, void *in, int *obj, void *out, int *count, void **results, int *rsp)
{
	char n[4096], *eff[3];
	const char *column[3] = { "acl", "pop", "rule" };
	int i, record;
	rows r;
	*obj = 0;
	*count = 0;
	*results = NULL;
	CTX(ctx, rsp);
	trim(n, sizeof n, name);
	if (!object_exists(n))
		return FAIL(rsp, E_MISSING, "Object %s does not exist", n);
	for (i = 0; i < 3; i++)
		eff[i] = effective(n, column[i]);
	r = query("SELECT ?1, COALESCE(o.type, 0), o.description, COALESCE(o.pa, 1), o.acl, o.pop, o.rule, ?2, ?3, ?4"
		" FROM (SELECT 1) LEFT JOIN objects o ON o.name = ?1", "ssss", n, eff[0], eff[1], eff[2]);
	record = first(r);
	for (i = 0; i < 3; i++)
		ivadmin_free(eff[i]);
	*obj = record;
	return OK(rsp);
}

int ivadmin_protobj_gettype(int o) { return coli(o, 1); }
int ivadmin_protobj_getdesc(int o) { return h(col(o, 2)); }
int ivadmin_protobj_getpolicyattachable(int o) { return coli(o, 3); }
int ivadmin_protobj_getaclid(int o) { return h(col(o, 4)); }
int ivadmin_protobj_getpopid(int o) { return h(col(o, 5)); }
int ivadmin_protobj_getauthzruleid(int o) { return h(col(o, 6)); }
int ivadmin_protobj_geteffaclid(int o) { return h(col(o, 7)); }
int ivadmin_protobj_geteffpopid(int o) { return h(col(o, 8)); }
int ivadmin_protobj_geteffauthzruleid(int o) { return h(col(o, 9)); }

/* The direct children of a name, as full names. */
int ivadmin_protobj_list3(int ctx, const char *parent, void *in, int *count, char ***objs, void *out,
	int *rcount, void **results, int *rsp)
{
	char n[4096], below[4096];
	*count = 0;
	*objs = NULL;
	*rcount = 0;
	*results = NULL;
	CTX(ctx, rsp);
	trim(n, sizeof n, parent);
	if (strcmp(n, "/") && !object_exists(n))
		return FAIL(rsp, E_MISSING, "Object %s does not exist", n);
	snprintf(below, sizeof below, "%s/", strcmp(n, "/") ? n : "");
	names(query("SELECT DISTINCT ?1 || substr(name, length(?1) + 1,"
		" CASE WHEN instr(substr(name, length(?1) + 1), '/') > 0"
		" THEN instr(substr(name, length(?1) + 1), '/') - 1 ELSE length(name) END) AS child"
		" FROM objects WHERE substr(name, 1, length(?1)) = ?1 AND length(name) > length(?1) ORDER BY child",
		"s", below), count, objs);
	return OK(rsp);
}

int ivadmin_protobj_attrput(int ctx, const char *o, const char *key, const char *value, int *rsp)
{
	CTX(ctx, rsp);
	if (!exists("SELECT name FROM objects WHERE name = ?", "s", o, NULL))
		return FAIL(rsp, E_MISSING, "Object %s does not exist", o);
	run("INSERT OR IGNORE INTO attrs(obj, key, value) VALUES(?, ?, ?)", "sss", o, key, value ? value : "");
	return OK(rsp);
}

int ivadmin_protobj_attrget(int o, const char *key, int *count, char ***values)
{
	names(query("SELECT value FROM attrs WHERE obj = ? AND key = ? ORDER BY rowid", "ss", col(o, 0), key), count, values);
	return 1;
}

int ivadmin_protobj_attrlist(int o, int *count, char ***keys)
{
	names(query("SELECT DISTINCT key FROM attrs WHERE obj = ? ORDER BY key", "s", col(o, 0)), count, keys);
	return 1;
}

int ivadmin_protobj_attrdelkey(int ctx, const char *o, const char *key, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("DELETE FROM attrs WHERE obj = ? AND key = ?", "ss", o, key) ? 1 : 0, "Attribute", key);
}

int ivadmin_protobj_attrdelval(int ctx, const char *o, const char *key, const char *value, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("DELETE FROM attrs WHERE obj = ? AND key = ? AND value = ?", "sss", o, key, value) ? 1 : 0,
		"Attribute value", value);
}

/* ---------------------------------------------------------------- object spaces */

int ivadmin_objectspace_create(int ctx, const char *name, int type, const char *desc, int *rsp)
{
	CTX(ctx, rsp);
	if (!name || name[0] != '/')
		return FAIL(rsp, E_INVALID, "Object space name %s must start with /", name ? name : "");
	return changed(rsp, run("INSERT INTO objects(name, type, description, space) VALUES(?, ?, ?, 1)", "sis",
		name, type, desc), "Object space", name);
}

int ivadmin_objectspace_delete(int ctx, const char *name, int *rsp)
{
	char below[4096];
	CTX(ctx, rsp);
	if (!changed(rsp, run("DELETE FROM objects WHERE name = ? AND space = 1", "s", name), "Object space", name))
		return 0;
	snprintf(below, sizeof below, "%s/*", name);
	run("DELETE FROM attrs WHERE obj = ? OR obj GLOB ?", "ss", name, below);
	run("DELETE FROM objects WHERE name GLOB ?", "s", below);
	return 1;
}

int ivadmin_objectspace_list(int ctx, int *count, char ***spaces, int *rsp)
{
	*count = 0;
	*spaces = NULL;
	CTX(ctx, rsp);
	names(query("SELECT name FROM objects WHERE space = 1 ORDER BY name", NULL), count, spaces);
	return OK(rsp);
}

/* ---------------------------------------------------------------- actions and action groups */

int ivadmin_action_create_in_group(int ctx, const char *id, const char *desc, const char *type, const char *grp, int *rsp)
{
	CTX(ctx, rsp);
	if (!id || strlen(id) != 1)
		return FAIL(rsp, E_INVALID, "Action %s must be one character", id ? id : "");
	if (!exists("SELECT id FROM action_groups WHERE id = ?", "s", grp, NULL))
		return FAIL(rsp, E_MISSING, "Action group %s does not exist", grp);
	return changed(rsp, run("INSERT INTO actions(grp, id, description, type) VALUES(?, ?, ?, ?)", "ssss",
		grp, id, desc, type), "Action", id);
}

int ivadmin_action_delete_from_group(int ctx, const char *id, const char *grp, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("DELETE FROM actions WHERE grp = ? AND id = ?", "ss", grp, id), "Action", id);
}

int ivadmin_action_create(int ctx, const char *id, const char *desc, const char *type, int *rsp)
{ return ivadmin_action_create_in_group(ctx, id, desc, type, "primary", rsp); }
int ivadmin_action_delete(int ctx, const char *id, int *rsp)
{ return ivadmin_action_delete_from_group(ctx, id, "primary", rsp); }

/* Handles of records (id, description, type), in an arena array of ints. */
int ivadmin_action_list_in_group(int ctx, const char *grp, int *count, int **actions, int *rsp)
{
	rows r;
	int i;
	*count = 0;
	*actions = NULL;
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM action_groups WHERE id = ?", "s", grp, NULL))
		return FAIL(rsp, E_MISSING, "Action group %s does not exist", grp);
	r = query("SELECT id, description, type FROM actions WHERE grp = ? ORDER BY id", "s", grp);
	*count = r.count;
	*actions = amalloc((r.count ? r.count : 1) * sizeof(int));
	for (i = 0; i < r.count; i++)
		(*actions)[i] = h(r.cell[i]);
	free(r.cell);
	return OK(rsp);
}

int ivadmin_action_list(int ctx, int *count, int **actions, int *rsp)
{ return ivadmin_action_list_in_group(ctx, "primary", count, actions, rsp); }

int ivadmin_action_getid(int a) { return h(col(a, 0)); }
int ivadmin_action_getdescription(int a) { return h(col(a, 1)); }
int ivadmin_action_gettype(int a) { return h(col(a, 2)); }

int ivadmin_action_group_create(int ctx, const char *grp, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("INSERT INTO action_groups(id) VALUES(?)", "s", grp), "Action group", grp);
}

int ivadmin_action_group_delete(int ctx, const char *grp, int *rsp)
{
	CTX(ctx, rsp);
	if (grp && !strcmp(grp, "primary"))
		return FAIL(rsp, E_INVALID, "The primary action group cannot be deleted");
	if (!changed(rsp, run("DELETE FROM action_groups WHERE id = ?", "s", grp), "Action group", grp))
		return 0;
	run("DELETE FROM actions WHERE grp = ?", "s", grp);
	return 1;
}

int ivadmin_action_group_list(int ctx, int *count, char ***grps, int *rsp)
{
	*count = 0;
	*grps = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM action_groups ORDER BY id", NULL), count, grps);
	return OK(rsp);
}

/* ---------------------------------------------------------------- POPs */

#define FORBIDDEN 1000

static int pop_set(int ctx, const char *id, const char *sql, const char *fmt, int value, const char *text, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, fmt[0] == 's' ? run(sql, fmt, text, id) : run(sql, fmt, value, id), "POP", id);
}

int ivadmin_pop_create(int ctx, const char *id, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("INSERT INTO pops(id) VALUES(?)", "s", id), "POP", id);
}

int ivadmin_pop_delete(int ctx, const char *id, int *rsp)
{
	CTX(ctx, rsp);
	if (exists("SELECT name FROM objects WHERE pop = ?", "s", id, NULL))
		return FAIL(rsp, E_INVALID, "POP %s is attached to an object", id);
	if (!changed(rsp, run("DELETE FROM pops WHERE id = ?", "s", id), "POP", id))
		return 0;
	run("DELETE FROM ipauth WHERE pop = ?", "s", id);
	return 1;
}

int ivadmin_pop_list(int ctx, int *count, char ***ids, int *rsp)
{
	*count = 0;
	*ids = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM pops ORDER BY id", NULL), count, ids);
	return OK(rsp);
}

int ivadmin_pop_find(int ctx, const char *id, int *count, char ***objs, int *rsp)
{
	*count = 0;
	*objs = NULL;
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM pops WHERE id = ?", "s", id, NULL))
		return FAIL(rsp, E_MISSING, "POP %s does not exist", id);
	names(query("SELECT name FROM objects WHERE pop = ? ORDER BY name", "s", id), count, objs);
	return OK(rsp);
}

/* Record columns: id, description, days, start, end, reference, anyother, warn, audit, qop. */
int ivadmin_pop_get(int ctx, const char *id, int *pop, int *rsp)
{
	CTX(ctx, rsp);
	*pop = first(query("SELECT id, description, days, start, end, reference, anyother, warn, audit, qop"
		" FROM pops WHERE id = ?", "s", id));
	return *pop ? OK(rsp) : FAIL(rsp, E_MISSING, "POP %s does not exist", id);
}

int ivadmin_pop_getdescription(int pop) { return h(col(pop, 1)); }
int ivadmin_pop_getwarnmode(int pop) { return coli(pop, 7); }
int ivadmin_pop_getauditlevel(int pop) { return coli(pop, 8); }
int ivadmin_pop_getqop(int pop) { return h(col(pop, 9)); }

int ivadmin_pop_gettod(int pop, int *days, int *start, int *end, int *reference)
{
	*days = coli(pop, 2);
	*start = coli(pop, 3);
	*end = coli(pop, 4);
	*reference = coli(pop, 5);
	return 1;
}

int ivadmin_pop_getanyothernw(int pop, int *level)
{
	*level = coli(pop, 6);
	return 1;
}

int ivadmin_pop_setdescription(int ctx, const char *id, const char *d, int *rsp)
{ return pop_set(ctx, id, "UPDATE pops SET description = ? WHERE id = ?", "ss", 0, d, rsp); }
int ivadmin_pop_setwarnmode(int ctx, const char *id, int mode, int *rsp)
{ return pop_set(ctx, id, "UPDATE pops SET warn = ? WHERE id = ?", "is", mode != 0, NULL, rsp); }
int ivadmin_pop_setanyothernw(int ctx, const char *id, int level, int *rsp)
{ return pop_set(ctx, id, "UPDATE pops SET anyother = ? WHERE id = ?", "is", level, NULL, rsp); }
int ivadmin_pop_setanyothernw_forbidden(int ctx, const char *id, int *rsp)
{ return ivadmin_pop_setanyothernw(ctx, id, FORBIDDEN, rsp); }

int ivadmin_pop_setauditlevel(int ctx, const char *id, int level, int *rsp)
{
	if (level < 0 || level > 15)
		return FAIL(rsp, E_INVALID, "Invalid audit level %d", level);
	return pop_set(ctx, id, "UPDATE pops SET audit = ? WHERE id = ?", "is", level, NULL, rsp);
}

int ivadmin_pop_setqop(int ctx, const char *id, const char *qop, int *rsp)
{
	if (!qop || (strcmp(qop, "none") && strcmp(qop, "integrity") && strcmp(qop, "privacy")))
		return FAIL(rsp, E_INVALID, "Invalid quality of protection %s", qop ? qop : "");
	return pop_set(ctx, id, "UPDATE pops SET qop = ? WHERE id = ?", "ss", 0, qop, rsp);
}

int ivadmin_pop_settod(int ctx, const char *id, int days, int start, int end, int reference, int *rsp)
{
	CTX(ctx, rsp);
	if (days < 0 || days > 127 || start < 0 || start > 1440 || end < 0 || end > 1440 || reference < 0 || reference > 1)
		return FAIL(rsp, E_INVALID, "Invalid time of day for POP %s", id);
	return changed(rsp, run("UPDATE pops SET days = ?, start = ?, end = ?, reference = ? WHERE id = ?", "iiiis",
		days, start, end, reference, id), "POP", id);
}

/* The entries in three malloc'd arrays, which the runtime copies and frees. */
int ivadmin_pop_getipauth(int pop, int *count, int64_t **networks, int64_t **netmasks, int **levels)
{
	rows r = query("SELECT network, netmask, level FROM ipauth WHERE pop = ? ORDER BY network, netmask", "s", col(pop, 0));
	int i;
	*count = r.count;
	*networks = malloc((r.count + 1) * sizeof(int64_t));
	*netmasks = malloc((r.count + 1) * sizeof(int64_t));
	*levels = malloc((r.count + 1) * sizeof(int));
	for (i = 0; i < r.count; i++) {
		char **row = (char **)r.cell[i];
		(*networks)[i] = atoll(row[0]);
		(*netmasks)[i] = atoll(row[1]);
		(*levels)[i] = atoi(row[2]);
	}
	drop(r);
	return 1;
}

int ivadmin_pop_setipauth(int ctx, const char *id, int64_t network, int64_t netmask, int level, int *rsp)
{
	char sql[] = "INSERT OR REPLACE INTO ipauth(pop, network, netmask, level) VALUES(?, ?, ?, ?)";
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM pops WHERE id = ?", "s", id, NULL))
		return FAIL(rsp, E_MISSING, "POP %s does not exist", id);
	run(sql, "slli", id, network, netmask, level);
	return OK(rsp);
}

int ivadmin_pop_setipauth_forbidden(int ctx, const char *id, int64_t network, int64_t netmask, int *rsp)
{ return ivadmin_pop_setipauth(ctx, id, network, netmask, FORBIDDEN, rsp); }

int ivadmin_pop_removeipauth(int ctx, const char *id, const char *network, const char *netmask, int *rsp)
{
	struct in_addr net, mask;
	CTX(ctx, rsp);
	if (!network || !netmask || inet_pton(AF_INET, network, &net) != 1 || inet_pton(AF_INET, netmask, &mask) != 1)
		return FAIL(rsp, E_INVALID, "Invalid network %s/%s", network ? network : "", netmask ? netmask : "");
	return changed(rsp, run("DELETE FROM ipauth WHERE pop = ? AND network = ? AND netmask = ?", "sll",
		id, (int64_t)ntohl(net.s_addr), (int64_t)ntohl(mask.s_addr)), "IP auth entry", network);
}

/* ---------------------------------------------------------------- authorization rules */

int ivadmin_authzrule_create(int ctx, const char *id, const char *desc, const char *text, const char *reason, int *rsp)
{
	CTX(ctx, rsp);
	if (!text || !*text)
		return FAIL(rsp, E_INVALID, "Rule %s has no rule text", id);
	return changed(rsp, run("INSERT INTO rules(id, description, text, reason) VALUES(?, ?, ?, ?)", "ssss",
		id, desc, text, reason), "Rule", id);
}

int ivadmin_authzrule_delete(int ctx, const char *id, int *rsp)
{
	CTX(ctx, rsp);
	if (exists("SELECT name FROM objects WHERE rule = ?", "s", id, NULL))
		return FAIL(rsp, E_INVALID, "Rule %s is attached to an object", id);
	return changed(rsp, run("DELETE FROM rules WHERE id = ?", "s", id), "Rule", id);
}

int ivadmin_authzrule_list(int ctx, int *count, char ***ids, int *rsp)
{
	*count = 0;
	*ids = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM rules ORDER BY id", NULL), count, ids);
	return OK(rsp);
}

int ivadmin_authzrule_get(int ctx, const char *id, int *rule, int *rsp)
{
	CTX(ctx, rsp);
	*rule = first(query("SELECT id, description, text, reason FROM rules WHERE id = ?", "s", id));
	return *rule ? OK(rsp) : FAIL(rsp, E_MISSING, "Rule %s does not exist", id);
}

int ivadmin_authzrule_getdescription(int rule) { return h(col(rule, 1)); }
int ivadmin_authzrule_getruletext(int rule) { return h(col(rule, 2)); }
int ivadmin_authzrule_getfailreason(int rule) { return h(col(rule, 3)); }

static int rule_set(int ctx, const char *id, const char *sql, const char *value, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run(sql, "ss", value, id), "Rule", id);
}

int ivadmin_authzrule_setdescription(int ctx, const char *id, const char *v, int *rsp)
{ return rule_set(ctx, id, "UPDATE rules SET description = ? WHERE id = ?", v, rsp); }
int ivadmin_authzrule_setruletext(int ctx, const char *id, const char *v, int *rsp)
{
	if (!v || !*v)
		return FAIL(rsp, E_INVALID, "Rule %s has no rule text", id);
	return rule_set(ctx, id, "UPDATE rules SET text = ? WHERE id = ?", v, rsp);
}
int ivadmin_authzrule_setfailreason(int ctx, const char *id, const char *v, int *rsp)
{ return rule_set(ctx, id, "UPDATE rules SET reason = ? WHERE id = ?", v, rsp); }

/* ---------------------------------------------------------------- SSO resources and credentials */

int ivadmin_ssoweb_create(int ctx, const char *id, const char *desc, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("INSERT INTO ssoweb(id, description) VALUES(?, ?)", "ss", id, desc), "SSO resource", id);
}

int ivadmin_ssoweb_delete(int ctx, const char *id, int *rsp)
{
	CTX(ctx, rsp);
	if (!changed(rsp, run("DELETE FROM ssoweb WHERE id = ?", "s", id), "SSO resource", id))
		return 0;
	run("DELETE FROM ssocreds WHERE target = ?", "s", id);
	return 1;
}

int ivadmin_ssoweb_list(int ctx, int *count, char ***ids, int *rsp)
{
	*count = 0;
	*ids = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM ssoweb ORDER BY id", NULL), count, ids);
	return OK(rsp);
}

int ivadmin_ssoweb_get(int ctx, const char *id, int *web, int *rsp)
{
	CTX(ctx, rsp);
	*web = first(query("SELECT id, description FROM ssoweb WHERE id = ?", "s", id));
	return *web ? OK(rsp) : FAIL(rsp, E_MISSING, "SSO resource %s does not exist", id);
}

int ivadmin_ssoweb_getdescription(int web) { return h(col(web, 1)); }

int ivadmin_ssocred_create(int ctx, const char *target, int type, const char *user, const char *ssouser,
	const char *ssopwd, int *rsp)
{
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM ssoweb WHERE id = ?", "s", target, NULL))
		return FAIL(rsp, E_MISSING, "SSO resource %s does not exist", target);
	if (!exists("SELECT id FROM users WHERE id = ? AND am = 1", "s", user, NULL))
		return FAIL(rsp, E_MISSING, "User %s does not exist", user);
	return changed(rsp, run("INSERT INTO ssocreds(target, type, usr, ssouser, ssopwd) VALUES(?, ?, ?, ?, ?)", "sisss",
		target, type, user, ssouser, ssopwd), "SSO credential", target);
}

int ivadmin_ssocred_delete(int ctx, const char *target, int type, const char *user, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("DELETE FROM ssocreds WHERE target = ? AND type = ? AND usr = ?", "sis",
		target, type, user), "SSO credential", target);
}

int ivadmin_ssocred_set(int ctx, const char *target, int type, const char *user, const char *ssouser,
	const char *ssopwd, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("UPDATE ssocreds SET ssouser = ?, ssopwd = ? WHERE target = ? AND type = ? AND usr = ?",
		"sssis", ssouser, ssopwd, target, type, user), "SSO credential", target);
}

/* Record columns: target, SSO user, SSO password. */
int ivadmin_ssocred_get(int ctx, const char *target, int type, const char *user, int *cred, int *rsp)
{
	CTX(ctx, rsp);
	*cred = first(query("SELECT target, ssouser, ssopwd FROM ssocreds WHERE target = ? AND type = ? AND usr = ?",
		"sis", target, type, user));
	return *cred ? OK(rsp) : FAIL(rsp, E_MISSING, "SSO credential %s for %s does not exist", target, user);
}

int ivadmin_ssocred_getid(int cred) { return h(col(cred, 0)); }
int ivadmin_ssocred_getssouser(int cred) { return h(col(cred, 1)); }
int ivadmin_ssocred_getssopassword(int cred) { return h(col(cred, 2)); }

int ivadmin_ssocred_list(int ctx, const char *user, int *count, int **creds, int *rsp)
{
	rows r;
	int i;
	*count = 0;
	*creds = NULL;
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM users WHERE id = ? AND am = 1", "s", user, NULL))
		return FAIL(rsp, E_MISSING, "User %s does not exist", user);
	r = query("SELECT target, ssouser, ssopwd FROM ssocreds WHERE usr = ? ORDER BY target", "s", user);
	*count = r.count;
	*creds = amalloc((r.count ? r.count : 1) * sizeof(int));
	for (i = 0; i < r.count; i++)
		(*creds)[i] = h(r.cell[i]);
	free(r.cell);
	return OK(rsp);
}

/* ---------------------------------------------------------------- domains */

int ivadmin_domain_create(int ctx, const char *id, const char *admin, const char *pwd, const char *desc, int *rsp)
{
	CTX(ctx, rsp);
	if (!admin || !*admin || !pwd || !*pwd)
		return FAIL(rsp, E_INVALID, "Domain %s needs an administrator and a password", id);
	return changed(rsp, run("INSERT INTO domains(id, admin, pwd, description) VALUES(?, ?, ?, ?)", "ssss",
		id, admin, pwd, desc), "Domain", id);
}

int ivadmin_domain_delete(int ctx, const char *id, int registry, int *rsp)
{
	CTX(ctx, rsp);
	if (id && !strcmp(id, "Default"))
		return FAIL(rsp, E_INVALID, "The Default domain cannot be deleted");
	return changed(rsp, run("DELETE FROM domains WHERE id = ?", "s", id), "Domain", id);
}

int ivadmin_domain_get(int ctx, const char *id, int *domain, int *rsp)
{
	*domain = 0;
	CTX(ctx, rsp);
	*domain = first(query("SELECT id, description FROM domains WHERE id = ?", "s", id));
	return *domain ? OK(rsp) : FAIL(rsp, E_MISSING, "Domain %s does not exist", id);
}

int ivadmin_domain_getid(int domain) { return h(col(domain, 0)); }
int ivadmin_domain_getdescription(int domain) { return h(col(domain, 1)); }

int ivadmin_domain_setdescription(int ctx, const char *id, const char *desc, int *rsp)
{
	CTX(ctx, rsp);
	return changed(rsp, run("UPDATE domains SET description = ? WHERE id = ?", "ss", desc, id), "Domain", id);
}

int ivadmin_domain_list(int ctx, int *count, char ***ids, int *rsp)
{
	*count = 0;
	*ids = NULL;
	CTX(ctx, rsp);
	names(query("SELECT id FROM domains ORDER BY id", NULL), count, ids);
	return OK(rsp);
}

/*
 * ---------------------------------------------------------------- servers
 * A server that commands other servers is not rebuilt: configuring records a server named
 * application-host, and replicate and tasks answer for a recorded server only.
 */

int ivadmin_cfg_configureserver2(int ctx, const char *cfg, const char *kdb, const char *app, const char *host,
	int mode, const char *pwd, int listen, int port, int refresh, int kdblife, int ssltimeout,
	const char *cert, const char *aznhost, int *rsp)
{
	char id[1024];
	CTX(ctx, rsp);
	if (!app || !*app || !host || !*host)
		return FAIL(rsp, E_INVALID, "A server needs an application name and a host name");
	snprintf(id, sizeof id, "%s-%s", app, host);
	return changed(rsp, run("INSERT INTO servers(id, app, host, mode, port) VALUES(?, ?, ?, ?, ?)", "sssii",
		id, app, host, mode, listen ? port : 0), "Server", id);
}

int ivadmin_cfg_unconfigureserver(int ctx, const char *cfg, const char *app, const char *host, int *rsp)
{
	char id[1024];
	CTX(ctx, rsp);
	snprintf(id, sizeof id, "%s-%s", app ? app : "", host ? host : "");
	return changed(rsp, run("DELETE FROM servers WHERE id = ?", "s", id), "Server", id);
}

int ivadmin_server_replicate(int ctx, const char *server, int *rsp)
{
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM servers WHERE id = ?", "s", server, NULL))
		return FAIL(rsp, E_MISSING, "Server %s does not exist", server ? server : "");
	return OK(rsp);
}

int ivadmin_server_performtask(int ctx, const char *server, const char *task, int in, int out, int *count,
	char ***results, int *rsp)
{
	char line[2048];
	*count = 0;
	*results = NULL;
	CTX(ctx, rsp);
	if (!exists("SELECT id FROM servers WHERE id = ?", "s", server, NULL))
		return FAIL(rsp, E_MISSING, "Server %s does not exist", server ? server : "");
	snprintf(line, sizeof line, "%s: %s done", server, task ? task : "");
	*count = 1;
	*results = amalloc(sizeof(char *));
	(*results)[0] = astrdup(line);
	return OK(rsp);
}
