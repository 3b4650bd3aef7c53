/* Stand-in for the INI profile functions of Windows' kernel32 (GetPrivateProfileString, GetPrivateProfileSection,
 * WritePrivateProfileString, in their A and W forms) and DeleteFile, for Mono on Linux, which has no kernel32. The
 * programs' own [DllImport("kernel32.dll")] declarations reach it unchanged through the dllmap that kernel32.targets
 * writes beside them. Same arguments and results as the Windows functions; files are UTF-8 text, names match without
 * regard to case, and backslashes in paths stand for slashes. */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef struct { char **lines; int count; } Ini;

static char *trim(char *s) {
	char *e;
	while (isspace((unsigned char)*s)) s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
	return s;
}

/* The path with its backslashes turned into slashes; the caller frees it. */
static char *unix_path(const char *file) {
	char *p = strdup(file ? file : ""), *c;
	for (c = p; *c; c++) if (*c == '\\') *c = '/';
	return p;
}

static FILE *open_file(const char *file, const char *mode) {
	char *p = unix_path(file);
	FILE *f = fopen(p, mode);
	free(p);
	return f;
}

static Ini load(const char *file) {
	Ini ini = { NULL, 0 };
	FILE *f = open_file(file, "rb");
	char buf[8192];
	int cap = 0;
	if (!f) return ini;
	while (fgets(buf, sizeof buf, f)) {
		char *s = buf;
		size_t n = strlen(s);
		if (ini.count == 0 && (unsigned char)s[0] == 0xEF && (unsigned char)s[1] == 0xBB && (unsigned char)s[2] == 0xBF) s += 3;
		while (n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == '\r')) buf[--n] = 0;
		if (ini.count == cap) { cap = cap ? cap * 2 : 64; ini.lines = realloc(ini.lines, cap * sizeof(char *)); }
		ini.lines[ini.count++] = strdup(s);
	}
	fclose(f);
	return ini;
}

static int save(const Ini *ini, const char *file) {
	FILE *f = open_file(file, "wb");
	int i;
	if (!f) return 0;
	for (i = 0; i < ini->count; i++) fprintf(f, "%s\r\n", ini->lines[i]);
	fclose(f);
	return 1;
}

static void release(Ini *ini) {
	int i;
	for (i = 0; i < ini->count; i++) free(ini->lines[i]);
	free(ini->lines);
}

/* The section name of a "[name]" line, or NULL. */
static char *section_of(const char *line, char *name, size_t size) {
	const char *s = line, *e;
	while (isspace((unsigned char)*s)) s++;
	if (*s != '[' || !(e = strchr(s, ']'))) return NULL;
	snprintf(name, size, "%.*s", (int)(e - s - 1), s + 1);
	return trim(name);
}

static int find_section(const Ini *ini, const char *section) {
	char name[1024];
	int i;
	for (i = 0; i < ini->count; i++) {
		char *n = section_of(ini->lines[i], name, sizeof name);
		if (n && strcasecmp(n, section) == 0) return i;
	}
	return -1;
}

/* Index of the key's line in the section starting at line sec, or -1; value set to its trimmed value. */
static int find_key(const Ini *ini, int sec, const char *key, char *value, size_t size) {
	char name[1024];
	int i;
	for (i = sec + 1; i < ini->count && !section_of(ini->lines[i], name, sizeof name); i++) {
		char line[8192], *eq, *k, *v;
		snprintf(line, sizeof line, "%s", ini->lines[i]);
		if (!(eq = strchr(line, '='))) continue;
		*eq = 0;
		k = trim(line);
		if (*k == ';' || strcasecmp(k, key) != 0) continue;
		v = trim(eq + 1);
		if (value) snprintf(value, size, "%s", v);
		return i;
	}
	return -1;
}

static int end_of_section(const Ini *ini, int sec) {
	char name[1024];
	int i = sec + 1;
	while (i < ini->count && !section_of(ini->lines[i], name, sizeof name)) i++;
	while (i > sec + 1 && *trim(strcpy(name, ini->lines[i - 1])) == 0) i--;
	return i;
}

