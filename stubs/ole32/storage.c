/* Stand-in for the structured storage of Windows' ole32 (StgOpenStorage and the IStorage/IStream objects it hands
 * out), for Mono on Linux, which has no ole32. The programs' own [DllImport("ole32.dll")] declarations reach it
 * unchanged through the dllmap that ole32.targets writes beside them, and Mono calls the returned objects through
 * their COM vtables like any [ComImport] interface. It reads compound files (the CFB format: header, DIFAT and FAT,
 * mini FAT and mini stream, the directory's red-black trees) for reading only: opening for writing and the writing
 * members answer STG_E_ACCESSDENIED. Names match without regard to case, compared the CFB way (length first, then
 * upper-cased UTF-16 units), and backslashes in the file path stand for slashes. Results are the Windows HRESULTs. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;

#define S_OK                    0
#define E_NOTIMPL               ((HRESULT)0x80004001)
#define E_NOINTERFACE           ((HRESULT)0x80004002)
#define E_OUTOFMEMORY           ((HRESULT)0x8007000E)
#define STG_E_INVALIDFUNCTION   ((HRESULT)0x80030001)
#define STG_E_FILENOTFOUND      ((HRESULT)0x80030002)
#define STG_E_ACCESSDENIED      ((HRESULT)0x80030005)
#define STG_E_INVALIDPOINTER    ((HRESULT)0x80030009)
#define STG_E_READFAULT         ((HRESULT)0x8003001E)
#define STG_E_FILEALREADYEXISTS ((HRESULT)0x80030050)
#define STG_E_INVALIDNAME       ((HRESULT)0x800300FC)
#define STG_E_DOCFILECORRUPT    ((HRESULT)0x80030109)

#define STGM_WRITE     0x1
#define STGM_READWRITE 0x2
#define STGTY_STORAGE  1
#define STGTY_STREAM   2
#define STGTY_ROOT     5
#define STATFLAG_NONAME 1

#define NOSTREAM   0xFFFFFFFFu
#define ENDOFCHAIN 0xFFFFFFFEu
#define MAXREGSECT 0xFFFFFFFAu

typedef struct { uint32_t lo, hi; } FILETIME;
typedef struct {
	WCHAR *pwcsName;
	uint32_t type;
	uint64_t cbSize;
	FILETIME mtime, ctime, atime;
	uint32_t grfMode, grfLocksSupported;
	uint8_t clsid[16];
	uint32_t grfStateBits, reserved;
} STATSTG;

/* A directory entry, as read from the file. */
typedef struct {
	WCHAR name[32];
	int namelen;          /* in UTF-16 units, without the terminator */
	int type;
	uint32_t left, right, child, start;
	uint64_t size;
	FILETIME ctime, mtime;
	uint8_t clsid[16];
	uint32_t state;
} Entry;

/* The opened file: its bytes, FAT, mini FAT, directory and mini stream. Shared by the objects opened from it. */
typedef struct {
	int ref;
	uint8_t *data;
	size_t len;
	uint32_t ssize, minisize, cutoff;
	uint32_t *fat, nfat;
	uint32_t *minifat, nminifat;
	Entry *dir;
	uint32_t ndir;
	uint8_t *ministream;
	uint64_t nministream;
} Cfb;

typedef struct { void **vtbl; int ref; Cfb *cfb; uint32_t entry; } Storage;
typedef struct { void **vtbl; int ref; Cfb *cfb; uint32_t entry; uint8_t *data; uint64_t size, pos; } Stream;

static const uint8_t IID_IUnknown[16] = {0,0,0,0, 0,0, 0,0, 0xC0,0,0,0,0,0,0,0x46};
static const uint8_t IID_IStorage[16] = {0x0B,0,0,0, 0,0, 0,0, 0xC0,0,0,0,0,0,0,0x46};
static const uint8_t IID_IStream[16]  = {0x0C,0,0,0, 0,0, 0,0, 0xC0,0,0,0,0,0,0,0x46};
static const uint8_t Signature[8] = {0xD0,0xCF,0x11,0xE0,0xA1,0xB1,0x1A,0xE1};

