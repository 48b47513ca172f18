/* A plain stand-in for the native storage library "usi" that NI.USI.Api binds, which can't be had
 * here. It is not that library: it reads one store type, StubText, a small UTF-8 text file that it
 * parses itself (format in README.md), and exports only the functions that the plug-in's jobs reach.
 * Every handle it gives out is an Obj, freed by usiRelease when its last holder lets it go. */
#include <ctype.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* statuses, as tUsiStatus */
enum { OK = 0, ERR_ILLEGAL_PARAMETER = -1007, ERR_CONVERSION = -1002, ERR_WRONG_TYPE = -1100,
       ERR_CONTAINER_INDEX = -1102, ERR_INSTLIST_INDEX = -1200, ERR_NOT_MY_FILE = -1309,
       ERR_PATH = -1500, ERR_NO_ATTRIBUTE = -1601, ERR_NO_MATRIX = -1602, ERR_CANNOT_OPEN = -1900,
       ERR_UNKNOWN_STORETYPE = -1906, ERR_BULK_READ = -2105 };
/* value types, as tUsiType: 1 to 10 are int8 ... float64 in the order of TYPES */
enum { T_NONE = 0, T_STRING = 23, T_TIME = 30 };

static const struct { const char *name; int type; size_t size; } TYPES[] = {
  {"int8", 1, 1}, {"int16", 2, 2}, {"int32", 3, 4}, {"int64", 4, 8}, {"uint8", 5, 1},
  {"uint16", 6, 2}, {"uint32", 7, 4}, {"uint64", 8, 8}, {"float32", 9, 4}, {"float64", 10, 8},
  {"string", T_STRING, sizeof(char *)}, {"time", T_TIME, sizeof(char *)}};
#define NTYPES (sizeof TYPES / sizeof TYPES[0])

/* Properties that the wrapper reads by name, per level (root, group, channel); the rest are custom. */
static const char *const BASE[3][6] = {
  {"name", "description", "title", "author", "datetime"}, {"name", "description"},
  {"name", "description", "unit_string", "minimum", "maximum"}};

typedef struct { uint16_t *begin, *end, *storage_end; } UsiString; /* the tUsiString layout */

/* n items of one type: numbers side by side, or UTF-8 texts (char *) for strings and times */
typedef struct { int type; size_t n; void *data; } Values;
typedef struct { char *name; Values v; } Prop;
typedef struct Elem {
  int level; /* 0 root, 1 group, 2 channel */
  struct Elem *parent, **kids;
  size_t nkids, nprops;
  Prop *props;
  Values values;
} Elem;

enum { K_ENV, K_STORE, K_INSTANCE, K_LIST, K_MATRIX, K_BULK, K_CONTAINER };
typedef struct Obj { int kind, refs; struct Obj *hold; } Obj; /* hold: the object kept alive */
typedef struct { Obj o; char time_format[64]; } Env;
typedef struct { Obj o; Elem *root; } Store;
typedef struct { Obj o; Elem *elem; } Instance; /* also an instance list or a group's matrix */
typedef struct { Obj o; Values *v; int type; } Bulk; /* type: the retrieval type */
typedef struct { Obj o; int type; size_t n; void *data; UsiString *strings; } Container;

static size_t item_size(int type) {
  for (size_t i = 0; i < NTYPES; i++)
    if (TYPES[i].type == type) return TYPES[i].size;
  return 0;
}

static int is_text(int type) { return type == T_STRING || type == T_TIME; }

/* ---- strings ---- */

static char *convert(const char *to, const char *from, const char *in, size_t inlen, size_t *outlen) {
  size_t cap = 2 * inlen + 4, left = cap; /* room for either direction and a NUL */
  char *out = calloc(cap, 1), *dst = out, *src = (char *)in;
  iconv_t cd = iconv_open(to, from);
  iconv(cd, &src, &inlen, &dst, &left);
  iconv_close(cd);
  *outlen = cap - left;
  return out;
}

static void set_text(UsiString *s, const char *utf8) {
  size_t bytes;
  s->begin = (uint16_t *)convert("UTF-16LE", "UTF-8", utf8, strlen(utf8), &bytes);
  s->end = s->begin + bytes / 2;
  s->storage_end = s->end + 1;
}

