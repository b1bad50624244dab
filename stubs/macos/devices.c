/*
 * Stand-in for macOS IOKit's HID device registry: the stand-in HID devices, read from small text
 * files, their plugging and unplugging, the log of what the code sent to them, and the exported
 * control calls (MacStub...) that the example program and the tests use to move them.
 */
#define _GNU_SOURCE
#include "macstub.h"
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <pthread.h>

HidDev *g_devices;
static int g_nextId = 1;

int next_object_id(void) { lock(); int id = g_nextId++; unlock(); return id; }

HidDev *dev_find(int id)
{
    for (HidDev *d = g_devices; d; d = d->next)
        if (d->id == id) return d;
    return NULL;
}

HidDev *dev_find_plugged(int id)
{
    HidDev *d = dev_find(id);
    return d && d->plugged ? d : NULL;
}

static HidElement *dev_element(HidDev *d, uint32_t cookie)
{
    for (CFIndex i = 0; i < d->elements->count; i++) {
        HidElement *e = (HidElement *)d->elements->items[i];
        if (e->cookie == cookie) return e;
    }
    return NULL;
}

static void dev_free(HidDev *d)
{
    for (CFIndex i = 0; i < d->elements->count; i++) {  /* break the element <-> cached value cycle */
        HidElement *e = (HidElement *)d->elements->items[i];
        if (e->cachedValue) cf_release(e->cachedValue);
        e->cachedValue = NULL;
    }
    cf_release(d->elements);
    cf_release(d->props);
    free(d);
}

/* frees an unplugged device nobody holds any more (lock held) */
void dev_maybe_free(HidDev *d)
{
    if (d->plugged || d->refs > 0 || d->ioRefs > 0) return;
    for (HidDev **p = &g_devices; *p; p = &(*p)->next)
        if (*p == d) { *p = d->next; dev_free(d); return; }
}

int dev_conforms(const HidDev *d, const char *className)
{
    if (!className) return 0;
    if (strcmp(className, "IOHIDDevice") == 0) return 1;
    for (int i = 0; i < d->nclasses; i++)
        if (strcmp(d->classes[i], className) == 0) return 1;
    return 0;
}

/* IOKit matching: IOProviderClass, DeviceUsagePage/DeviceUsage against the usage pairs, and any
 * other key against the device property of that name. A NULL dictionary matches every device. */
int dev_matches(const HidDev *d, const CFDict *m, int needProviderClass)
{
    if (!m) return !needProviderClass;
    int hasPage = 0, hasUsage = 0, hasProvider = 0;
    int64_t page = 0, usage = 0;
    for (CFIndex i = 0; i < m->count; i++) {
        const char *k = cf_string_utf8(m->keys[i]);
        const void *v = m->vals[i];
        if (!k) return 0;
        if (strcmp(k, "IOProviderClass") == 0) {
            if (!dev_conforms(d, cf_string_utf8(v))) return 0;
            hasProvider = 1;
        } else if (strcmp(k, "DeviceUsagePage") == 0) {
            if (!(hasPage = cf_number_get_i64(v, &page))) return 0;
        } else if (strcmp(k, "DeviceUsage") == 0) {
            if (!(hasUsage = cf_number_get_i64(v, &usage))) return 0;
        } else if (!cf_equal(cf_dict_get(d->props, m->keys[i]), v)) {
            return 0;
        }
    }
    if (needProviderClass && !hasProvider) return 0;
    if (!hasPage && !hasUsage) return 1;
    for (int i = 0; i < d->npairs; i++)
        if ((!hasPage || d->pairs[i][0] == page) && (!hasUsage || d->pairs[i][1] == usage)) return 1;
    return 0;
}

/* ---- the log ---- */

static pthread_mutex_t g_logMu = PTHREAD_MUTEX_INITIALIZER;
static char *g_log;
static size_t g_logLen, g_logCap;

