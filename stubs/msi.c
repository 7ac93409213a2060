/* Stand-in for Windows Installer's msi.dll, where the real one is missing: the ten calls that
   DTF makes for these custom actions, with one property table per session. Strings are
   UTF-16, as DTF passes them; the log goes to standard output as UTF-8. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_FUNCTION_FAILED 1627
#define MAX_HANDLES 4096

typedef uint16_t wchar;

/* A session keeps its properties in names/values; a record keeps its fields in values. */
static struct { int used, count; wchar **names, **values; } handles[MAX_HANDLES];

static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wchar *wdup(const wchar *s, size_t n)
{
    wchar *d = malloc((n + 1) * sizeof(wchar));
    if (n) memcpy(d, s, n * sizeof(wchar));
    d[n] = 0;
    return d;
}

static int new_handle(int count)
{
    for (int h = 1; h < MAX_HANDLES; h++)
        if (!handles[h].used)
        {
            handles[h].used = 1;
            handles[h].count = count;
            handles[h].names = calloc(count + 1, sizeof(wchar *));
            handles[h].values = calloc(count + 1, sizeof(wchar *));
            return h;
        }
    return 0;
}

static int valid(int h) { return h > 0 && h < MAX_HANDLES && handles[h].used; }

/* The index of the property whose name is the n characters at name, or count when there is none. */
static int find_property(int h, const wchar *name, size_t n)
{
    int i = 0;
    while (i < handles[h].count && (wlen(handles[h].names[i]) != n || memcmp(handles[h].names[i], name, n * sizeof(wchar)))) i++;
    return i;
}

static const wchar *get_property(int h, const wchar *name, size_t n)
{
    int i = find_property(h, name, n);
    return i < handles[h].count ? handles[h].values[i] : NULL;
}

static void set_property(int h, const wchar *name, const wchar *value)
{
    int i = find_property(h, name, wlen(name));
    if (i == handles[h].count)
    {
        handles[h].names = realloc(handles[h].names, (i + 1) * sizeof(wchar *));
        handles[h].values = realloc(handles[h].values, (i + 1) * sizeof(wchar *));
        handles[h].names[i] = wdup(name, wlen(name));
        handles[h].count++;
    }
    else free(handles[h].values[i]);
    handles[h].values[i] = wdup(value, wlen(value));
}

/* The MSI buffer rule: the size is given with room for the terminator, the length comes back without it. */
static unsigned copy_out(const wchar *value, size_t n, wchar *buf, unsigned *cch)
{
    unsigned size = *cch;
    *cch = (unsigned)n;
    if (!buf || size <= n) return ERROR_MORE_DATA;
    memcpy(buf, value, n * sizeof(wchar));
    buf[n] = 0;
    return 0;
}

static void print_utf8(const wchar *s)
{
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 0x3F)); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

unsigned MsiOpenPackageEx(const wchar *package, unsigned options, int *session)
{
    static const wchar name[] = { 'O','r','i','g','i','n','a','l','D','a','t','a','b','a','s','e',0 };
    *session = new_handle(0);
    set_property(*session, name, package);
    return 0;
}

unsigned MsiGetProperty(int session, const wchar *name, wchar *buf, unsigned *cch)
{
    if (!valid(session)) return ERROR_INVALID_HANDLE;
    const wchar *value = get_property(session, name, wlen(name));
    return copy_out(value, wlen(value), buf, cch);
}

unsigned MsiSetProperty(int session, const wchar *name, const wchar *value)
{
    if (!valid(session)) return ERROR_INVALID_HANDLE;
    set_property(session, name, value ? value : (const wchar[]){ 0 });
    printf("PROPERTY CHANGE: "); print_utf8(name); printf(" = "); print_utf8(value); printf("\n");
    fflush(stdout);
    return 0;
}

/* Always an immediate action: no mode is set. */
int MsiGetMode(int session, unsigned mode) { return 0; }

int MsiCreateRecord(unsigned fields) { return new_handle(fields + 1); }

unsigned MsiRecordGetFieldCount(int record) { return valid(record) ? handles[record].count - 1 : (unsigned)-1; }

unsigned MsiRecordSetString(int record, unsigned field, const wchar *value)
{
    if (!valid(record) || field >= (unsigned)handles[record].count) return ERROR_FUNCTION_FAILED;
    free(handles[record].values[field]);
    handles[record].values[field] = wdup(value, wlen(value));
    return 0;
}

unsigned MsiCloseHandle(int h)
{
    if (!valid(h)) return 0;
    for (int i = 0; i < handles[h].count; i++) { free(handles[h].names[i]); free(handles[h].values[i]); }
    free(handles[h].names);
    free(handles[h].values);
    handles[h].used = 0;
    return 0;
}

/* Field 0 is the template; each [NAME] becomes the value of that property, empty when unset. */
unsigned MsiFormatRecord(int session, int record, wchar *buf, unsigned *cch)
{
    if (!valid(record)) return ERROR_INVALID_HANDLE;
    const wchar *t = handles[record].values[0];
    size_t n = wlen(t), length = 0;
    wchar *out = malloc((n + 1) * sizeof(wchar));
    for (size_t i = 0; i < n;)
    {
        size_t end = i + 1;
        while (t[i] == '[' && end < n && t[end] != ']' && t[end] != '[') end++;
        const wchar *part = t + i;
        size_t size = 1;
        if (t[i] == '[' && end < n && t[end] == ']')
        {
            part = valid(session) ? get_property(session, t + i + 1, end - i - 1) : NULL;
            size = wlen(part);
            i = end;
        }
        out = realloc(out, (length + size + 1) * sizeof(wchar));
        if (size) memcpy(out + length, part, size * sizeof(wchar));
        length += size;
        i++;
    }
    unsigned result = copy_out(out, length, buf, cch);
    free(out);
    return result;
}

int MsiProcessMessage(int session, int type, int record)
{
    if (!valid(record)) return -1;
    print_utf8(handles[record].values[0]);
    printf("\n");
    fflush(stdout);
    return 0;
}