static char *text_of(const UsiString *s) {
  size_t bytes;
  return convert("UTF-8", "UTF-16LE", (const char *)s->begin, (s->end - s->begin) * 2, &bytes);
}

static int is(const UsiString *s, const char *name) {
  char *text = text_of(s);
  int same = !strcmp(text, name);
  free(text);
  return same;
}

static UsiString *copy_string(const uint16_t *str, size_t len) {
  UsiString *s = malloc(sizeof *s);
  s->begin = calloc(len + 1, 2);
  if (len) memcpy(s->begin, str, len * 2);
  s->end = s->begin + len;
  s->storage_end = s->end + 1;
  return s;
}

UsiString *usiStringCreateW(const uint16_t *str, int *status) {
  size_t len = 0;
  while (str && str[len]) len++;
  return copy_string(str, len);
}

void usiStringFree(UsiString *s, int *status) {
  if (s) free(s->begin);
  free(s);
}

uint16_t *usiStringCStrW(UsiString *s, int *status) { return s->begin; }

/* ---- objects ---- */

void usiInit(void) {}    /* nothing to set up */
void usiCleanup(void) {} /* nothing to tear down */

static void *make(int kind, size_t size, Obj *hold) {
  Obj *o = calloc(1, size);
  o->kind = kind;
  o->refs = 1;
  o->hold = hold;
  if (hold) hold->refs++;
  return o;
}

static void free_values(Values *v) {
  if (is_text(v->type))
    for (size_t i = 0; i < v->n; i++) free(((char **)v->data)[i]);
  free(v->data);
}

static void free_elem(Elem *e) {
  for (size_t i = 0; i < e->nkids; i++) free_elem(e->kids[i]);
  for (size_t i = 0; i < e->nprops; i++) {
    free(e->props[i].name);
    free_values(&e->props[i].v);
  }
  free_values(&e->values);
  free(e->kids);
  free(e->props);
  free(e);
}

void usiRelease(Obj *o) {
  if (!o || --o->refs > 0) return;
  if (o->kind == K_STORE) free_elem(((Store *)o)->root);
  if (o->kind == K_CONTAINER) {
    Container *c = (Container *)o;
    for (size_t i = 0; c->strings && i < c->n; i++) free(c->strings[i].begin);
    free(c->strings);
    free(c->data);
  }
  Obj *hold = o->hold;
  free(o);
  usiRelease(hold);
}

/* ---- containers ---- */

Container *usiCreateContainer(int *status) { return make(K_CONTAINER, sizeof(Container), NULL); }

static Container *text_container(int type, size_t n) {
  Container *c = usiCreateContainer(NULL);
  c->type = type;
  c->n = n;
  c->strings = calloc(n ? n : 1, sizeof *c->strings);
  return c;
}

unsigned usiContainerSize(Container *c, int *status) { return (unsigned)c->n; }

int usiContainerGetType(Container *c, int *status) { return c->type; }

void usiContainerChangeType(Container *c, int type, int *status) {
  if (c->type == T_TIME && type == T_STRING)
    c->type = T_STRING; /* times are held as their text */
  else if (c->type != type)
    *status = ERR_CONVERSION;
}

void usiContainerSetScalarString(Container *c, UsiString *s, int *status) {
  if (c->type != T_NONE) {
    *status = ERR_WRONG_TYPE;
    return;
  }
  c->type = T_STRING;
  c->n = 1;
  c->strings = copy_string(s->begin, s->end - s->begin);
}

UsiString *usiContainerGetStringByIndex(Container *c, unsigned index, int *status) {
  if (c->type != T_STRING || index >= c->n) {
    *status = c->type != T_STRING ? ERR_WRONG_TYPE : ERR_CONTAINER_INDEX;
    return NULL;
  }
  return &c->strings[index];
}

UsiString *usiContainerGetScalarString(Container *c, int *status) {
  UsiString *s = usiContainerGetStringByIndex(c, 0, status);
  return s ? copy_string(s->begin, s->end - s->begin) : NULL;
}

static void *numbers(Container *c, int type, int *status) {
  if (c->type == type && c->n) return c->data;
  *status = ERR_WRONG_TYPE;
  return NULL;
}

