/* Shared by the native stand-ins in this folder (included, not built on its own):
 * reading the lab's tester files ($CALVENIA_LAB_DATA), appending to the lab log ($CALVENIA_LAB_LOG),
 * reading a string member of a flat JSON object, and UTF-16 (Windows WCHAR) <-> UTF-8. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t WCHAR;

/* Whole file $env/name as a NUL-terminated string (free it), or NULL. */
static inline char *lab_read(const char *env, const char *name)
{
    const char *dir = getenv(env);
    char path[4096];
    if (!dir || snprintf(path, sizeof path, "%s/%s", dir, name) >= (int)sizeof path) return NULL;
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    char *buf = NULL;
    long n = fseek(f, 0, SEEK_END) == 0 ? ftell(f) : -1;
    if (n >= 0 && fseek(f, 0, SEEK_SET) == 0 && (buf = malloc(n + 1)) && fread(buf, 1, n, f) == (size_t)n) buf[n] = 0;
    else { free(buf); buf = NULL; }
    fclose(f);
    return buf;
}

static inline void lab_log(const char *name, const char *fmt, ...)
{
    const char *dir = getenv("CALVENIA_LAB_LOG");
    char path[4096];
    if (!dir || snprintf(path, sizeof path, "%s/%s", dir, name) >= (int)sizeof path) return;
    FILE *f = fopen(path, "a");
    if (!f) return;
    char ts[32];
    time_t now = time(NULL);
    strftime(ts, sizeof ts, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    fprintf(f, "%s ", ts);
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static inline size_t utf8_put(char *out, size_t cap, size_t n, uint32_t c)
{
    char b[4];
    size_t k = c < 0x80 ? (b[0] = c, 1)
             : c < 0x800 ? (b[0] = 0xC0 | c >> 6, b[1] = 0x80 | (c & 0x3F), 2)
             : c < 0x10000 ? (b[0] = 0xE0 | c >> 12, b[1] = 0x80 | (c >> 6 & 0x3F), b[2] = 0x80 | (c & 0x3F), 3)
             : (b[0] = 0xF0 | c >> 18, b[1] = 0x80 | (c >> 12 & 0x3F), b[2] = 0x80 | (c >> 6 & 0x3F), b[3] = 0x80 | (c & 0x3F), 4);
    if (n + k < cap) memcpy(out + n, b, k);
    return n + k;
}

/* Start of the value of "key" in a flat JSON object, or NULL. */
static inline const char *json_value(const char *json, const char *key)
{
    char pat[128];
    snprintf(pat, sizeof pat, "\"%s\"", key);
    const char *p = json ? strstr(json, pat) : NULL;
    if (!p) return NULL;
    p += strlen(pat);
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n' || *p == ':') p++;
    return p;
}

/* "key": "value", unescaped into out as UTF-8. Returns 1 when found. */
static inline int json_str(const char *json, const char *key, char *out, size_t cap)
{
    const char *p = json_value(json, key);
    if (!p || *p++ != '"') return 0;
    size_t n = 0;
    for (; *p && *p != '"'; p++)
    {
        uint32_t c = (unsigned char)*p;
        if (c == '\\' && p[1])
        {
            c = (unsigned char)*++p;
            if (c == 'n') c = '\n'; else if (c == 't') c = '\t'; else if (c == 'r') c = '\r';
            else if (c == 'b') c = '\b'; else if (c == 'f') c = '\f';
            else if (c == 'u' && sscanf(p + 1, "%4x", &c) == 1)
            {
                p += 4;
                unsigned lo;
                if (c >= 0xD800 && c < 0xDC00 && p[1] == '\\' && p[2] == 'u' && sscanf(p + 3, "%4x", &lo) == 1)
                { c = 0x10000 + ((c - 0xD800) << 10) + (lo - 0xDC00); p += 6; }
            }
            n = utf8_put(out, cap, n, c);
        }
        else if (n + 1 < cap) out[n++] = (char)c;
    }
    out[n < cap ? n : cap - 1] = 0;
    return *p == '"' && n < cap;
}

/* "key": true */
static inline int json_true(const char *json, const char *key)
{
    const char *p = json_value(json, key);
    return p && strncmp(p, "true", 4) == 0;
}

static inline void w_to_utf8(const WCHAR *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; w && *w; w++)
    {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        n = utf8_put(out, cap, n, c);
    }
    out[n < cap ? n : cap - 1] = 0;
}

/* UTF-8 into out (with the NUL); returns the WCHARs written, NUL included. */
static inline size_t utf8_to_w(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 2 < cap)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { out[n++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        out[n++] = (WCHAR)c;
    }
    out[n++] = 0;
    return n;
}
