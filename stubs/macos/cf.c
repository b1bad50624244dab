/*
 * Stand-in for macOS CoreFoundation: reference-counted CF objects (UTF-8 strings, integer numbers,
 * arrays and dictionaries with the CFType callbacks, constant UUIDs, run loops), the kCF... exported
 * constants, CFRetain/CFRelease. A NULL or non-CF pointer where a CF object of a given type is due,
 * or an array index out of bounds, is reported on stderr and the call returns 0 / NULL.
 */
#define _GNU_SOURCE
#include "macstub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

#define ENC_UTF8 0x08000100u  /* kCFStringEncodingUTF8 */

typedef struct { CFObj h; int size; int64_t i; } CFNumber;
typedef struct { CFObj h; uint8_t bytes[16]; } CFUUID;
typedef struct { CFObj h; } CFRunLoop;
typedef struct { CFObj h; Boolean value; } CFBoolean;

typedef const void *(*RetainCB)(CFAllocatorRef, const void *);
typedef void (*ReleaseCB)(CFAllocatorRef, const void *);
typedef struct { CFIndex version; RetainCB retain; ReleaseCB release; void *copyDescription, *equal; } CFArrayCallBacks;
typedef struct { CFIndex version; RetainCB retain; ReleaseCB release; void *copyDescription, *equal, *hash; } CFDictionaryKeyCallBacks;
typedef CFArrayCallBacks CFDictionaryValueCallBacks;

static const void *cb_retain(CFAllocatorRef a, const void *v) { (void)a; return cf_retain(v); }
static void cb_release(CFAllocatorRef a, const void *v) { (void)a; cf_release(v); }

EXPORT const CFAllocatorRef kCFAllocatorDefault = NULL;
EXPORT const CFArrayCallBacks kCFTypeArrayCallBacks = { 0, cb_retain, cb_release, NULL, NULL };
EXPORT const CFDictionaryKeyCallBacks kCFTypeDictionaryKeyCallBacks = { 0, cb_retain, cb_release, NULL, NULL, NULL };
EXPORT const CFDictionaryValueCallBacks kCFTypeDictionaryValueCallBacks = { 0, cb_retain, cb_release, NULL, NULL };
EXPORT const void *kCFRunLoopDefaultMode;
EXPORT const void *kCFRunLoopCommonModes;

static pthread_mutex_t g_mu;
static pthread_key_t g_runLoopKey;

void lock(void) { pthread_mutex_lock(&g_mu); }
void unlock(void) { pthread_mutex_unlock(&g_mu); }

static void *immortal(void *o) { ((CFObj *)o)->immortal = 1; return o; }

static void runloop_thread_exit(void *rl) { cf_release(rl); }

__attribute__((constructor)) static void cf_init(void)
{
    pthread_mutexattr_t at;
    pthread_mutexattr_init(&at);
    pthread_mutexattr_settype(&at, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&g_mu, &at);
    pthread_key_create(&g_runLoopKey, runloop_thread_exit);
    kCFRunLoopDefaultMode = immortal(cf_string("kCFRunLoopDefaultMode"));
    kCFRunLoopCommonModes = immortal(cf_string("kCFRunLoopCommonModes"));
}

/* ---- object header ---- */

void *cf_alloc(size_t size, CFTypeID type)
{
    CFObj *o = calloc(1, size);
    if (!o) { fprintf(stderr, "macstub: out of memory\n"); abort(); }
    o->magic = CF_MAGIC;
    o->type = type;
    o->rc = 1;
    return o;
}

int cf_is(const void *obj, CFTypeID type)
{
    const CFObj *o = obj;
    return o && o->magic == CF_MAGIC && (type == 0 || o->type == type);
}

int cf_check(const void *obj, CFTypeID type, const char *fn)
{
    if (cf_is(obj, type)) return 1;
    fprintf(stderr, "macstub: %s: %p is not a CF object of the expected type\n", fn, obj);
    return 0;
}

void *cf_retain(const void *obj)
{
    CFObj *o = (CFObj *)obj;
    if (!cf_check(o, 0, "CFRetain")) return o;
    if (!o->immortal) __atomic_add_fetch(&o->rc, 1, __ATOMIC_SEQ_CST);
    return o;
}