#define NUMERIC(NAME, CTYPE, TYPE)                                                                  \
  CTYPE usiContainerGetScalar##NAME(Container *c, int *status) {                                    \
    CTYPE *p = numbers(c, TYPE, status);                                                            \
    return p ? *p : 0;                                                                              \
  }                                                                                                 \
  CTYPE *usiContainerGetArray##NAME(Container *c, int *status) { return numbers(c, TYPE, status); }
NUMERIC(Int8, int8_t, 1)
NUMERIC(Int16, int16_t, 2)
NUMERIC(Int32, int32_t, 3)
NUMERIC(Int64, int64_t, 4)
NUMERIC(UInt8, uint8_t, 5)
NUMERIC(UInt16, uint16_t, 6)
NUMERIC(UInt32, uint32_t, 7)
NUMERIC(UInt64, uint64_t, 8)
NUMERIC(Float32, float, 9)
NUMERIC(Float64, double, 10)

/* ---- environment ---- */

Env *usiGetEnvironment(unsigned clientId, UsiString *type, unsigned version, int *status) {
  Env *env = make(K_ENV, sizeof(Env), NULL);
  strcpy(env->time_format, "YYYYMMDDhhmmssfff");
  return env;
}

/* Keeps the one parameter that the plug-in sets: the format of times given as strings. */
void usiEnvironmentSetParameter(Env *env, UsiString *name, Container *value, int *status) {
  if (!is(name, "usiFormatStringTime") || value->type != T_STRING || value->n != 1) {
    *status = ERR_ILLEGAL_PARAMETER;
    return;
  }
  char *format = text_of(&value->strings[0]);
  snprintf(env->time_format, sizeof env->time_format, "%s", format);
  free(format);
}

/* A time item is the leading digits of yyyyMMddHHmmssfff; the missing ones are taken as in
 * 0000-01-01 00:00:00.000. Y M D h m s f in the format stand for the next digit of their field. */
static void format_time(const char *item, const char *format, char *out) {
  static const char FIELDS[] = "YMDhmsf";
  static const int START[] = {0, 4, 6, 8, 10, 12, 14}, WIDTH[] = {4, 2, 2, 2, 2, 2, 3};
  char digits[] = "00000101000000000";
  int used[7] = {0};
  memcpy(digits, item, strlen(item));
  for (; *format; format++) {
    const char *field = strchr(FIELDS, *format);
    int k = field ? (int)(field - FIELDS) : 0;
    *out++ = field && used[k] < WIDTH[k] ? digits[START[k] + used[k]++] : *format;
  }
  *out = 0;
}

/* ---- StubText files ---- */

static char *trim(char *s) {
  while (isspace((unsigned char)*s)) s++;
  char *end = s + strlen(s);
  while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
  return s;
}

static int parse_item(int type, const char *item, void *dst) {
  char *end = NULL;
  long long i = 0;
  unsigned long long u = 0;
  int fits = 1;
  errno = 0;
  if (type >= 1 && type <= 4) i = strtoll(item, &end, 10);
  if (type >= 5 && type <= 8) {
    u = strtoull(item, &end, 10);
    fits = item[0] != '-';
  }
  switch (type) {
    case 1: fits = i == (int8_t)i; *(int8_t *)dst = (int8_t)i; break;
    case 2: fits = i == (int16_t)i; *(int16_t *)dst = (int16_t)i; break;
    case 3: fits = i == (int32_t)i; *(int32_t *)dst = (int32_t)i; break;
    case 4: *(int64_t *)dst = i; break;
    case 5: fits = fits && u == (uint8_t)u; *(uint8_t *)dst = (uint8_t)u; break;
    case 6: fits = fits && u == (uint16_t)u; *(uint16_t *)dst = (uint16_t)u; break;
    case 7: fits = fits && u == (uint32_t)u; *(uint32_t *)dst = (uint32_t)u; break;
    case 8: *(uint64_t *)dst = u; break;
    case 9: *(float *)dst = strtof(item, &end); break;
    case 10: *(double *)dst = strtod(item, &end); break;
    case T_TIME:
      if (!*item || strlen(item) > 17 || strspn(item, "0123456789") != strlen(item)) return 0;
      /* fall through */
    case T_STRING: *(char **)dst = strdup(item); return 1;
  }
  return fits && !errno && end != item && !*end;
}