void log_line(const char *fmt, ...)
{
    char *line;
    va_list ap;
    va_start(ap, fmt);
    int n = vasprintf(&line, fmt, ap);
    va_end(ap);
    if (n < 0) return;
    pthread_mutex_lock(&g_logMu);
    if (g_logLen + n + 2 > g_logCap) {
        g_logCap = (g_logLen + n + 2) * 2;
        g_log = realloc(g_log, g_logCap);
    }
    memcpy(g_log + g_logLen, line, n);
    g_logLen += n;
    g_log[g_logLen++] = '\n';
    g_log[g_logLen] = 0;
    pthread_mutex_unlock(&g_logMu);
    free(line);
}

char *hex_str(const uint8_t *bytes, long n)
{
    if (!bytes || n < 0) n = 0;
    char *s = malloc(n * 3 + 1), *o = s;
    for (long i = 0; i < n; i++) o += sprintf(o, " %02x", bytes[i]);
    *o = 0;
    return s;
}

/* Copies the log (NUL-terminated) and clears it when it fits: returns its length (< capacity).
 * Otherwise returns the capacity needed (length + 1, >= capacity) and keeps the log. */
EXPORT long MacStubTakeLog(char *buffer, long capacity)
{
    pthread_mutex_lock(&g_logMu);
    long len = (long)g_logLen;
    if (!buffer || capacity < len + 1) { pthread_mutex_unlock(&g_logMu); return len + 1; }
    if (len) memcpy(buffer, g_log, len);
    buffer[len] = 0;
    g_logLen = 0;
    pthread_mutex_unlock(&g_logMu);
    return len;
}

/*
 * Device file parser. Plain lines; '#' starts a comment (outside quotes).
 *   <Key> = <value>            properties: Product, Manufacturer, SerialNumber, Transport (text);
 *                              VendorID, ProductID, VersionNumber, LocationID, PrimaryUsagePage,
 *                              PrimaryUsage, MaxInputReportSize, MaxOutputReportSize (decimal or 0x hex)
 *   Class = A, B               service classes for IOObjectConformsTo (may repeat)
 *   ForceFeedback = <motors>   a force-feedback device with that many motors (absent: none)
 *   collection <page> <usage> [attrs] {     opens a collection; '}' on its own line closes it
 *   axis|button|hat|misc|output|feature <page> <usage> [attrs]
 * attrs: cookie=<n> (required, unique) min=<n> max=<n> size=<bits> value=<n>
 *   name=<word or "quoted text"> and the flags nullstate array relative wrapping.
 * Defaults: button 0..1 size 1; hat 0..7 size 4 with a null state; others 0..255 size 8.
 * Start values: axes the middle of their range (0 when relative), hats with a null state max+1
 * (the null state), the rest min. Hats are Input_Misc elements, as on macOS.
 * The usage pairs (for DeviceUsagePage/DeviceUsage matching) are PrimaryUsagePage/PrimaryUsage
 * (0 when absent) followed by each top-level collection's page and usage.
 */
static const char *k_strKeys[] = { "Product", "Manufacturer", "SerialNumber", "Transport", NULL };
static const char *k_numKeys[] = { "VendorID", "ProductID", "VersionNumber", "LocationID", "PrimaryUsagePage",
                                   "PrimaryUsage", "MaxInputReportSize", "MaxOutputReportSize", NULL };

static int key_index(const char **keys, const char *k)
{
    for (int i = 0; keys[i]; i++)
        if (strcasecmp(keys[i], k) == 0) return i;
    return -1;
}