/* Copies a list of strings, each followed by a null, and a final null, as Windows does for lists. */
static unsigned put_list(char *ret, unsigned size, char **items, int count) {
	unsigned n = 0;
	int i;
	if (size < 2) { if (size) ret[0] = 0; return 0; }
	for (i = 0; i < count; i++) {
		size_t len = strlen(items[i]);
		if (n + len + 2 > size) { memcpy(ret + n, items[i], size - 2 - n); n = size - 2; ret[n] = ret[n + 1] = 0; return n; }
		memcpy(ret + n, items[i], len + 1);
		n += len + 1;
	}
	ret[n] = 0;
	return n ? n : (ret[1] = 0, 0);
}

static unsigned put(char *ret, unsigned size, const char *s) {
	size_t len = strlen(s);
	if (!size) return 0;
	if (len >= size) len = size - 1;
	memcpy(ret, s, len);
	ret[len] = 0;
	return (unsigned)len;
}

unsigned GetPrivateProfileStringA(const char *section, const char *key, const char *def, char *ret, unsigned size, const char *file) {
	Ini ini = load(file);
	char value[8192], *items[4096];
	unsigned n;
	int sec = section ? find_section(&ini, section) : -1, count = 0, i;
	if (!section) {
		char name[1024];
		for (i = 0; i < ini.count && count < 4096; i++)
			if (section_of(ini.lines[i], name, sizeof name)) items[count++] = strdup(name);
	} else if (!key && sec >= 0) {
		int end = end_of_section(&ini, sec);
		for (i = sec + 1; i < end && count < 4096; i++) {
			char line[8192], *eq;
			snprintf(line, sizeof line, "%s", ini.lines[i]);
			if ((eq = strchr(line, '=')) && (*eq = 0, *trim(line) != ';')) items[count++] = strdup(trim(line));
		}
	}
	if (!section || !key) {
		n = put_list(ret, size, items, count);
		for (i = 0; i < count; i++) free(items[i]);
	} else if (sec >= 0 && find_key(&ini, sec, key, value, sizeof value) >= 0) {
		size_t len = strlen(value);
		errno = 0;
		if (len >= 2 && (value[0] == '"' || value[0] == '\'') && value[len - 1] == value[0]) {
			value[len - 1] = 0;
			n = put(ret, size, value + 1);
		} else {
			n = put(ret, size, value);
		}
	} else {
		char d[8192];
		snprintf(d, sizeof d, "%s", def ? def : "");
		n = put(ret, size, trim(d));
		errno = ENOENT; /* the last error is ERROR_FILE_NOT_FOUND when the file, section or key is missing */
	}
	release(&ini);
	return n;
}

unsigned GetPrivateProfileSectionA(const char *section, char *ret, unsigned size, const char *file) {
	Ini ini = load(file);
	char *items[4096];
	int sec = find_section(&ini, section), count = 0, i, end;
	unsigned n;
	end = sec < 0 ? sec : end_of_section(&ini, sec);
	for (i = sec + 1; sec >= 0 && i < end && count < 4096; i++) {
		char line[8192], *s;
		snprintf(line, sizeof line, "%s", ini.lines[i]);
		s = trim(line);
		if (*s && *s != ';') items[count++] = strdup(s);
	}
	n = put_list(ret, size, items, count);
	for (i = 0; i < count; i++) free(items[i]);
	release(&ini);
	return n;
}

/* Returned as a 64-bit value, so that callers that declare BOOL, int or long all read 1 or 0. */
long WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *file) {
	Ini ini = load(file);
	int sec, k, ok, i;
	char line[8192];
	if (!section) { release(&ini); return 0; }
	sec = find_section(&ini, section);
	if (!key) {
		if (sec >= 0) {
			int end = sec + 1;
			char name[1024];
			while (end < ini.count && !section_of(ini.lines[end], name, sizeof name)) end++;
			for (i = sec; i < end; i++) free(ini.lines[i]);
			memmove(ini.lines + sec, ini.lines + end, (ini.count - end) * sizeof(char *));
			ini.count -= end - sec;
		}
	} else {
		k = sec >= 0 ? find_key(&ini, sec, key, NULL, 0) : -1;
		if (k >= 0) {
			free(ini.lines[k]);
			if (value) {
				snprintf(line, sizeof line, "%s=%s", key, value);
				ini.lines[k] = strdup(line);
			} else {
				memmove(ini.lines + k, ini.lines + k + 1, (ini.count - k - 1) * sizeof(char *));
				ini.count--;
			}
		} else if (value) {
			int at;
			ini.lines = realloc(ini.lines, (ini.count + 2) * sizeof(char *));
			if (sec < 0) {
				snprintf(line, sizeof line, "[%s]", section);
				ini.lines[ini.count++] = strdup(line);
				sec = ini.count - 1;
			}
			at = end_of_section(&ini, sec);
			memmove(ini.lines + at + 1, ini.lines + at, (ini.count - at) * sizeof(char *));
			snprintf(line, sizeof line, "%s=%s", key, value);
			ini.lines[at] = strdup(line);
			ini.count++;
		}
	}
	ok = save(&ini, file);
	if (ok) errno = 0;
	release(&ini);
	return ok;
}