static void cf_finalize(CFObj *o)
{
    switch (o->type) {
    case TID_STRING: free(((CFString *)o)->utf8); break;
    case TID_ARRAY: {
        CFArray *a = (CFArray *)o;
        for (CFIndex i = 0; i < a->count; i++) cf_release(a->items[i]);
        free(a->items);
        break;
    }
    case TID_DICT: {
        CFDict *d = (CFDict *)o;
        for (CFIndex i = 0; i < d->count; i++) { cf_release(d->keys[i]); cf_release(d->vals[i]); }
        free(d->keys);
        free(d->vals);
        break;
    }
    case TID_HIDELEMENT: hid_element_finalize((HidElement *)o); break;
    case TID_HIDMANAGER: case TID_HIDDEVICE: case TID_HIDVALUE: case TID_HIDQUEUE: hid_finalize(o); break;
    default: break;
    }
}

void cf_release(const void *obj)
{
    CFObj *o = (CFObj *)obj;
    if (!cf_check(o, 0, "CFRelease")) return;
    if (o->immortal || __atomic_sub_fetch(&o->rc, 1, __ATOMIC_SEQ_CST) > 0) return;
    cf_finalize(o);
    free(o);
}

EXPORT CFTypeRef CFRetain(CFTypeRef cf) { return cf_retain(cf); }
EXPORT void CFRelease(CFTypeRef cf) { cf_release(cf); }
EXPORT CFTypeID CFGetTypeID(CFTypeRef cf) { return cf_check(cf, 0, "CFGetTypeID") ? ((const CFObj *)cf)->type : 0; }
EXPORT CFTypeID CFArrayGetTypeID(void) { return TID_ARRAY; }
EXPORT CFTypeID CFNumberGetTypeID(void) { return TID_NUMBER; }
EXPORT CFTypeID CFBooleanGetTypeID(void) { return TID_BOOL; }
EXPORT Boolean CFBooleanGetValue(const void *b) { return cf_check(b, TID_BOOL, "CFBooleanGetValue") ? ((const CFBoolean *)b)->value : 0; }
EXPORT CFTypeID CFStringGetTypeID(void) { return TID_STRING; }

/* CFEqual for the keys and values the stand-in compares: strings and numbers (UUIDs are unique) */
int cf_equal(const void *a, const void *b)
{
    if (a == b) return 1;
    if (!cf_is(a, 0) || !cf_is(b, 0) || ((const CFObj *)a)->type != ((const CFObj *)b)->type) return 0;
    switch (((const CFObj *)a)->type) {
    case TID_STRING: return strcmp(((const CFString *)a)->utf8, ((const CFString *)b)->utf8) == 0;
    case TID_NUMBER: return ((const CFNumber *)a)->i == ((const CFNumber *)b)->i;
    default: return 0;
    }
}

/* ---- CFArray, CFDictionary (both always retain, as with the CFType callbacks) ---- */

CFArray *cf_array_new(void) { return cf_alloc(sizeof(CFArray), TID_ARRAY); }

void cf_array_append(CFArray *a, const void *v)
{
    if (a->count == a->cap) {
        a->cap = a->cap ? a->cap * 2 : 8;
        a->items = realloc(a->items, a->cap * sizeof(void *));
    }
    a->items[a->count++] = cf_retain(v);
}

EXPORT CFArray *CFArrayCreateMutable(CFAllocatorRef alloc, CFIndex capacity, const CFArrayCallBacks *cb)
{
    (void)alloc; (void)capacity; (void)cb;
    return cf_array_new();
}

EXPORT void CFArrayAppendValue(CFArray *a, const void *v)
{
    if (cf_check(a, TID_ARRAY, "CFArrayAppendValue")) cf_array_append(a, v);
}

EXPORT CFIndex CFArrayGetCount(const CFArray *a) { return cf_check(a, TID_ARRAY, "CFArrayGetCount") ? a->count : 0; }

EXPORT const void *CFArrayGetValueAtIndex(const CFArray *a, CFIndex i)
{
    if (!cf_check(a, TID_ARRAY, "CFArrayGetValueAtIndex")) return NULL;
    if (i < 0 || i >= a->count) {
        fprintf(stderr, "macstub: CFArrayGetValueAtIndex: index %ld out of bounds (count %ld)\n", (long)i, (long)a->count);
        return NULL;
    }
    return a->items[i];
}