static int parse_num(const char *s, int64_t *out)
{
    char *end;
    int neg = *s == '-';
    const char *p = neg || *s == '+' ? s + 1 : s;
    if (!isdigit((unsigned char)*p)) return 0;
    unsigned long long v = (p[0] == '0' && (p[1] == 'x' || p[1] == 'X')) ? strtoull(p + 2, &end, 16) : strtoull(p, &end, 10);
    if (*end) return 0;
    *out = neg ? -(int64_t)v : (int64_t)v;
    return 1;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* splits in place on blanks; "quoted text" stays one token (quotes dropped) */
static int tokenize(char *s, char **tok, int max)
{
    int n = 0;
    while (*s && n < max) {
        while (isspace((unsigned char)*s)) s++;
        if (!*s) break;
        tok[n++] = s;
        char *o = s;
        int q = 0;
        while (*s && (q || !isspace((unsigned char)*s))) {
            if (*s == '"') q = !q; else *o++ = *s;
            s++;
        }
        if (*s) s++;
        *o = 0;
    }
    return n;
}

static void strip_comment(char *s)
{
    for (int q = 0; *s; s++) {
        if (*s == '"') q = !q;
        else if (*s == '#' && !q) { *s = 0; return; }
    }
}

static const struct { const char *kind; int type; int64_t min, max, size; } k_kinds[] = {
    { "collection", 513, 0, 0, 0 }, { "axis", 3, 0, 255, 8 }, { "button", 2, 0, 1, 1 }, { "hat", 1, 0, 7, 4 },
    { "misc", 1, 0, 255, 8 }, { "output", 129, 0, 255, 8 }, { "feature", 257, 0, 255, 8 },
};

/* parses one element line into a new element; returns NULL and sets *err on a fault */
static HidElement *parse_element(char **tok, int n, int *opens, const char **err)
{
    int kind = -1;
    for (int i = 0; i < (int)(sizeof k_kinds / sizeof k_kinds[0]); i++)
        if (strcasecmp(tok[0], k_kinds[i].kind) == 0) kind = i;
    int64_t page, usage;
    if (kind < 0) { *err = "unknown line"; return NULL; }
    if (n < 3 || !parse_num(tok[1], &page) || !parse_num(tok[2], &usage)) { *err = "expected <kind> <page> <usage>"; return NULL; }
    *opens = strcmp(tok[n - 1], "{") == 0;
    if (*opens) n--;
    if (*opens != (k_kinds[kind].type == 513)) { *err = "a collection line (and only it) ends with '{'"; return NULL; }
    int64_t cookie = 0, min = k_kinds[kind].min, max = k_kinds[kind].max, size = k_kinds[kind].size, value = 0;
    int hasValue = 0, nullState = strcasecmp(tok[0], "hat") == 0, preferred = 0, isArray = 0, relative = 0, wrapping = 0;
    const char *name = NULL;
    for (int i = 3; i < n; i++) {
        char *eq = strchr(tok[i], '=');
        int64_t v = 0;
        if (!eq) {
            if (strcasecmp(tok[i], "nullstate") == 0) nullState = 1;
            else if (strcasecmp(tok[i], "preferredstate") == 0) preferred = 1;
            else if (strcasecmp(tok[i], "array") == 0) isArray = 1;
            else if (strcasecmp(tok[i], "relative") == 0) relative = 1;
            else if (strcasecmp(tok[i], "wrapping") == 0) wrapping = 1;
            else { *err = "unknown flag"; return NULL; }
            continue;
        }
        *eq++ = 0;
        if (strcasecmp(tok[i], "name") == 0) { name = eq; continue; }
        if (!parse_num(eq, &v)) { *err = "bad number"; return NULL; }
        if (strcasecmp(tok[i], "cookie") == 0) cookie = v;
        else if (strcasecmp(tok[i], "min") == 0) min = v;
        else if (strcasecmp(tok[i], "max") == 0) max = v;
        else if (strcasecmp(tok[i], "size") == 0) size = v;
        else if (strcasecmp(tok[i], "value") == 0) { value = v; hasValue = 1; }
        else { *err = "unknown attribute"; return NULL; }
    }
    if (cookie < 1 || cookie > 0xFFFFFFFFLL || page < 0 || page > 0xFFFF || usage < 0 || usage > 0xFFFF) {
        *err = "cookie missing, or cookie, page or usage out of range";
        return NULL;
    }
    HidElement *e = cf_alloc(sizeof(HidElement), TID_HIDELEMENT);
    e->cookie = (uint32_t)cookie;
    e->type = k_kinds[kind].type;
    e->page = (uint32_t)page;
    e->usage = (uint32_t)usage;
    e->min = min;
    e->max = max;
    e->reportSize = (uint32_t)size;
    e->nullState = nullState;
    e->preferredState = preferred;
    e->isArray = isArray;
    e->isRelative = relative;
    e->isWrapping = wrapping;
    e->name = name ? cf_string(name) : NULL;
    if (e->type == 513) e->children = cf_array_new();
    if (hasValue) e->value = value;
    else if (e->type == 3) e->value = relative ? 0 : (min + max + 1) / 2;
    else if (nullState && e->type != 513) e->value = max + 1;
    else e->value = min;
    return e;
}

static void add_pair(HidDev *d, int64_t page, int64_t usage)
{
    for (int i = 0; i < d->npairs; i++)
        if (d->pairs[i][0] == page && d->pairs[i][1] == usage) return;
    if (d->npairs < 16) { d->pairs[d->npairs][0] = (uint32_t)page; d->pairs[d->npairs++][1] = (uint32_t)usage; }
}

static void set_num_prop(HidDev *d, const char *key, int64_t v)
{
    CFString *k = cf_string(key);
    const void *n = cf_number_i64(v);
    cf_dict_set(d->props, k, n);
    cf_release(k);
    cf_release(n);
}

static HidDev *parse_device(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f) { fprintf(stderr, "macstub: %s: cannot open\n", path); return NULL; }
    HidDev *d = calloc(1, sizeof(HidDev));
    d->props = cf_dict_new();
    d->elements = cf_array_new();
    HidElement *stack[32];
    int depth = 0, lineNo = 0;
    int64_t primary[2] = { 0, 0 };      /* PrimaryUsagePage, PrimaryUsage */
    const char *err = NULL;
    char line[1024], *tok[64];
    while (!err && fgets(line, sizeof line, f)) {
        lineNo++;
        strip_comment(line);
        char *s = trim(line), *eq = strchr(s, '=');
        if (!*s) continue;
        if (strcmp(s, "}") == 0) {
            if (depth == 0) err = "'}' without an open collection";
            else depth--;
            continue;
        }
        size_t w = strcspn(s, " \t=");
        if (eq && s[w] != 0 && strspn(s + w, " \t") == (size_t)(eq - s - w)) { /* "<Key> = <value>" */
            s[w] = 0;
            char *key = s, *val = trim(eq + 1);
            int64_t v;
            int si = key_index(k_strKeys, key), ni = key_index(k_numKeys, key);
            if (si >= 0) {
                CFString *k = cf_string(k_strKeys[si]), *sv = cf_string(val);
                cf_dict_set(d->props, k, sv);
                cf_release(k);
                cf_release(sv);
            } else if (ni >= 0) {
                if (!parse_num(val, &v)) { err = "bad number"; continue; }
                set_num_prop(d, k_numKeys[ni], v);
                if (ni == 4 || ni == 5) primary[ni - 4] = v;
            } else if (strcasecmp(key, "Class") == 0) {
                char *save;
                for (char *c = strtok_r(val, ",", &save); c; c = strtok_r(NULL, ",", &save)) {
                    c = trim(c);
                    if (!*c) continue;
                    if (d->nclasses == 8 || strlen(c) >= 64) { err = "too many or too long classes"; break; }
                    strcpy(d->classes[d->nclasses++], c);
                }
            } else if (strcasecmp(key, "ForceFeedback") == 0) {
                if (!parse_num(val, &v) || v < 1 || v > 32) err = "ForceFeedback needs a motor count 1..32";
                else d->ffMotors = (int)v;
            } else {
                err = "unknown property";
            }
            continue;
        }
        int opens, n = tokenize(s, tok, 64);
        HidElement *e = parse_element(tok, n, &opens, &err);
        if (!e) continue;
        e->parent = depth ? stack[depth - 1] : NULL;
        if (e->parent) cf_array_append(e->parent->children, e);
        cf_array_append(d->elements, e);
        cf_release(e);
        if (opens) {
            if (depth == 32) err = "collections nested too deep";
            else stack[depth++] = e;
        }
    }
    fclose(f);
    if (!err && depth) err = "collection not closed at end of file";
    for (CFIndex i = 0; !err && i < d->elements->count; i++) {
        HidElement *e = (HidElement *)d->elements->items[i];
        for (CFIndex j = 0; j < i; j++)
            if (((HidElement *)d->elements->items[j])->cookie == e->cookie) { err = "duplicate cookie"; lineNo = 0; }
    }
    if (err) {
        if (lineNo) fprintf(stderr, "macstub: %s:%d: %s\n", path, lineNo, err);
        else fprintf(stderr, "macstub: %s: %s\n", path, err);
        dev_free(d);
        return NULL;
    }
    add_pair(d, primary[0], primary[1]);
    for (CFIndex i = 0; i < d->elements->count; i++) {
        HidElement *e = (HidElement *)d->elements->items[i];
        if (!e->parent && e->type == 513) add_pair(d, e->page, e->usage);
    }
    return d;
}