/* The W forms: UTF-16 in and out, UTF-8 inside. */
static char *narrow(const uint16_t *w) {
	size_t len = 0, n = 0;
	char *s;
	if (!w) return NULL;
	while (w[len]) len++;
	s = malloc(len * 3 + 1);
	for (size_t i = 0; i < len; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80) s[n++] = (char)c;
		else if (c < 0x800) { s[n++] = 0xC0 | (c >> 6); s[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { s[n++] = 0xE0 | (c >> 12); s[n++] = 0x80 | ((c >> 6) & 0x3F); s[n++] = 0x80 | (c & 0x3F); }
		else { s[n++] = 0xF0 | (c >> 18); s[n++] = 0x80 | ((c >> 12) & 0x3F); s[n++] = 0x80 | ((c >> 6) & 0x3F); s[n++] = 0x80 | (c & 0x3F); }
	}
	s[n] = 0;
	return s;
}

/* Widens count bytes of s (nulls included) into w, at most size units; returns the units written. */
static unsigned widen(const char *s, size_t count, uint16_t *w, unsigned size) {
	unsigned n = 0;
	size_t i = 0;
	while (i < count && n < size) {
		uint32_t c = (unsigned char)s[i++];
		if (c >= 0xF0) { c = ((c & 0x07) << 18) | ((s[i] & 0x3F) << 12) | ((s[i + 1] & 0x3F) << 6) | (s[i + 2] & 0x3F); i += 3; }
		else if (c >= 0xE0) { c = ((c & 0x0F) << 12) | ((s[i] & 0x3F) << 6) | (s[i + 1] & 0x3F); i += 2; }
		else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (s[i] & 0x3F); i += 1; }
		if (c >= 0x10000 && n + 1 < size) { c -= 0x10000; w[n++] = 0xD800 + (c >> 10); w[n++] = 0xDC00 + (c & 0x3FF); }
		else w[n++] = (uint16_t)c;
	}
	return n;
}

unsigned GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *def, uint16_t *ret, unsigned size, const uint16_t *file) {
	char *s = narrow(section), *k = narrow(key), *d = narrow(def), *f = narrow(file), *buf = malloc(size * 4 + 4);
	unsigned n = GetPrivateProfileStringA(s, k, d, buf, size * 4 + 2, f);
	unsigned units = size ? widen(buf, n, ret, size - 1) : 0;
	if (size) { ret[units] = 0; if (!s || !k) { if (units + 1 < size) ret[units + 1] = 0; } }
	free(s); free(k); free(d); free(f); free(buf);
	return units;
}

unsigned GetPrivateProfileSectionW(const uint16_t *section, uint16_t *ret, unsigned size, const uint16_t *file) {
	char *s = narrow(section), *f = narrow(file), *buf = malloc(size * 4 + 4);
	unsigned n = GetPrivateProfileSectionA(s, buf, size * 4 + 2, f);
	unsigned units = size > 1 ? widen(buf, n, ret, size - 2) : 0;
	if (size > 1) { ret[units] = 0; ret[units + 1] = 0; }
	free(s); free(f); free(buf);
	return units;
}

long WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *file) {
	char *s = narrow(section), *k = narrow(key), *v = narrow(value), *f = narrow(file);
	long ok = WritePrivateProfileStringA(s, k, v, f);
	free(s); free(k); free(v); free(f);
	return ok;
}

int DeleteFileA(const char *file) {
	char *p = unix_path(file);
	int ok = unlink(p) == 0;
	free(p);
	return ok;
}

int DeleteFileW(const uint16_t *file) {
	char *f = narrow(file);
	int ok = DeleteFileA(f);
	free(f);
	return ok;
}