static uint16_t rd16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static uint32_t rd32(const uint8_t *p) { return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24; }
static uint64_t rd64(const uint8_t *p) { return (uint64_t)rd32(p) | (uint64_t)rd32(p + 4) << 32; }

static void cfb_release(Cfb *c) {
	if (__atomic_sub_fetch(&c->ref, 1, __ATOMIC_SEQ_CST) > 0) return;
	free(c->data); free(c->fat); free(c->minifat); free(c->dir); free(c->ministream); free(c);
}

/* The bytes of sector n, or NULL when it lies outside the file. */
static const uint8_t *sector(const Cfb *c, uint32_t n) {
	uint64_t off = ((uint64_t)n + 1) * c->ssize;
	if (n > MAXREGSECT || off + c->ssize > c->len) return NULL;
	return c->data + off;
}

/* Reads the chain starting at start, through the FAT (mini == 0) or the mini FAT, into a new buffer of at least size
 * bytes (size == (uint64_t)-1: the whole chain). Returns NULL when the chain is broken or too short. */
static uint8_t *read_chain(const Cfb *c, uint32_t start, uint64_t size, int mini, uint64_t *got) {
	uint32_t unit = mini ? c->minisize : c->ssize, n = start, steps = 0;
	uint32_t limit = mini ? c->nminifat : c->nfat;
	uint64_t cap = 0, have = 0;
	uint8_t *buf = NULL;
	while (n != ENDOFCHAIN && have < size) {
		const uint8_t *src;
		if (n >= limit || ++steps > limit) { free(buf); return NULL; }
		if (mini) {
			uint64_t off = (uint64_t)n * unit;
			src = off + unit <= c->nministream ? c->ministream + off : NULL;
		} else
			src = sector(c, n);
		if (!src) { free(buf); return NULL; }
		if (have + unit > cap) {
			uint8_t *nb;
			cap = cap ? cap * 2 : unit * 8;
			if (!(nb = realloc(buf, cap))) { free(buf); return NULL; }
			buf = nb;
		}
		memcpy(buf + have, src, unit);
		have += unit;
		n = mini ? c->minifat[n] : c->fat[n];
	}
	if (size != (uint64_t)-1 && have < size) { free(buf); return NULL; }
	if (!buf) buf = malloc(1);
	if (got) *got = size == (uint64_t)-1 ? have : size;
	return buf;
}