/* VALUE: items separated by ';', each trimmed; an empty VALUE has no items. */
static int parse_values(Values *v, const char *type, char *text) {
  size_t t = 0;
  if (v->type != T_NONE) return 0; /* a second values line */
  while (t < NTYPES && strcmp(TYPES[t].name, type)) t++;
  if (t == NTYPES) return 0;
  v->type = TYPES[t].type;
  for (char *item = *text ? text : NULL, *next; item; item = next) {
    next = strchr(item, ';');
    if (next) *next++ = 0;
    v->data = realloc(v->data, (v->n + 1) * TYPES[t].size);
    if (!parse_item(v->type, trim(item), (char *)v->data + v->n * TYPES[t].size)) return 0;
    v->n++;
  }
  return 1;
}

static Elem *add_elem(Elem *parent) {
  Elem *e = calloc(1, sizeof *e);
  e->parent = parent;
  if (parent) {
    e->level = parent->level + 1;
    parent->kids = realloc(parent->kids, (parent->nkids + 1) * sizeof *parent->kids);
    parent->kids[parent->nkids++] = e;
  }
  return e;
}

/* A line is NAME = VALUE or NAME : TYPE = VALUE; [group] and [channel] start new elements. */
static int parse_line(Elem *root, Elem **current, char *line) {
  char *eq = strchr(line, '='), *colon, *name;
  Elem *e = *current;
  Values *v;
  if (!strcmp(line, "[group]")) {
    *current = add_elem(root);
    return 1;
  }
  if (!strcmp(line, "[channel]")) {
    if (root->nkids) *current = add_elem(root->kids[root->nkids - 1]);
    return root->nkids > 0;
  }
  if (!eq) return 0;
  *eq = 0;
  colon = strchr(line, ':');
  if (colon) *colon = 0;
  name = trim(line);
  if (!*name) return 0;
  if (e->level == 2 && !strcmp(name, "values")) {
    v = &e->values;
  } else {
    e->props = realloc(e->props, (e->nprops + 1) * sizeof *e->props);
    e->props[e->nprops].name = strdup(name);
    v = &e->props[e->nprops++].v;
    memset(v, 0, sizeof *v);
  }
  return parse_values(v, colon ? trim(colon + 1) : "string", trim(eq + 1));
}

static Elem *parse_file(FILE *f) {
  Elem *root = add_elem(NULL), *current = root;
  char *line = NULL;
  size_t cap = 0;
  int ok = 1;
  while (ok && getline(&line, &cap, f) >= 0) {
    char *text = trim(line);
    ok = !*text || *text == '#' || parse_line(root, &current, text);
  }
  free(line);
  if (!ok) free_elem(root);
  return ok ? root : NULL;
}

Store *usiEnvironmentConnectFile(Env *env, UsiString *filename, UsiString *storeType, unsigned openmode,
                                 UsiString *taggedModel, void *reserved, int *status) {
  if (!is(storeType, "StubText")) {
    *status = ERR_UNKNOWN_STORETYPE;
    return NULL;
  }
  char *path = text_of(filename);
  FILE *f = fopen(path, "r");
  free(path);
  if (!f) {
    *status = ERR_CANNOT_OPEN;
    return NULL;
  }
  Elem *root = parse_file(f);
  fclose(f);
  if (!root) {
    *status = ERR_NOT_MY_FILE;
    return NULL;
  }
  Store *store = make(K_STORE, sizeof(Store), &env->o);
  store->root = root;
  return store;
}

/* ---- instances ---- */

static Obj *store_of(Obj *o) { return o->kind == K_STORE ? o : o->hold; }

static Instance *instance(int kind, Obj *from, Elem *e, int status_if_none, int *status) {
  if (!e) {
    *status = status_if_none;
    return NULL;
  }
  Instance *i = make(kind, sizeof(Instance), store_of(from));
  i->elem = e;
  return i;
}

static Elem *elem_of(Obj *o, int level) {
  return o->kind == K_INSTANCE && ((Instance *)o)->elem->level == level ? ((Instance *)o)->elem : NULL;
}

Instance *usiNodeGetInstance(Obj *node, UsiString *path, int *status) {
  Elem *e = NULL;
  if (node->kind == K_STORE && is(path, "/##tdm_root")) e = ((Store *)node)->root;
  if (elem_of(node, 2) && is(path, "group")) e = elem_of(node, 2)->parent;
  return instance(K_INSTANCE, node, e, ERR_PATH, status);
}

