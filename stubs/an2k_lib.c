/*
 * Stand-in for AN2K_LIB.dll, the native ANSI/NIST-ITL library that 001_AN2KNETWRAPPER wraps.
 * The real library can't be had; this small replacement, written from the wrapper's calls in
 * An2kdll_NetWrapper, does the real work: it builds, reads and writes ANSI/NIST-ITL transactions
 * with tagged Type-1, 2, 14 and 15 records and binary Type-4 records. Image bytes are stored as
 * given, with the compression name recorded; nothing is encoded or decoded.
 * Built by gcc as part of the project's build (stubs/stubs.targets).
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define OK 0
#define BAD_PARAMETER -1
#define MEMORY -2
#define NOT_FOUND -3
#define GENERIC -4

#define FS 0x1C
#define GS 0x1D
#define RS 0x1E
#define US 0x1F

/* A field's value is kept as its bytes in the file, items and subfields separated by US and RS. */
typedef struct { int tag; int len; unsigned char *val; } FIELD;
typedef struct { int num; FIELD *f; } FIELDS;
/* Layouts shared with the wrapper (An2k_Net_Wrapper_Utilities): a record keeps its fields behind
   a pointer, so an update through a copy of the struct reaches the record in the tree. */
typedef struct { int type; FIELDS *fields; } RECORD;
typedef struct { int num_records; RECORD **records; } ANSI_NIST;
typedef struct { int num_records; RECORD **records; } RECORD_LIST;
/* Every list: an array of element pointers; an element is an int id followed by fixed strings. */
typedef struct { char **items; int num; } LIST;

static const int AMP_ITEMS[] = { 4, 0 };          /* fing_id, amp_code */
static const int SEG_ITEMS[] = { 8, 8, 8, 8, 0 };  /* fing_id, left, right, top, bottom */
static const int QUAL_ITEMS[] = { 4, 0 };          /* fing_id, quality */
static const int ALT_ITEMS[] = { 4, 6, 6, 0 };     /* fing_id or PalmID, quality, vendor, algorithm */

static const char *COMP_NAMES[] = { "NONE", "WSQ20", "JPEGB", "JPEGL", "JP2", "JP2L", "PNG" };

typedef struct { unsigned char *p; int n, cap; } BUF;