static HRESULT cfb_parse(Cfb *c) {
	const uint8_t *h = c->data;
	uint32_t nfatsect, ndifat, difat, i, k, *fatsects = NULL, nfs = 0, per;
	uint64_t dirbytes;
	uint8_t *buf;
	if (c->len < 512 || memcmp(h, Signature, 8) != 0) return STG_E_FILEALREADYEXISTS;
	if (rd16(h + 0x1E) != 9 && rd16(h + 0x1E) != 12) return STG_E_DOCFILECORRUPT;
	c->ssize = 1u << rd16(h + 0x1E);
	c->minisize = 1u << (rd16(h + 0x20) & 15);
	c->cutoff = rd32(h + 0x38);
	nfatsect = rd32(h + 0x2C);
	ndifat = rd32(h + 0x48);
	per = c->ssize / 4;
	if (nfatsect > c->len / c->ssize) return STG_E_DOCFILECORRUPT;

	/* The FAT's sectors: 109 in the header, the rest in the DIFAT chain (its last slot links the next one). */
	fatsects = malloc(sizeof(uint32_t) * (nfatsect + 1));
	if (!fatsects) return E_OUTOFMEMORY;
	for (i = 0; i < 109 && nfs < nfatsect; i++) fatsects[nfs++] = rd32(h + 0x4C + 4 * i);
	difat = rd32(h + 0x44);
	for (k = 0; k < ndifat && nfs < nfatsect; k++) {
		const uint8_t *s = sector(c, difat);
		if (!s) { free(fatsects); return STG_E_DOCFILECORRUPT; }
		for (i = 0; i < per - 1 && nfs < nfatsect; i++) fatsects[nfs++] = rd32(s + 4 * i);
		difat = rd32(s + 4 * (per - 1));
	}
	if (nfs < nfatsect) { free(fatsects); return STG_E_DOCFILECORRUPT; }
	c->nfat = nfatsect * per;
	c->fat = malloc(sizeof(uint32_t) * (c->nfat + 1));
	if (!c->fat) { free(fatsects); return E_OUTOFMEMORY; }
	for (k = 0; k < nfatsect; k++) {
		const uint8_t *s = sector(c, fatsects[k]);
		if (!s) { free(fatsects); return STG_E_DOCFILECORRUPT; }
		for (i = 0; i < per; i++) c->fat[k * per + i] = rd32(s + 4 * i);
	}
	free(fatsects);

	/* The directory: 128-byte entries along its chain. */
	buf = read_chain(c, rd32(h + 0x30), (uint64_t)-1, 0, &dirbytes);
	if (!buf || dirbytes < 128) { free(buf); return STG_E_DOCFILECORRUPT; }
	c->ndir = (uint32_t)(dirbytes / 128);
	c->dir = calloc(c->ndir, sizeof(Entry));
	if (!c->dir) { free(buf); return E_OUTOFMEMORY; }
	for (i = 0; i < c->ndir; i++) {
		const uint8_t *d = buf + 128 * i;
		Entry *e = &c->dir[i];
		int nl = rd16(d + 0x40) / 2 - 1;
		e->namelen = nl < 0 ? 0 : nl > 31 ? 31 : nl;
		for (k = 0; k < (uint32_t)e->namelen; k++) e->name[k] = rd16(d + 2 * k);
		e->type = d[0x42];
		e->left = rd32(d + 0x44); e->right = rd32(d + 0x48); e->child = rd32(d + 0x4C);
		memcpy(e->clsid, d + 0x50, 16);
		e->state = rd32(d + 0x60);
		e->ctime.lo = rd32(d + 0x64); e->ctime.hi = rd32(d + 0x68);
		e->mtime.lo = rd32(d + 0x6C); e->mtime.hi = rd32(d + 0x70);
		e->start = rd32(d + 0x74);
		/* Version 3 files keep only the low 32 bits of the size. */
		e->size = c->ssize == 512 ? rd32(d + 0x78) : rd64(d + 0x78);
	}
	free(buf);
	if (c->dir[0].type != STGTY_ROOT) return STG_E_DOCFILECORRUPT;

	/* The mini FAT and the mini stream (the root entry's data) hold the streams below the cutoff size. */
	if (rd32(h + 0x40) > 0 && rd32(h + 0x3C) != ENDOFCHAIN) {
		uint64_t n;
		buf = read_chain(c, rd32(h + 0x3C), (uint64_t)-1, 0, &n);
		if (!buf) return STG_E_DOCFILECORRUPT;
		c->nminifat = (uint32_t)(n / 4);
		c->minifat = malloc(sizeof(uint32_t) * (c->nminifat + 1));
		if (!c->minifat) { free(buf); return E_OUTOFMEMORY; }
		for (i = 0; i < c->nminifat; i++) c->minifat[i] = rd32(buf + 4 * i);
		free(buf);
	}
	if (c->dir[0].size > 0 && c->dir[0].start != ENDOFCHAIN) {
		c->ministream = read_chain(c, c->dir[0].start, c->dir[0].size, 0, &c->nministream);
		if (!c->ministream) return STG_E_DOCFILECORRUPT;
	}
	return S_OK;
}

/* Upper case of a UTF-16 unit, as CFB compares names: Latin, Greek and Cyrillic letters. */
static WCHAR upper(WCHAR ch) {
	if ((ch >= 'a' && ch <= 'z') || (ch >= 0xE0 && ch <= 0xFE && ch != 0xF7)) return ch - 0x20;
	if (ch == 0xFF) return 0x178;
	if (ch >= 0x100 && ch <= 0x17F && ch != 0x130 && ch != 0x131 && ch != 0x138 && ch != 0x149 && ch != 0x17F)
		return (ch >= 0x139 && ch <= 0x148) || (ch >= 0x179 && ch <= 0x17E) ? (ch & 1 ? ch : ch - 1) : (ch & 1 ? ch - 1 : ch);
	if (ch >= 0x3B1 && ch <= 0x3CB && ch != 0x3C2) return ch - 0x20;
	if (ch >= 0x430 && ch <= 0x44F) return ch - 0x20;
	if (ch >= 0x450 && ch <= 0x45F) return ch - 0x50;
	return ch;
}