/* ---- control calls ---- */

EXPORT int MacStubPlugDevice(const char *path)
{
    if (!path) return -1;
    HidDev *d = parse_device(path);
    if (!d) return -1;
    lock();
    d->id = next_object_id();
    for (CFIndex i = 0; i < d->elements->count; i++) ((HidElement *)d->elements->items[i])->devid = d->id;
    d->plugged = 1;
    HidDev **tail = &g_devices;  /* plug order, oldest first */
    while (*tail) tail = &(*tail)->next;
    *tail = d;
    hid_managers_sync_all();
    unlock();
    hid_run_pending();
    return d->id;
}

EXPORT int MacStubUnplugDevice(int id)
{
    lock();
    HidDev *d = dev_find_plugged(id);
    if (!d) { unlock(); return -1; }
    d->plugged = 0;
    d->refs++;                   /* keeps it while the managers let go of it */
    hid_managers_sync_all();
    d->refs--;
    dev_maybe_free(d);
    unlock();
    hid_run_pending();
    return 0;
}

EXPORT int MacStubSetElementValue(int id, uint32_t cookie, long value)
{
    lock();
    HidDev *d = dev_find_plugged(id);
    HidElement *e = d ? dev_element(d, cookie) : NULL;
    if (!e) { unlock(); return -1; }
    e->value = value;
    if (e->cachedValue) cf_release(e->cachedValue);
    e->cachedValue = NULL;
    hid_value_changed(d, e);
    unlock();
    hid_run_pending();
    return 0;
}

EXPORT int MacStubSendInputReport(int id, uint32_t reportId, const uint8_t *bytes, long length)
{
    lock();
    HidDev *d = dev_find_plugged(id);
    int n = d && length >= 0 ? hid_send_input_report(d, reportId, bytes, length) : -1;
    unlock();
    if (n < 0) return 0;
    hid_run_pending();
    return n;
}

EXPORT void MacStubReset(void)
{
    lock();
    for (HidDev *d = g_devices; d; d = d->next) d->plugged = 0;
    hid_forget_managers();
    power_forget();
    for (HidDev *d = g_devices, *next; d; d = next) {
        next = d->next;
        dev_maybe_free(d);
    }
    unlock();
    pthread_mutex_lock(&g_logMu);
    g_logLen = 0;
    pthread_mutex_unlock(&g_logMu);
}