static void put(BUF *b, const void *s, int n)
{
    if (b->n + n > b->cap) {
        b->cap = (b->n + n) * 2 + 64;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
}

static void putch(BUF *b, char c) { put(b, &c, 1); }

static void putf(BUF *b, const char *fmt, ...)
{
    char t[256];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(t, sizeof t, fmt, ap);
    va_end(ap);
    put(b, t, n < (int)sizeof t ? n : (int)sizeof t - 1);
}

/* ---------------------------------------------------------------- fields */

static RECORD *new_record(int type)
{
    RECORD *r = calloc(1, sizeof *r);
    r->type = type;
    r->fields = calloc(1, sizeof(FIELDS));
    return r;
}

static FIELD *find(RECORD *r, int tag)
{
    for (int i = 0; i < r->fields->num; i++)
        if (r->fields->f[i].tag == tag) return &r->fields->f[i];
    return NULL;
}

/* Sets a field, kept in tag order; no value or an empty one removes it. */
static void set_field(RECORD *r, int tag, const void *val, int len)
{
    FIELDS *fs = r->fields;
    FIELD *f = find(r, tag);
    if (f) {
        free(f->val);
        if (!val || len <= 0) {
            int i = f - fs->f;
            memmove(f, f + 1, (fs->num - i - 1) * sizeof *f);
            fs->num--;
            return;
        }
    } else {
        if (!val || len <= 0) return;
        int i = 0;
        while (i < fs->num && fs->f[i].tag < tag) i++;
        fs->f = realloc(fs->f, (fs->num + 1) * sizeof *f);
        memmove(fs->f + i + 1, fs->f + i, (fs->num - i) * sizeof *f);
        fs->num++;
        f = &fs->f[i];
        f->tag = tag;
    }
    f->val = malloc(len);
    memcpy(f->val, val, len);
    f->len = len;
}

static void set_str(RECORD *r, int tag, const char *s) { set_field(r, tag, s, s ? (int)strlen(s) : 0); }

static void set_int(RECORD *r, int tag, long v)
{
    char t[24];
    set_field(r, tag, t, sprintf(t, "%ld", v));
}

static void set_today(RECORD *r, int tag)
{
    char t[16];
    time_t now = time(NULL);
    strftime(t, sizeof t, "%Y%m%d", localtime(&now));
    set_str(r, tag, t);
}

static int get_int(RECORD *r, int tag, int def)
{
    FIELD *f = find(r, tag);
    char t[24] = { 0 };
    if (!f) return def;
    memcpy(t, f->val, f->len < 23 ? f->len : 23);
    return atoi(t);
}

/* Copies a field into a caller's buffer of size bytes, cut to fit and ended by a NUL. */
static void get_str(RECORD *r, int tag, char *out, int size)
{
    FIELD *f = find(r, tag);
    int n = f ? (f->len < size - 1 ? f->len : size - 1) : 0;
    if (!out) return;
    if (n) memcpy(out, f->val, n);
    out[n] = 0;
}

/* A library-allocated copy of a field, for the caller to free with free_ANSI_NIST_buffer. */
static void *get_copy(RECORD *r, int tag, int *len, int nul)
{
    FIELD *f = find(r, tag);
    unsigned char *p;
    *len = f ? f->len : 0;
    if (!f) return NULL;
    p = malloc(f->len + nul);
    memcpy(p, f->val, f->len);
    if (nul) p[f->len] = 0;
    return p;
}

#define MAX_SUB 128
#define MAX_ITEM 5
#define ITEM_LEN 64
typedef char ITEMS[MAX_ITEM][ITEM_LEN];

/* Splits a field into subfields (RS) of items (US); returns the number of subfields. */
static int split(RECORD *r, int tag, ITEMS *it)
{
    FIELD *f = find(r, tag);
    int n = 0, k = 0, c = 0;
    memset(it, 0, MAX_SUB * sizeof *it);
    if (!f) return 0;
    for (int i = 0; i < f->len; i++) {
        unsigned char ch = f->val[i];
        if (ch == RS) {
            if (++n == MAX_SUB) return n;
            k = c = 0;
        } else if (ch == US) {
            k++;
            c = 0;
        } else if (k < MAX_ITEM && c < ITEM_LEN - 1)
            it[n][k][c++] = ch;
    }
    return n + 1;
}

/* ---------------------------------------------------------------- lists */

static int elem_size(const int *items)
{
    int s = sizeof(int);
    while (*items) s += *items++;
    return s;
}

/* Writes a list into a field: one subfield an element, its id and strings as items. */
static void list_to_field(RECORD *r, int tag, const LIST *l, const int *items)
{
    BUF b = { 0 };
    if (!l || l->num <= 0 || !l->items) {
        set_field(r, tag, NULL, 0);
        return;
    }
    for (int i = 0; i < l->num; i++) {
        const char *e = l->items[i];
        int off = sizeof(int);
        if (i) putch(&b, RS);
        putf(&b, "%d", *(const int *)e);
        for (const int *s = items; *s; off += *s++) {
            putch(&b, US);
            put(&b, e + off, strnlen(e + off, *s));
        }
    }
    set_field(r, tag, b.p, b.n);
    free(b.p);
}

static LIST *field_to_list(RECORD *r, int tag, const int *items)
{
    ITEMS it[MAX_SUB];
    int n = split(r, tag, it);
    LIST *l;
    if (n == 0) return NULL;
    l = malloc(sizeof *l);
    l->num = n;
    l->items = calloc(n, sizeof(char *));
    for (int i = 0; i < n; i++) {
        char *e = calloc(1, elem_size(items));
        int off = sizeof(int), k = 1;
        *(int *)e = atoi(it[i][0]);
        for (const int *s = items; *s; off += *s++, k++)
            snprintf(e + off, *s, "%s", it[i][k]);
        l->items[i] = e;
    }
    return l;
}

static void free_list(LIST *l)
{
    if (!l) return;
    for (int i = 0; i < l->num; i++) free(l->items[i]);
    free(l->items);
    free(l);
}

void free_FOUR_FING_BOUND(LIST *l) { free_list(l); }
void free_FOUR_FING_QUALITY(LIST *l) { free_list(l); }
void free_ANSI_NIST_amp_list(LIST *l) { free_list(l); }
void free_ANSI_NIST_alt_qual_list(LIST *l) { free_list(l); }
void free_ANSI_NIST_palm_qual_list(LIST *l) { free_list(l); }
void free_ANSI_NIST_buffer(void *p) { free(p); }

/* ---------------------------------------------------------------- records */

static FIELDS *copy_fields(const FIELDS *src)
{
    FIELDS *d = calloc(1, sizeof *d);
    d->num = src->num;
    d->f = calloc(src->num ? src->num : 1, sizeof(FIELD));
    for (int i = 0; i < src->num; i++) {
        d->f[i] = src->f[i];
        d->f[i].val = malloc(src->f[i].len);
        memcpy(d->f[i].val, src->f[i].val, src->f[i].len);
    }
    return d;
}

static void free_fields(FIELDS *fs)
{
    if (!fs) return;
    for (int i = 0; i < fs->num; i++) free(fs->f[i].val);
    free(fs->f);
    free(fs);
}

void free_ANSI_NIST_record(RECORD *r)
{
    if (!r) return;
    free_fields(r->fields);
    free(r);
}

void free_ANSI_NIST(ANSI_NIST *a)
{
    if (!a) return;
    for (int i = 0; i < a->num_records; i++) free_ANSI_NIST_record(a->records[i]);
    free(a->records);
    free(a);
}

void free_ANSI_NIST_record_list(RECORD_LIST *l)
{
    if (!l) return;
    free(l->records);
    free(l);
}

int rec_copy(RECORD *dst, RECORD *src)
{
    if (!dst || !src || !src->fields) return BAD_PARAMETER;
    dst->type = src->type;
    dst->fields = copy_fields(src->fields);
    return OK;
}

/* The binary code of a compression name, or -1 for a name not in the table. */
static int comp_index(const char *name)
{
    for (int i = 0; i < (int)(sizeof COMP_NAMES / sizeof *COMP_NAMES); i++)
        if (name && !strcmp(name, COMP_NAMES[i])) return i;
    return -1;
}

static int comp_code(RECORD *r, int tag)
{
    char name[16];
    get_str(r, tag, name, sizeof name);
    return comp_index(name) >= 0 ? comp_index(name) : atoi(name);
}

static int known_comp(const char *name) { return comp_index(name) >= 0; }

/* Image and resolution fields shared by Types 14 and 15: HLL, VLL, SLC, HPS, VPS and DAT. The
   resolution is kept in pixels per centimetre (SLC 2). */
static void set_image(RECORD *r, const unsigned char *img, int size, int w, int h, double ppmm)
{
    set_int(r, 6, w);
    set_int(r, 7, h);
    set_int(r, 8, 2);
    set_int(r, 9, (long)(ppmm * 10 + 0.5));
    set_int(r, 10, (long)(ppmm * 10 + 0.5));
    set_field(r, 999, img, size);
}

static void get_image(RECORD *r, unsigned char **img, int *size, int *w, int *h, double *ppmm)
{
    int slc = get_int(r, 8, 0), hps = get_int(r, 9, 0);
    *img = get_copy(r, 999, size, 0);
    *w = get_int(r, 6, 0);
    *h = get_int(r, 7, 0);
    *ppmm = slc == 2 ? hps / 10.0 : slc == 1 ? hps / 25.4 : 0;
}

static int bad_image(const void *img, int size, int w, int h)
{
    return size < 0 || (size > 0 && !img) || w < 0 || h < 0 || w > 65535 || h > 65535;
}

/* A Type-14 or 15 record: IMP, SRC, capture date, the image fields, CGA, BPX, the position
   (FGP or PLP) and COM. */
static RECORD *image_record(int type, const unsigned char *img, int size, int w, int h, int depth,
                            double ppmm, const char *comp, int imp, const char *src,
                            const char *com, const char *pos)
{
    RECORD *r;
    if (!known_comp(comp) || !pos || !*pos || bad_image(img, size, w, h) || ppmm < 0) return NULL;
    r = new_record(type);
    set_int(r, 3, imp);
    set_str(r, 4, src);
    set_today(r, 5);
    set_image(r, img, size, w, h, ppmm);
    set_str(r, 11, comp);
    set_int(r, 12, depth);
    set_str(r, 13, pos);
    set_str(r, 20, com);
    return r;
}

static void get_image_record(RECORD *r, unsigned char **img, int *size, int *w, int *h, int *depth,
                             double *ppmm, char *comp, int *imp, char *src, char *com)
{
    get_image(r, img, size, w, h, ppmm);
    *depth = get_int(r, 12, 0);
    get_str(r, 11, comp, 10);
    *imp = get_int(r, 3, 0);
    get_str(r, 4, src, 44);
    get_str(r, 20, com, 136);
}

/* ---------------------------------------------------------------- Type-1 */

int UpdateETFStype_1(RECORD *r, float nsr, float ntr)
{
    char t[16];
    if (!r || r->type != 1) return BAD_PARAMETER;
    sprintf(t, "%05.2f", nsr);
    set_str(r, 11, t);
    sprintf(t, "%05.2f", ntr);
    set_str(r, 12, t);
    return OK;
}

int Create_ANSI_NIST(ANSI_NIST **out, int Version, const char *tot, int pry, const char *dai,
                     const char *ori, const char *tcn, const char *tcr, float nsr, float ntr,
                     const char *dom)
{
    RECORD *r;
    char t[16];
    if (!out || !tot || !*tot || !dai || !*dai || !ori || !*ori || !tcn || !*tcn || Version < 0)
        return BAD_PARAMETER;
    r = new_record(1);
    sprintf(t, "%04d", Version);
    set_str(r, 2, t);
    set_str(r, 4, tot);
    set_today(r, 5);
    set_int(r, 6, pry);
    set_str(r, 7, dai);
    set_str(r, 8, ori);
    set_str(r, 9, tcn);
    set_str(r, 10, tcr);
    UpdateETFStype_1(r, nsr, ntr);
    set_str(r, 13, dom);
    *out = calloc(1, sizeof(ANSI_NIST));
    (*out)->num_records = 1;
    (*out)->records = malloc(sizeof(RECORD *));
    (*out)->records[0] = r;
    return OK;
}

int GetEFTSType1_Info(RECORD *r, int *ver, char *tot, int *pry, char **dai, int *dai_len,
                      char **ori, int *ori_len, char **tcn, int *tcn_len, char **tcr, int *tcr_len,
                      float *nsr, float *ntr, char **dom, int *dom_len)
{
    char t[16];
    if (!r || r->type != 1) return BAD_PARAMETER;
    *ver = get_int(r, 2, 0);
    get_str(r, 4, tot, 12);
    *pry = get_int(r, 6, 0);
    *dai = get_copy(r, 7, dai_len, 1);
    *ori = get_copy(r, 8, ori_len, 1);
    *tcn = get_copy(r, 9, tcn_len, 1);
    *tcr = get_copy(r, 10, tcr_len, 1);
    get_str(r, 11, t, sizeof t);
    *nsr = (float)atof(t);
    get_str(r, 12, t, sizeof t);
    *ntr = (float)atof(t);
    *dom = get_copy(r, 13, dom_len, 1);
    return OK;
}

/* ---------------------------------------------------------------- Type-2 */

static void set_type2(RECORD *r, const char *mak, const char *modl, const char *serno, const LIST *amp)
{
    BUF b = { 0 };
    putf(&b, "%s%c%s%c%s", mak ? mak : "", US, modl ? modl : "", US, serno ? serno : "");
    set_field(r, 67, b.p, b.n > 2 ? b.n : 0);
    free(b.p);
    list_to_field(r, 84, amp, AMP_ITEMS);
}

int CreateETFStype_2(RECORD **out, const char *mak, const char *modl, const char *serno, LIST *amp)
{
    if (!out) return BAD_PARAMETER;
    *out = new_record(2);
    set_type2(*out, mak, modl, serno, amp);
    return OK;
}

int UpdateETFStype_2(RECORD *r, const char *mak, const char *modl, const char *serno, LIST amp)
{
    if (!r || r->type != 2) return BAD_PARAMETER;
    set_type2(r, mak, modl, serno, &amp);
    return OK;
}

int Get_EFTStype2_Info(RECORD *r, char *mak, char *modl, char *serno, LIST **amp)
{
    ITEMS it[MAX_SUB];
    if (!r || r->type != 2) return BAD_PARAMETER;
    split(r, 67, it);
    snprintf(mak, 25, "%s", it[0][0]);
    snprintf(modl, 25, "%s", it[0][1]);
    snprintf(serno, 50, "%s", it[0][2]);
    *amp = field_to_list(r, 84, AMP_ITEMS);
    return OK;
}

/* ---------------------------------------------------------------- Type-4 */

/* Binary fields kept as text: 3 IMP, 4 FGP (six positions), 5 ISR, 6 HLL, 7 VLL, 8 GCA, 9 image. */
int image2ETFStype_4(RECORD **out, const unsigned char *img, int size, int imp, int fgp, int isr,
                     int w, int h, const char *comp)
{
    RECORD *r;
    char t[32];
    if (!out || !known_comp(comp) || bad_image(img, size, w, h) || imp < 0 || imp > 255 ||
        fgp < 0 || fgp > 255 || isr < 0 || isr > 255)
        return BAD_PARAMETER;
    r = new_record(4);
    set_int(r, 3, imp);
    sprintf(t, "%d%c255%c255%c255%c255%c255", fgp, RS, RS, RS, RS, RS);
    set_str(r, 4, t);
    set_int(r, 5, isr);
    set_int(r, 6, w);
    set_int(r, 7, h);
    set_str(r, 8, comp);
    set_field(r, 9, img, size);
    *out = r;
    return OK;
}

int UpdateETFStype_4(RECORD *r, const unsigned char *img, int size, int isr, int w, int h)
{
    if (!r || r->type != 4 || bad_image(img, size, w, h) || isr < 0 || isr > 255) return BAD_PARAMETER;
    set_int(r, 5, isr);
    set_int(r, 6, w);
    set_int(r, 7, h);
    set_field(r, 9, img, size);
    return OK;
}

int Get_EFTStype4_Info(RECORD *r, unsigned char **img, int *size, int *imp, int *fgp, int *isr,
                       int *w, int *h, char *comp)
{
    ITEMS it[MAX_SUB];
    int n;
    if (!r || r->type != 4) return BAD_PARAMETER;
    *img = get_copy(r, 9, size, 0);
    *imp = get_int(r, 3, 0);
    n = split(r, 4, it);
    for (int i = 0; i < 6; i++) fgp[i] = i < n ? atoi(it[i][0]) : 255;
    *isr = get_int(r, 5, 0);
    *w = get_int(r, 6, 0);
    *h = get_int(r, 7, 0);
    get_str(r, 8, comp, 10);
    return OK;
}

/* ---------------------------------------------------------------- Type-14 */

static void set_lists14(RECORD *r, LIST *amp, LIST *seg, LIST *nqm, LIST *sqm, LIST *fqm)
{
    list_to_field(r, 18, amp, AMP_ITEMS);
    list_to_field(r, 21, seg, SEG_ITEMS);
    list_to_field(r, 22, nqm, QUAL_ITEMS);
    list_to_field(r, 23, sqm, ALT_ITEMS);
    list_to_field(r, 24, fqm, ALT_ITEMS);
}

int image2ETFStype_14(RECORD **out, const unsigned char *img, int size, int w, int h, int depth,
                      double ppmm, const char *comp, int imp, const char *src, const char *com,
                      const char *fgp, LIST *amp, LIST *seg, LIST *nqm, LIST *sqm, LIST *fqm)
{
    RECORD *r = out ? image_record(14, img, size, w, h, depth, ppmm, comp, imp, src, com, fgp) : NULL;
    if (!r) return BAD_PARAMETER;
    set_lists14(r, amp, seg, nqm, sqm, fqm);
    *out = r;
    return OK;
}

int UpdateETFStype_14(RECORD *r, const unsigned char *img, int size, int w, int h, double ppmm,
                      LIST *amp, LIST *seg, LIST *nqm, LIST *sqm, LIST *fqm)
{
    if (!r || r->type != 14 || bad_image(img, size, w, h) || ppmm < 0) return BAD_PARAMETER;
    set_image(r, img, size, w, h, ppmm);
    set_lists14(r, amp, seg, nqm, sqm, fqm);
    return OK;
}

int Get_EFTStype14_Info(RECORD *r, unsigned char **img, int *size, int *w, int *h, int *depth,
                        double *ppmm, char *comp, int *imp, char *src, char *com, char *fgp,
                        LIST **amp, LIST **seg, LIST **nqm, LIST **sqm, LIST **fqm)
{
    ITEMS it[MAX_SUB];
    int n;
    if (!r || r->type != 14) return BAD_PARAMETER;
    get_image_record(r, img, size, w, h, depth, ppmm, comp, imp, src, com);
    /* Six three-byte finger positions, each padded with NULs. */
    memset(fgp, 0, 18);
    n = split(r, 13, it);
    for (int i = 0; i < n && i < 6; i++) strncpy(fgp + 3 * i, it[i][0], 3);
    *amp = field_to_list(r, 18, AMP_ITEMS);
    *seg = field_to_list(r, 21, SEG_ITEMS);
    *nqm = field_to_list(r, 22, QUAL_ITEMS);
    *sqm = field_to_list(r, 23, ALT_ITEMS);
    *fqm = field_to_list(r, 24, ALT_ITEMS);
    return OK;
}

/* ---------------------------------------------------------------- Type-15 */

int image2ETFStype_15(RECORD **out, const unsigned char *img, int size, int w, int h, int bpp,
                      double ppmm, const char *comp, int imp, const char *src, const char *com,
                      const char *plp, LIST *pqm)
{
    RECORD *r = out ? image_record(15, img, size, w, h, bpp, ppmm, comp, imp, src, com, plp) : NULL;
    if (!r) return BAD_PARAMETER;
    list_to_field(r, 24, pqm, ALT_ITEMS);
    *out = r;
    return OK;
}

int UpdateETFStype_15(RECORD *r, const unsigned char *img, int size, int w, int h, double ppmm, LIST *pqm)
{
    if (!r || r->type != 15 || bad_image(img, size, w, h) || ppmm < 0) return BAD_PARAMETER;
    set_image(r, img, size, w, h, ppmm);
    list_to_field(r, 24, pqm, ALT_ITEMS);
    return OK;
}

int Get_EFTStype15_Info(RECORD *r, unsigned char **img, int *size, int *w, int *h, int *bpp,
                        double *ppmm, char *comp, int *imp, char *src, char *com, char *plp, LIST **pqm)
{
    if (!r || r->type != 15) return BAD_PARAMETER;
    get_image_record(r, img, size, w, h, bpp, ppmm, comp, imp, src, com);
    get_str(r, 13, plp, 10);
    *pqm = field_to_list(r, 24, ALT_ITEMS);
    return OK;
}

/* ---------------------------------------------------------------- the tree */

int insert_ANSI_NIST_record_ETFS(int pos, RECORD *rec, ANSI_NIST *a)
{
    RECORD *r;
    if (!a || !rec || !rec->fields || rec->type == 1 || pos < 1 || pos > a->num_records)
        return BAD_PARAMETER;
    r = malloc(sizeof *r);
    *r = *rec;
    a->records = realloc(a->records, (a->num_records + 1) * sizeof(RECORD *));
    memmove(a->records + pos + 1, a->records + pos, (a->num_records - pos) * sizeof(RECORD *));
    a->records[pos] = r;
    a->num_records++;
    return OK;
}

int delete_ANSI_NIST_record(int idx, ANSI_NIST *a)
{
    if (!a || idx < 1 || idx >= a->num_records) return BAD_PARAMETER;
    free_ANSI_NIST_record(a->records[idx]);
    memmove(a->records + idx, a->records + idx + 1, (a->num_records - idx - 1) * sizeof(RECORD *));
    a->num_records--;
    return OK;
}

int search_ANSI_NIST_record(RECORD_LIST **out, unsigned type, ANSI_NIST *a)
{
    RECORD_LIST *l;
    if (!out || !a) return BAD_PARAMETER;
    l = calloc(1, sizeof *l);
    l->records = calloc(a->num_records, sizeof(RECORD *));
    for (int i = 0; i < a->num_records; i++)
        if ((unsigned)a->records[i]->type == type) l->records[l->num_records++] = a->records[i];
    *out = l;
    return OK;
}

/* ---------------------------------------------------------------- writing */

static void write_tagged(BUF *out, RECORD *r)
{
    BUF body = { 0 };
    char pre[16];
    int pl = sprintf(pre, "%d.001:", r->type), d = 1, total;
    for (int i = 0; i < r->fields->num; i++) {
        FIELD *f = &r->fields->f[i];
        if (f->tag == 1) continue;
        putf(&body, "%d.%03d:", r->type, f->tag);
        put(&body, f->val, f->len);
        putch(&body, GS);
    }
    body.p[body.n - 1] = FS;
    /* LEN counts itself: find the number of digits that fits the total. */
    for (;;) {
        total = pl + d + 1 + body.n;
        int dd = snprintf(NULL, 0, "%d", total);
        if (dd == d) break;
        d = dd;
    }
    putf(out, "%s%d", pre, total);
    putch(out, GS);
    put(out, body.p, body.n);
    free(body.p);
}

static void be(unsigned char *p, unsigned v, int n)
{
    for (int i = n - 1; i >= 0; i--, v >>= 8) p[i] = v & 0xFF;
}

static void write_type4(BUF *out, RECORD *r, int idc)
{
    unsigned char h[18];
    ITEMS it[MAX_SUB];
    FIELD *img = find(r, 9);
    int n = split(r, 4, it), size = img ? img->len : 0;
    be(h, 18 + size, 4);
    h[4] = idc;
    h[5] = get_int(r, 3, 0);
    for (int i = 0; i < 6; i++) h[6 + i] = i < n ? atoi(it[i][0]) : 255;
    h[12] = get_int(r, 5, 0);
    be(h + 13, get_int(r, 6, 0), 2);
    be(h + 15, get_int(r, 7, 0), 2);
    h[17] = comp_code(r, 8);
    put(out, h, 18);
    if (size) put(out, img->val, size);
}

int write_ANSI_NIST_2_buffer(unsigned char **out, int *len, ANSI_NIST *a)
{
    BUF b = { 0 }, cnt = { 0 };
    if (!out || !len || !a || a->num_records < 1 || a->records[0]->type != 1) return BAD_PARAMETER;
    /* CNT lists every other record with its IDC, here its place in the file. */
    putf(&cnt, "1%c%d", US, a->num_records - 1);
    for (int i = 1; i < a->num_records; i++) {
        putf(&cnt, "%c%d%c%02d", RS, a->records[i]->type, US, i);
        if (a->records[i]->type != 4) set_int(a->records[i], 2, i);
    }
    set_field(a->records[0], 3, cnt.p, cnt.n);
    free(cnt.p);
    for (int i = 0; i < a->num_records; i++) {
        if (a->records[i]->type == 4) write_type4(&b, a->records[i], i);
        else write_tagged(&b, a->records[i]);
    }
    *out = b.p;
    *len = b.n;
    return OK;
}

/* ---------------------------------------------------------------- reading */

static int number(const unsigned char *b, int end, int *p)
{
    long v = 0;
    int start = *p;
    while (*p < end && isdigit(b[*p]) && *p - start < 9) v = v * 10 + (b[(*p)++] - '0');
    return *p > start ? (int)v : -1;
}

static RECORD *read_tagged(const unsigned char *b, int len, int type, int *used)
{
    char pre[16];
    int pl = sprintf(pre, "%d.001:", type), p = pl, L;
    RECORD *r;
    if (len < pl || memcmp(b, pre, pl)) return NULL;
    L = number(b, len, &p);
    if (L <= p || L > len || b[L - 1] != FS) return NULL;
    r = new_record(type);
    p = 0;
    while (p < L) {
        int t = number(b, L, &p), tag, e;
        if (t != type || p >= L || b[p++] != '.') break;
        tag = number(b, L, &p);
        if (tag < 1 || p >= L || b[p++] != ':') break;
        if (tag == 999) e = L - 1;
        else for (e = p; e < L && b[e] != GS && b[e] != FS; e++);
        if (e >= L) break;
        if (tag != 1) set_field(r, tag, b + p, e - p);
        p = e + 1;
        if (b[e] == FS) break;
    }
    if (p != L) {
        free_ANSI_NIST_record(r);
        return NULL;
    }
    *used = L;
    return r;
}

static RECORD *read_type4(const unsigned char *b, int len, int *used)
{
    RECORD *r;
    char t[32];
    int L;
    if (len < 18) return NULL;
    L = (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
    if (L < 18 || L > len) return NULL;
    r = new_record(4);
    set_int(r, 2, b[4]);
    set_int(r, 3, b[5]);
    sprintf(t, "%d%c%d%c%d%c%d%c%d%c%d", b[6], RS, b[7], RS, b[8], RS, b[9], RS, b[10], RS, b[11]);
    set_str(r, 4, t);
    set_int(r, 5, b[12]);
    set_int(r, 6, (b[13] << 8) | b[14]);
    set_int(r, 7, (b[15] << 8) | b[16]);
    if (b[17] < sizeof COMP_NAMES / sizeof *COMP_NAMES) set_str(r, 8, COMP_NAMES[b[17]]);
    else set_int(r, 8, b[17]);
    set_field(r, 9, b + 18, L - 18);
    *used = L;
    return r;
}

int read_ANSI_NIST_buffer(const unsigned char *buf, int len, ANSI_NIST **out)
{
    ANSI_NIST *a;
    ITEMS it[MAX_SUB];
    int used, pos, n;
    RECORD *r;
    if (!buf || len <= 0 || !out) return BAD_PARAMETER;
    r = read_tagged(buf, len, 1, &used);
    if (!r) return GENERIC;
    a = calloc(1, sizeof *a);
    a->records = malloc(sizeof(RECORD *));
    a->records[a->num_records++] = r;
    pos = used;
    n = split(r, 3, it);
    if (n < 1 || atoi(it[0][0]) != 1 || atoi(it[0][1]) != n - 1) {
        free_ANSI_NIST(a);
        return GENERIC;
    }
    for (int i = 1; i < n; i++) {
        int type = atoi(it[i][0]);
        if (type == 4) r = read_type4(buf + pos, len - pos, &used);
        else if (type == 1 || (type >= 3 && type <= 8)) r = NULL;
        else r = read_tagged(buf + pos, len - pos, type, &used);
        if (!r) {
            free_ANSI_NIST(a);
            return GENERIC;
        }
        a->records = realloc(a->records, (a->num_records + 1) * sizeof(RECORD *));
        a->records[a->num_records++] = r;
        pos += used;
    }
    if (pos != len) {
        free_ANSI_NIST(a);
        return GENERIC;
    }
    *out = a;
    return OK;
}