/* CFB order: the shorter name first, then unit by unit in upper case. */
static int compare(const WCHAR *a, int alen, const WCHAR *b, int blen) {
	int i;
	if (alen != blen) return alen < blen ? -1 : 1;
	for (i = 0; i < alen; i++) {
		WCHAR x = upper(a[i]), y = upper(b[i]);
		if (x != y) return x < y ? -1 : 1;
	}
	return 0;
}

/* The entry named name among the children of storage entry parent, found down its tree; NOSTREAM if none. */
static uint32_t find_child(const Cfb *c, uint32_t parent, const WCHAR *name) {
	uint32_t n = c->dir[parent].child, steps = 0;
	int len = 0;
	while (name[len]) len++;
	while (n < c->ndir && ++steps <= c->ndir) {
		int r = compare(name, len, c->dir[n].name, c->dir[n].namelen);
		if (r == 0) return c->dir[n].type == 0 ? NOSTREAM : n;
		n = r < 0 ? c->dir[n].left : c->dir[n].right;
	}
	return NOSTREAM;
}

static int same_iid(const void *a, const uint8_t *b) { return memcmp(a, b, 16) == 0; }

/* ---- IStorage ---- */

static void **storage_vtbl;
static void **stream_vtbl;

static HRESULT new_storage(Cfb *c, uint32_t entry, Storage **out) {
	Storage *s = malloc(sizeof(Storage));
	if (!s) return E_OUTOFMEMORY;
	s->vtbl = storage_vtbl; s->ref = 1; s->cfb = c; s->entry = entry;
	__atomic_add_fetch(&c->ref, 1, __ATOMIC_SEQ_CST);
	*out = s;
	return S_OK;
}

static HRESULT stg_QueryInterface(Storage *s, const void *iid, void **pp) {
	if (!pp) return STG_E_INVALIDPOINTER;
	if (!iid || !(same_iid(iid, IID_IUnknown) || same_iid(iid, IID_IStorage))) { *pp = NULL; return E_NOINTERFACE; }
	__atomic_add_fetch(&s->ref, 1, __ATOMIC_SEQ_CST);
	*pp = s;
	return S_OK;
}
static uint32_t stg_AddRef(Storage *s) { return (uint32_t)__atomic_add_fetch(&s->ref, 1, __ATOMIC_SEQ_CST); }
static uint32_t stg_Release(Storage *s) {
	int r = __atomic_sub_fetch(&s->ref, 1, __ATOMIC_SEQ_CST);
	if (r == 0) { cfb_release(s->cfb); free(s); }
	return (uint32_t)r;
}

static HRESULT stg_OpenStream(Storage *s, const WCHAR *name, void *reserved1, uint32_t mode, uint32_t reserved2, Stream **pp) {
	Cfb *c = s->cfb;
	Stream *st;
	uint32_t n;
	(void)reserved1; (void)reserved2;
	if (!pp) return STG_E_INVALIDPOINTER;
	*pp = NULL;
	if (!name) return STG_E_INVALIDNAME;
	if (mode & (STGM_WRITE | STGM_READWRITE)) return STG_E_ACCESSDENIED;
	n = find_child(c, s->entry, name);
	if (n == NOSTREAM || c->dir[n].type != STGTY_STREAM) return STG_E_FILENOTFOUND;
	if (!(st = calloc(1, sizeof(Stream)))) return E_OUTOFMEMORY;
	st->size = c->dir[n].size;
	st->data = st->size == 0 ? malloc(1) : read_chain(c, c->dir[n].start, st->size, st->size < c->cutoff, NULL);
	if (!st->data) { free(st); return STG_E_DOCFILECORRUPT; }
	st->vtbl = stream_vtbl; st->ref = 1; st->cfb = c; st->entry = n;
	__atomic_add_fetch(&c->ref, 1, __ATOMIC_SEQ_CST);
	*pp = st;
	return S_OK;
}