CFDict *cf_dict_new(void) { return cf_alloc(sizeof(CFDict), TID_DICT); }

static CFIndex dict_find(const CFDict *d, const void *k)
{
    for (CFIndex i = 0; i < d->count; i++)
        if (cf_equal(d->keys[i], k)) return i;
    return -1;
}

void cf_dict_set(CFDict *d, const void *k, const void *v)
{
    CFIndex i = dict_find(d, k);
    cf_retain(v);
    if (i >= 0) {
        cf_release(d->vals[i]);
        d->vals[i] = v;
        return;
    }
    if (d->count == d->cap) {
        d->cap = d->cap ? d->cap * 2 : 8;
        d->keys = realloc(d->keys, d->cap * sizeof(void *));
        d->vals = realloc(d->vals, d->cap * sizeof(void *));
    }
    d->keys[d->count] = cf_retain(k);
    d->vals[d->count++] = v;
}

const void *cf_dict_get(const CFDict *d, const void *k)
{
    CFIndex i = dict_find(d, k);
    return i >= 0 ? d->vals[i] : NULL;
}

EXPORT CFDict *CFDictionaryCreateMutable(CFAllocatorRef alloc, CFIndex capacity,
                                          const CFDictionaryKeyCallBacks *kcb, const CFDictionaryValueCallBacks *vcb)
{
    (void)alloc; (void)capacity; (void)kcb; (void)vcb;
    return cf_dict_new();
}

EXPORT void CFDictionarySetValue(CFDict *d, const void *k, const void *v)
{
    if (cf_check(d, TID_DICT, "CFDictionarySetValue")) cf_dict_set(d, k, v);
}

EXPORT const void *CFDictionaryGetValue(const CFDict *d, const void *k)
{
    return cf_check(d, TID_DICT, "CFDictionaryGetValue") ? cf_dict_get(d, k) : NULL;
}

EXPORT Boolean CFDictionaryContainsKey(const CFDict *d, const void *k)
{
    return cf_check(d, TID_DICT, "CFDictionaryContainsKey") && dict_find(d, k) >= 0;
}

/* ---- CFNumber (integer types; the float types are not held) ---- */

/* byte size of each integer CFNumberType (1..16); 0 = a float type or unknown */
static int number_size(int type)
{
    static const signed char sizes[17] = { 0, 1, 2, 4, 8, 0, 0, 1, 2, 4, 8, 8, 0, 0, 8, 8, 0 };
    return type >= 1 && type <= 16 ? sizes[type] : 0;
}

EXPORT const void *CFNumberCreate(CFAllocatorRef alloc, int type, const void *valuePtr)
{
    (void)alloc;
    int size = number_size(type);
    if (!size || !valuePtr) return NULL;
    CFNumber *n = cf_alloc(sizeof(CFNumber), TID_NUMBER);
    n->size = size;
    if (size == 1) n->i = *(const int8_t *)valuePtr;
    else if (size == 2) n->i = *(const int16_t *)valuePtr;
    else if (size == 4) n->i = *(const int32_t *)valuePtr;
    else n->i = *(const int64_t *)valuePtr;
    return n;
}

const void *cf_number_i64(int64_t v)
{
    int32_t v32 = (int32_t)v;
    return v32 == v ? CFNumberCreate(NULL, 3, &v32) : CFNumberCreate(NULL, 4, &v);
}

int cf_number_get_i64(const void *num, int64_t *out)
{
    if (!cf_is(num, TID_NUMBER)) return 0;
    *out = ((const CFNumber *)num)->i;
    return 1;
}

EXPORT CFIndex CFNumberGetByteSize(const void *num)
{
    return cf_check(num, TID_NUMBER, "CFNumberGetByteSize") ? ((const CFNumber *)num)->size : 0;
}

