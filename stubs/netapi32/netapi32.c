/* Stand-in for the share functions of Windows' netapi32 (NetShareAdd, NetShareDel, NetShareGetInfo at levels 0 and
 * 2, NetApiBufferFree), for Mono on Linux, which has no netapi32. The programs' own [DllImport("netapi32.dll")]
 * declarations reach it unchanged through the dllmap that netapi32.targets writes beside them. There is no file
 * server here: the shares of this machine are the lines of shares.txt in the folder named by the environment variable
 * NETAPI_STANDIN_DIR (else a folder in the temp directory), one share a line, its fields tab-separated in UTF-8. Same
 * arguments and results as the Windows functions; share names match without regard to case, and backslashes in the
 * shared paths stand for slashes. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;

typedef struct { WCHAR *netname; } SHARE_INFO_0;

typedef struct {
	WCHAR *netname; uint32_t type; WCHAR *remark; uint32_t permissions; uint32_t max_uses; uint32_t current_uses;
	WCHAR *path; WCHAR *passwd;
} SHARE_INFO_2;

#define NERR_Success 0
#define ERROR_INVALID_LEVEL 124
#define NERR_UnknownDevDir 2116
#define NERR_DuplicateShare 2118
#define NERR_NetNameNotFound 2310

enum { NAME, TYPE, REMARK, PERMISSIONS, MAX_USES, PATH, PASSWD, FIELDS };

typedef struct { char *field[FIELDS]; } Share;
typedef struct { Share *items; int count; } Shares;

/* UTF-16 (as Mono marshals LPWStr) to UTF-8; the caller frees it. NULL stands for the empty text. */
static char *to_utf8(const WCHAR *s) {
	size_t n = 0, i = 0;
	char *out, *o;
	while (s && s[n]) n++;
	o = out = malloc(n * 3 + 1);
	for (; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *o++ = c;
		else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
		else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
	}
	*o = 0;
	return out;
}