static HRESULT stg_OpenStorage(Storage *s, const WCHAR *name, void *priority, uint32_t mode, void *exclude, uint32_t reserved, Storage **pp) {
	uint32_t n;
	(void)priority; (void)exclude; (void)reserved;
	if (!pp) return STG_E_INVALIDPOINTER;
	*pp = NULL;
	if (!name) return STG_E_INVALIDNAME;
	if (mode & (STGM_WRITE | STGM_READWRITE)) return STG_E_ACCESSDENIED;
	n = find_child(s->cfb, s->entry, name);
	if (n == NOSTREAM || s->cfb->dir[n].type != STGTY_STORAGE) return STG_E_FILENOTFOUND;
	return new_storage(s->cfb, n, pp);
}

/* Members that change the file: this storage is open for reading only. */
static HRESULT stg_denied(void) { return STG_E_ACCESSDENIED; }
static HRESULT not_implemented(void) { return E_NOTIMPL; }

/* ---- IStream ---- */

static HRESULT stm_QueryInterface(Stream *s, const void *iid, void **pp) {
	if (!pp) return STG_E_INVALIDPOINTER;
	if (!iid || !(same_iid(iid, IID_IUnknown) || same_iid(iid, IID_IStream))) { *pp = NULL; return E_NOINTERFACE; }
	__atomic_add_fetch(&s->ref, 1, __ATOMIC_SEQ_CST);
	*pp = s;
	return S_OK;
}
static uint32_t stm_AddRef(Stream *s) { return (uint32_t)__atomic_add_fetch(&s->ref, 1, __ATOMIC_SEQ_CST); }
static uint32_t stm_Release(Stream *s) {
	int r = __atomic_sub_fetch(&s->ref, 1, __ATOMIC_SEQ_CST);
	if (r == 0) { cfb_release(s->cfb); free(s->data); free(s); }
	return (uint32_t)r;
}

static HRESULT stm_Read(Stream *s, void *pv, uint32_t cb, uint32_t *pcbRead) {
	uint64_t n = s->pos < s->size ? s->size - s->pos : 0;
	if (!pv && cb) return STG_E_INVALIDPOINTER;
	if (n > cb) n = cb;
	if (n) memcpy(pv, s->data + s->pos, (size_t)n);
	s->pos += n;
	if (pcbRead) *pcbRead = (uint32_t)n;
	return S_OK;
}

static HRESULT stm_Seek(Stream *s, int64_t move, uint32_t origin, uint64_t *newpos) {
	int64_t base;
	switch (origin) {
		case 0: base = 0; break;
		case 1: base = (int64_t)s->pos; break;
		case 2: base = (int64_t)s->size; break;
		default: return STG_E_INVALIDFUNCTION;
	}
	if (base + move < 0) return STG_E_INVALIDFUNCTION;
	s->pos = (uint64_t)(base + move);
	if (newpos) *newpos = s->pos;
	return S_OK;
}

static HRESULT stm_Stat(Stream *s, STATSTG *st, uint32_t flag) {
	const Entry *e = &s->cfb->dir[s->entry];
	if (!st) return STG_E_INVALIDPOINTER;
	memset(st, 0, sizeof(*st));
	if (!(flag & STATFLAG_NONAME)) {
		/* The caller frees it with CoTaskMemFree, which is free() under Mono. */
		if (!(st->pwcsName = malloc(sizeof(WCHAR) * (e->namelen + 1)))) return E_OUTOFMEMORY;
		memcpy(st->pwcsName, e->name, sizeof(WCHAR) * e->namelen);
		st->pwcsName[e->namelen] = 0;
	}
	st->type = STGTY_STREAM;
	st->cbSize = s->size;
	st->mtime = e->mtime;
	st->ctime = e->ctime;
	memcpy(st->clsid, e->clsid, 16);
	st->grfStateBits = e->state;
	return S_OK;
}