/* Stores the value converted to `type`; true when the conversion lost nothing. */
EXPORT Boolean CFNumberGetValue(const void *num, int type, void *out)
{
    int size = number_size(type);
    if (!cf_check(num, TID_NUMBER, "CFNumberGetValue") || !size || !out) return 0;
    int64_t v = ((const CFNumber *)num)->i, back;
    switch (size) {
    case 1: back = *(int8_t *)out = (int8_t)v; break;
    case 2: back = *(int16_t *)out = (int16_t)v; break;
    case 4: back = *(int32_t *)out = (int32_t)v; break;
    default: back = *(int64_t *)out = v; break;
    }
    return back == v;
}

/* ---- CFString ---- */

static CFIndex utf16_length(const char *s)
{
    CFIndex n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p; p++) {
        if ((*p & 0xC0) != 0x80) n++;      /* a lead byte starts a code point */
        if ((*p & 0xF8) == 0xF0) n++;      /* 4-byte sequences need a surrogate pair */
    }
    return n;
}

CFString *cf_string(const char *utf8)
{
    CFString *s = cf_alloc(sizeof(CFString), TID_STRING);
    s->utf8 = strdup(utf8);
    s->len16 = utf16_length(utf8);
    return s;
}

const char *cf_string_utf8(const void *str) { return cf_is(str, TID_STRING) ? ((const CFString *)str)->utf8 : NULL; }

/* UTF-8 only: other encodings give NULL / -1 (kCFNotFound) / false */
EXPORT CFString *CFStringCreateWithCString(CFAllocatorRef alloc, const char *cstr, uint32_t encoding)
{
    (void)alloc;
    return cstr && encoding == ENC_UTF8 ? cf_string(cstr) : NULL;
}

EXPORT CFIndex CFStringGetLength(const CFString *s) { return cf_check(s, TID_STRING, "CFStringGetLength") ? s->len16 : 0; }

EXPORT CFIndex CFStringGetMaximumSizeForEncoding(CFIndex length, uint32_t encoding)
{
    return encoding == ENC_UTF8 ? length * 3 : -1;
}

EXPORT Boolean CFStringGetCString(const CFString *s, char *buf, CFIndex size, uint32_t encoding)
{
    if (!cf_check(s, TID_STRING, "CFStringGetCString") || encoding != ENC_UTF8 || !buf) return 0;
    size_t n = strlen(s->utf8);
    if ((CFIndex)n >= size) return 0;
    memcpy(buf, s->utf8, n + 1);
    return 1;
}

/* ---- CFRunLoop, CFUUID ---- */

EXPORT void *CFRunLoopGetCurrent(void)
{
    void *rl = pthread_getspecific(g_runLoopKey);
    if (!rl) {
        rl = cf_alloc(sizeof(CFRunLoop), TID_RUNLOOP); /* the thread's reference, released at thread exit */
        pthread_setspecific(g_runLoopKey, rl);
    }
    return rl;
}

static CFUUID **g_uuids;
static size_t g_nuuids;

EXPORT const void *CFUUIDGetConstantUUIDWithBytes(CFAllocatorRef alloc,
        uint8_t b0, uint8_t b1, uint8_t b2, uint8_t b3, uint8_t b4, uint8_t b5, uint8_t b6, uint8_t b7,
        uint8_t b8, uint8_t b9, uint8_t b10, uint8_t b11, uint8_t b12, uint8_t b13, uint8_t b14, uint8_t b15)
{
    (void)alloc;
    const uint8_t bytes[16] = { b0, b1, b2, b3, b4, b5, b6, b7, b8, b9, b10, b11, b12, b13, b14, b15 };
    CFUUID *u = NULL;
    lock();
    for (size_t i = 0; i < g_nuuids && !u; i++)
        if (memcmp(g_uuids[i]->bytes, bytes, 16) == 0) u = g_uuids[i];
    if (!u) {
        u = immortal(cf_alloc(sizeof(CFUUID), TID_UUID));
        memcpy(u->bytes, bytes, 16);
        g_uuids = realloc(g_uuids, (g_nuuids + 1) * sizeof(*g_uuids));
        g_uuids[g_nuuids++] = u;
    }
    unlock();
    return u;
}

/* internal: the 16 bytes of a CFUUID, or NULL */
const uint8_t *cf_uuid_bytes(const void *u) { return cf_is(u, TID_UUID) ? ((const CFUUID *)u)->bytes : NULL; }