/* UTF-8 to UTF-16 written at out (room for strlen(s) + 1 units); returns the units written with the 0. */
static size_t to_utf16(const char *s, WCHAR *out) {
	const unsigned char *p = (const unsigned char *)s;
	size_t n = 0;
	while (*p) {
		uint32_t c = *p++;
		if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
		else if (c >= 0xE0) { c = (c & 0xF) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
		else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
		if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
		else out[n++] = c;
	}
	out[n++] = 0;
	return n;
}

static char *database(void) {
	const char *dir = getenv("NETAPI_STANDIN_DIR");
	const char *tmp = getenv("TMPDIR");
	static char path[4096];
	if (dir && *dir) snprintf(path, sizeof path, "%s/shares.txt", dir);
	else snprintf(path, sizeof path, "%s/netapi32-stand-in/shares.txt", tmp && *tmp ? tmp : "/tmp");
	return path;
}

static Shares load(void) {
	Shares shares = { NULL, 0 };
	FILE *f = fopen(database(), "rb");
	char line[16384];
	if (!f) return shares;
	while (fgets(line, sizeof line, f)) {
		Share share;
		char *s = line, *tab;
		int i;
		line[strcspn(line, "\r\n")] = 0;
		for (i = 0; i < FIELDS; i++) {
			tab = strchr(s, '\t');
			if (tab) *tab = 0;
			share.field[i] = strdup(s);
			s = tab ? tab + 1 : s + strlen(s);
		}
		shares.items = realloc(shares.items, (shares.count + 1) * sizeof(Share));
		shares.items[shares.count++] = share;
	}
	fclose(f);
	return shares;
}

static int save(const Shares *shares) {
	char dir[4096], *slash;
	FILE *f;
	int i, j;
	strcpy(dir, database());
	slash = strrchr(dir, '/');
	*slash = 0;
	mkdir(dir, 0777);
	f = fopen(database(), "wb");
	if (!f) return 0;
	for (i = 0; i < shares->count; i++)
		for (j = 0; j < FIELDS; j++) fprintf(f, "%s%c", shares->items[i].field[j], j + 1 < FIELDS ? '\t' : '\n');
	fclose(f);
	return 1;
}

static void release(Shares *shares) {
	int i, j;
	for (i = 0; i < shares->count; i++)
		for (j = 0; j < FIELDS; j++) free(shares->items[i].field[j]);
	free(shares->items);
}

static int find(const Shares *shares, const WCHAR *netname) {
	char *name = to_utf8(netname);
	int i;
	for (i = 0; i < shares->count && strcasecmp(shares->items[i].field[NAME], name) != 0; i++);
	free(name);
	return i < shares->count ? i : -1;
}

static int is_directory(const char *path) {
	char *p = strdup(path), *c;
	struct stat st;
	int result;
	for (c = p; *c; c++) if (*c == '\\') *c = '/';
	result = stat(p, &st) == 0 && S_ISDIR(st.st_mode);
	free(p);
	return result;
}

int NetShareAdd(const WCHAR *servername, uint32_t level, const SHARE_INFO_2 *info, uint32_t *parm_err) {
	Shares shares;
	Share share;
	char number[3][16];
	int result = NERR_Success;
	(void)servername;
	if (level != 2) return ERROR_INVALID_LEVEL;
	shares = load();
	if (find(&shares, info->netname) >= 0) result = NERR_DuplicateShare;
	else {
		share.field[PATH] = to_utf8(info->path);
		if (!is_directory(share.field[PATH])) { free(share.field[PATH]); result = NERR_UnknownDevDir; }
	}
	if (result == NERR_Success) {
		snprintf(number[0], 16, "%u", info->type);
		snprintf(number[1], 16, "%u", info->permissions);
		snprintf(number[2], 16, "%u", info->max_uses);
		share.field[NAME] = to_utf8(info->netname);
		share.field[TYPE] = strdup(number[0]);
		share.field[REMARK] = to_utf8(info->remark);
		share.field[PERMISSIONS] = strdup(number[1]);
		share.field[MAX_USES] = strdup(number[2]);
		share.field[PASSWD] = to_utf8(info->passwd);
		shares.items = realloc(shares.items, (shares.count + 1) * sizeof(Share));
		shares.items[shares.count++] = share;
		save(&shares);
	}
	if (parm_err && result != NERR_Success) *parm_err = 0;
	release(&shares);
	return result;
}

int NetShareDel(const WCHAR *servername, const WCHAR *netname, uint32_t reserved) {
	Shares shares = load();
	int i = find(&shares, netname), j;
	(void)servername; (void)reserved;
	if (i < 0) { release(&shares); return NERR_NetNameNotFound; }
	for (j = 0; j < FIELDS; j++) free(shares.items[i].field[j]);
	memmove(&shares.items[i], &shares.items[i + 1], (shares.count - i - 1) * sizeof(Share));
	shares.count--;
	save(&shares);
	release(&shares);
	return NERR_Success;
}

/* The answer is one block, the structure followed by its texts, freed by NetApiBufferFree. */
int NetShareGetInfo(const WCHAR *servername, const WCHAR *netname, uint32_t level, void **bufptr) {
	Shares shares = load();
	int i = find(&shares, netname), j;
	size_t size = sizeof(SHARE_INFO_2);
	WCHAR *text;
	(void)servername;
	*bufptr = NULL;
	if (level != 0 && level != 2) { release(&shares); return ERROR_INVALID_LEVEL; }
	if (i < 0) { release(&shares); return NERR_NetNameNotFound; }
	for (j = 0; j < FIELDS; j++) size += (strlen(shares.items[i].field[j]) + 1) * sizeof(WCHAR);
	*bufptr = calloc(1, size);
	text = (WCHAR *)((SHARE_INFO_2 *)*bufptr + 1);
	if (level == 0) {
		((SHARE_INFO_0 *)*bufptr)->netname = text;
		to_utf16(shares.items[i].field[NAME], text);
	} else {
		SHARE_INFO_2 *info = *bufptr;
		info->type = strtoul(shares.items[i].field[TYPE], NULL, 10);
		info->permissions = strtoul(shares.items[i].field[PERMISSIONS], NULL, 10);
		info->max_uses = strtoul(shares.items[i].field[MAX_USES], NULL, 10);
		info->current_uses = 0;
		info->netname = text; text += to_utf16(shares.items[i].field[NAME], text);
		info->remark = text; text += to_utf16(shares.items[i].field[REMARK], text);
		info->path = text; text += to_utf16(shares.items[i].field[PATH], text);
		info->passwd = text; to_utf16(shares.items[i].field[PASSWD], text);
	}
	release(&shares);
	return NERR_Success;
}

int NetApiBufferFree(void *buffer) {
	free(buffer);
	return NERR_Success;
}