/* IStorage: QueryInterface, AddRef, Release, CreateStream, OpenStream, CreateStorage, OpenStorage, CopyTo,
 * MoveElementTo, Commit, Revert, EnumElements, DestroyElement, RenameElement, SetElementTimes, SetClass,
 * SetStateBits, Stat. */
static void *storage_slots[] = {
	stg_QueryInterface, stg_AddRef, stg_Release, stg_denied, stg_OpenStream, stg_denied, stg_OpenStorage,
	not_implemented, stg_denied, stg_denied, not_implemented, not_implemented, stg_denied, stg_denied, stg_denied,
	stg_denied, stg_denied, not_implemented,
};
/* IStream: QueryInterface, AddRef, Release, Read, Write, Seek, SetSize, CopyTo, Commit, Revert, LockRegion,
 * UnlockRegion, Stat, Clone. */
static void *stream_slots[] = {
	stm_QueryInterface, stm_AddRef, stm_Release, stm_Read, stg_denied, stm_Seek, stg_denied, not_implemented,
	stg_denied, not_implemented, not_implemented, not_implemented, stm_Stat, not_implemented,
};
static void **storage_vtbl = storage_slots;
static void **stream_vtbl = stream_slots;

/* UTF-16 path to a UTF-8 one, with backslashes turned into slashes. */
static char *unix_path(const WCHAR *w) {
	size_t n = 0, i;
	char *p, *o;
	while (w[n]) n++;
	if (!(o = p = malloc(n * 3 + 1))) return NULL;
	for (i = 0; i < n; i++) {
		uint32_t ch = w[i];
		if (ch >= 0xD800 && ch < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			ch = 0x10000 + ((ch - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (ch == '\\') ch = '/';
		if (ch < 0x80) *o++ = (char)ch;
		else if (ch < 0x800) { *o++ = (char)(0xC0 | ch >> 6); *o++ = (char)(0x80 | (ch & 63)); }
		else if (ch < 0x10000) { *o++ = (char)(0xE0 | ch >> 12); *o++ = (char)(0x80 | (ch >> 6 & 63)); *o++ = (char)(0x80 | (ch & 63)); }
		else { *o++ = (char)(0xF0 | ch >> 18); *o++ = (char)(0x80 | (ch >> 12 & 63)); *o++ = (char)(0x80 | (ch >> 6 & 63)); *o++ = (char)(0x80 | (ch & 63)); }
	}
	*o = 0;
	return p;
}

HRESULT StgOpenStorage(const WCHAR *name, void *priority, uint32_t mode, void *exclude, uint32_t reserved, Storage **pp) {
	char *path;
	FILE *f;
	Cfb *c;
	long len;
	HRESULT hr;
	(void)priority; (void)exclude; (void)reserved;
	if (!pp) return STG_E_INVALIDPOINTER;
	*pp = NULL;
	if (!name) return STG_E_INVALIDNAME;
	if (mode & (STGM_WRITE | STGM_READWRITE)) return STG_E_ACCESSDENIED;
	if (!(path = unix_path(name))) return E_OUTOFMEMORY;
	f = fopen(path, "rb");
	free(path);
	if (!f) return STG_E_FILENOTFOUND;
	if (!(c = calloc(1, sizeof(Cfb)))) { fclose(f); return E_OUTOFMEMORY; }
	c->ref = 1;
	if (fseek(f, 0, SEEK_END) != 0 || (len = ftell(f)) < 0 || fseek(f, 0, SEEK_SET) != 0) { fclose(f); cfb_release(c); return STG_E_READFAULT; }
	c->len = (size_t)len;
	if (!(c->data = malloc(c->len + 1))) { fclose(f); cfb_release(c); return E_OUTOFMEMORY; }
	if (fread(c->data, 1, c->len, f) != c->len) { fclose(f); cfb_release(c); return STG_E_READFAULT; }
	fclose(f);
	if ((hr = cfb_parse(c)) == S_OK) hr = new_storage(c, 0, pp);
	cfb_release(c);
	return hr;
}
