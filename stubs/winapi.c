/*
 * Stand-in for the Windows DLL functions that the launcher calls (kernel32's
 * GetPrivateProfileStringW and WritePrivateProfileStringW, user32's GetKeyNameTextW), built as
 * libwinapi.so and mapped by the launcher's config under Mono. The INI functions really read and
 * write the file (UTF-8 text; section and key names compare without case); GetKeyNameText gives
 * no text, so the caller's own names show.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wide;

static char *narrow(const wide *s) {
    if (!s) return NULL;
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < n) c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xc0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xe0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xf0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0; return out;
}

/* Copies UTF-8 text into a buffer of count UTF-16 units, cut to count - 1; returns the units copied. */
static int widen(const char *s, wide *out, int count) {
    int n = 0; const unsigned char *p = (const unsigned char *)s;
    while (*p && n < count - 1) {
        uint32_t c = *p++;
        if (c >= 0xf0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xe0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xc0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { if (n + 2 > count - 1) break; out[n++] = 0xd800 + ((c - 0x10000) >> 10); c = 0xdc00 + ((c - 0x10000) & 1023); }
        out[n++] = c;
    }
    if (count > 0) out[n] = 0;
    return n;
}

static char *trim(char *s) {
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

/* The file's lines, each without its line break, and their count. */
static char **lines_of(const char *file, int *count) {
    char **lines = NULL, buffer[4096]; *count = 0;
    FILE *f = fopen(file, "r");
    if (!f) return NULL;
    while (fgets(buffer, sizeof buffer, f)) {
        lines = realloc(lines, sizeof(char *) * (*count + 1));
        lines[(*count)++] = strdup(trim(buffer));
    }
    fclose(f); return lines;
}

static int is_section(const char *line, const char *section) {
    size_t n = strlen(section);
    return line[0] == '[' && strncasecmp(line + 1, section, n) == 0 && line[n + 1] == ']';
}

/* The index of key's line inside section, -1 when absent; *end gets the line after the section's last entry, -1 without the section. */
static int find(char **lines, int count, const char *section, const char *key, int *end) {
    int in = 0, found = -1; *end = -1;
    for (int i = 0; i < count; i++) {
        if (lines[i][0] == '[') { in = is_section(lines[i], section); if (in) *end = i + 1; continue; }
        if (!in || !lines[i][0]) continue;
        *end = i + 1;
        char *eq = strchr(lines[i], '=');
        if (eq && found < 0) {
            char name[4096]; size_t n = eq - lines[i]; memcpy(name, lines[i], n); name[n] = 0;
            if (strcasecmp(trim(name), key) == 0) found = i;
        }
    }
    return found;
}

static void release(char **lines, int count) { for (int i = 0; i < count; i++) free(lines[i]); free(lines); }

int GetPrivateProfileStringW(const wide *section, const wide *key, const wide *fallback, wide *result, int count, const wide *file) {
    char *s = narrow(section), *k = narrow(key), *d = narrow(fallback), *f = narrow(file);
    int n, end, at;
    char **lines = lines_of(f, &n);
    at = lines ? find(lines, n, s, k, &end) : -1;
    int copied = widen(at >= 0 ? trim(strchr(lines[at], '=') + 1) : d ? d : "", result, count);
    release(lines, lines ? n : 0); free(s); free(k); free(d); free(f);
    return copied;
}

/* A null value deletes the key; every other line of the file is kept as it was. */
int WritePrivateProfileStringW(const wide *section, const wide *key, const wide *value, const wide *file) {
    char *s = narrow(section), *k = narrow(key), *v = narrow(value), *f = narrow(file);
    int n = 0, end, at;
    char **lines = lines_of(f, &n);
    at = find(lines, n, s, k, &end);
    FILE *out = fopen(f, "w");
    if (out) {
        for (int i = 0; i <= n; i++) {
            if (i == end && at < 0 && v) fprintf(out, "%s=%s\n", k, v);
            if (i == n) break;
            if (i == at) { if (v) fprintf(out, "%s=%s\n", k, v); }
            else fprintf(out, "%s\n", lines[i]);
        }
        if (end < 0 && v) fprintf(out, "[%s]\n%s=%s\n", s, k, v);
    }
    int ok = out && fclose(out) == 0;
    release(lines, n); free(s); free(k); free(v); free(f);
    return ok;
}

int GetKeyNameTextW(int scan, wide *text, int count) { if (count > 0) text[0] = 0; return 0; }
int GetKeyNameText(int scan, wide *text, int count) { return GetKeyNameTextW(scan, text, count); }
int GetPrivateProfileString(const wide *a, const wide *b, const wide *c, wide *d, int e, const wide *f) { return GetPrivateProfileStringW(a, b, c, d, e, f); }
int WritePrivateProfileString(const wide *a, const wide *b, const wide *c, const wide *d) { return WritePrivateProfileStringW(a, b, c, d); }