Instance *usiNodeGetInstList(Obj *node, UsiString *path, int *status) {
  Elem *e = elem_of(node, 0) && is(path, "channelgroups") ? elem_of(node, 0) : NULL;
  if (elem_of(node, 1) && is(path, "channels")) e = elem_of(node, 1);
  return instance(K_LIST, node, e, ERR_PATH, status);
}

unsigned usiInstListSize(Instance *list, int *status) { return (unsigned)list->elem->nkids; }

Instance *usiInstListGetAt(Instance *list, unsigned index, int *status) {
  Elem *e = index < list->elem->nkids ? list->elem->kids[index] : NULL;
  return instance(K_INSTANCE, &list->o, e, ERR_INSTLIST_INDEX, status);
}

Container *usiInstanceGetInstanceAttributes(Instance *inst, int *status) {
  Elem *e = inst->elem;
  Container *c = text_container(T_STRING, 0);
  c->strings = realloc(c->strings, (e->nprops + 1) * sizeof *c->strings);
  for (size_t i = 0; i < e->nprops; i++) {
    int base = 0;
    for (int b = 0; BASE[e->level][b]; b++) base |= !strcmp(BASE[e->level][b], e->props[i].name);
    if (!base) set_text(&c->strings[c->n++], e->props[i].name);
  }
  return c;
}

static Bulk *bulk(Obj *from, Values *v, int *status) {
  if (!v) {
    *status = ERR_NO_ATTRIBUTE;
    return NULL;
  }
  Bulk *b = make(K_BULK, sizeof(Bulk), store_of(from));
  b->v = v;
  b->type = v->type;
  return b;
}

Bulk *usiInstanceGetBulk(Instance *inst, UsiString *name, int *status) {
  Values *v = NULL;
  char *text = text_of(name);
  for (size_t i = 0; i < inst->elem->nprops; i++)
    if (!strcmp(inst->elem->props[i].name, text)) v = &inst->elem->props[i].v;
  free(text);
  return bulk(&inst->o, v, status);
}

Instance *usiInstanceGetTypedMatrix(Instance *group, unsigned matrixType, int *status) {
  return instance(K_MATRIX, &group->o, elem_of(&group->o, 1), ERR_NO_MATRIX, status);
}

Bulk *usiMatrixGetBulk(Instance *matrix, Instance *channel, int *status) {
  Elem *e = elem_of(&channel->o, 2);
  return bulk(&matrix->o, e && e->parent == matrix->elem ? &e->values : NULL, status);
}

/* ---- bulks ---- */

unsigned usiBulkSize(Bulk *b, int *status) { return (unsigned)b->v->n; }

uint64_t usiBulkSize64(Bulk *b, int *status) { return b->v->n; }

int usiBulkGetType(Bulk *b, int *status) { return b->v->type; }

void usiBulkSetRetrievalType(Bulk *b, int type, int *status) {
  if (type == b->v->type || (b->v->type == T_TIME && type == T_STRING))
    b->type = type;
  else
    *status = ERR_CONVERSION;
}

Container *usiBulkGetValuesSubset(Bulk *b, uint64_t skip, uint64_t count, int *status) {
  Values *v = b->v;
  if (skip > v->n || count > v->n - skip) {
    *status = ERR_BULK_READ;
    return NULL;
  }
  if (!is_text(v->type)) {
    Container *c = usiCreateContainer(status);
    size_t size = item_size(v->type);
    c->type = v->type;
    c->n = count;
    c->data = malloc(count * size + 1);
    memcpy(c->data, (char *)v->data + skip * size, count * size);
    return c;
  }
  Container *c = text_container(b->type, count);
  const char *format = ((Env *)b->o.hold->hold)->time_format;
  for (size_t i = 0; i < count; i++) {
    const char *item = ((char **)v->data)[skip + i];
    char time[64];
    if (v->type == T_TIME) format_time(item, format, time);
    set_text(&c->strings[i], v->type == T_TIME ? time : item);
  }
  return c;
}

Container *usiBulkGetValues(Bulk *b, int *status) { return usiBulkGetValuesSubset(b, 0, b->v->n, status); }
