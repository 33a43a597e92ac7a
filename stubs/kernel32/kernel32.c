/* Stand-in for the two Win32 INI functions of kernel32 that src/ imports (GetPrivateProfileString,
 * WritePrivateProfileString), which Mono cannot load off Windows. Built to libkernel32.so beside
 * VmwareBackup.dll, where Mono finds it for [DllImport("kernel32")].
 * Windows semantics: section and key match case-insensitively, spaces around names and values are
 * dropped, a read of a missing file, section or key gives the default, the value is cut to size-1
 * characters and its length returned; a write creates the file, the section and the key, or
 * replaces the key's value. A '\' in a path is a separator. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static char *read_file(const char *path)
{
    char *p = unix_path(path), *data = NULL;
    FILE *f = fopen(p, "rb");
    free(p);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(n + 1);
    n = (long)fread(data, 1, n, f);
    data[n] = 0;
    fclose(f);
    return data;
}

/* Trims the span [*s, *e) of blanks. */
static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s)) (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int same(const char *s, const char *e, const char *name)
{
    size_t n = strlen(name);
    while (n && isspace((unsigned char)*name)) { name++; n--; }
    while (n && isspace((unsigned char)name[n - 1])) n--;
    return (size_t)(e - s) == n && strncasecmp(s, name, n) == 0;
}

/* Walks the lines of data. For the section's header line and each key line inside it, it sets
 * the offsets that the callers need: where the section's last line ends, and the key's line. */
struct place { long sec_end; long key_start; long key_end; const char *val; const char *val_end; };

static int find(const char *data, const char *section, const char *key, struct place *pl)
{
    int in = 0, found = 0;
    const char *line = data;
    pl->sec_end = pl->key_start = pl->key_end = -1;
    while (*line) {
        const char *nl = strchr(line, '\n');
        const char *next = nl ? nl + 1 : line + strlen(line);
        const char *s = line, *e = nl ? nl : next;
        trim(&s, &e);
        if (s < e && *s == '[') {
            const char *close = memchr(s, ']', e - s);
            const char *ns = s + 1, *ne = close ? close : e;
            trim(&ns, &ne);
            in = same(ns, ne, section);
            if (in) { found = 1; pl->sec_end = next - data; }
        } else if (in) {
            const char *eq = s < e ? memchr(s, '=', (size_t)(e - s)) : NULL;
            if (s < e)
                pl->sec_end = next - data;
            if (eq && pl->key_start < 0) {
                const char *ks = s, *ke = eq, *vs = eq + 1, *ve = e;
                trim(&ks, &ke);
                trim(&vs, &ve);
                if (key && same(ks, ke, key)) {
                    pl->key_start = line - data;
                    pl->key_end = next - data;
                    pl->val = vs;
                    pl->val_end = ve;
                }
            }
        }
        line = next;
    }
    return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char *data = file ? read_file(file) : NULL;
    struct place pl;
    const char *v = def ? def : "", *ve = v + strlen(v);
    if (data && section && key && find(data, section, key, &pl) && pl.key_start >= 0) {
        v = pl.val;
        ve = pl.val_end;
    }
    int n = 0;
    if (size > 0) {
        n = (int)(ve - v) < size - 1 ? (int)(ve - v) : size - 1;
        memcpy(ret, v, n);
        ret[n] = 0;
    }
    free(data);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    if (!section || !file)
        return 0;
    char *data = read_file(file);
    if (!data)
        data = strdup("");
    struct place pl;
    int has = find(data, section, key, &pl);
    size_t len = strlen(data);
    char *line = malloc(strlen(section) + (key ? strlen(key) : 0) + (val ? strlen(val) : 0) + 16);
    long cut_from, cut_to;
    line[0] = 0;
    if (!has) {
        if (key && val)
            sprintf(line, "%s[%s]\r\n%s=%s\r\n", len && data[len - 1] != '\n' ? "\r\n" : "", section, key, val);
        cut_from = cut_to = (long)len;
    } else if (pl.key_start >= 0) {
        if (key && val)
            sprintf(line, "%s=%s\r\n", key, val);
        cut_from = pl.key_start;
        cut_to = pl.key_end;
    } else {
        if (key && val)
            sprintf(line, "%s%s=%s\r\n", pl.sec_end > 0 && data[pl.sec_end - 1] != '\n' ? "\r\n" : "", key, val);
        cut_from = cut_to = pl.sec_end;
    }
    char *p = unix_path(file);
    FILE *f = fopen(p, "wb");
    free(p);
    if (f) {
        fwrite(data, 1, cut_from, f);
        fputs(line, f);
        fwrite(data + cut_to, 1, len - cut_to, f);
        fclose(f);
    }
    free(line);
    free(data);
    return f != NULL;
}
