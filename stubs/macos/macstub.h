/*
 * Stand-in for macOS (CoreFoundation, IOKit HID and power management, ForceFeedback, OSServices):
 * the shared internal declarations of libmacstub.so. One .so is linked at all four framework paths,
 * so every framework sees the same objects and the same stand-in devices.
 */
#ifndef MACSTUB_H
#define MACSTUB_H

#include <stdint.h>
#include <stddef.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t CFIndex;
typedef unsigned long CFTypeID;
typedef unsigned char Boolean;
typedef int boolean_t;
typedef int32_t IOReturn;
typedef int32_t kern_return_t;
typedef int32_t HRESULT;
typedef uint32_t io_object_t;
typedef const void *CFTypeRef;
typedef const void *CFAllocatorRef;

/* IOReturn codes (IOKit/IOReturn.h) */
#define kIOReturnSuccess      0
#define kIOReturnNoDevice     ((IOReturn)0xE00002C0)
#define kIOReturnBadArgument  ((IOReturn)0xE00002C2)
#define kIOReturnNotOpen      ((IOReturn)0xE00002CD)

/* CF type ids (fixed here; dynamic on macOS) */
enum {
    TID_STRING = 7, TID_DICT = 18, TID_ARRAY = 19, TID_BOOL = 21, TID_NUMBER = 22, TID_UUID = 34,
    TID_RUNLOOP = 43, TID_HIDMANAGER = 60, TID_HIDDEVICE = 61, TID_HIDELEMENT = 62,
    TID_HIDVALUE = 63, TID_HIDQUEUE = 64
};

/* Every CF object starts with this header. */
#define CF_MAGIC 0xCFCF0B1Eu
typedef struct CFObj {
    uint32_t magic;
    uint32_t immortal;   /* constants: retain/release do nothing */
    CFTypeID type;
    long rc;             /* retain count, atomic */
} CFObj;

typedef struct CFString { CFObj h; char *utf8; CFIndex len16; } CFString;
typedef struct CFArray { CFObj h; CFIndex count, cap; const void **items; } CFArray;
typedef struct CFDict { CFObj h; CFIndex count, cap; const void **keys, **vals; } CFDict;

/* cf.c */
void *cf_alloc(size_t size, CFTypeID type);          /* rc 1, zeroed */
int cf_is(const void *obj, CFTypeID type);            /* non-NULL CF object of that type */
int cf_check(const void *obj, CFTypeID type, const char *fn); /* cf_is, else warns on stderr */
void *cf_retain(const void *obj);
void cf_release(const void *obj);
int cf_equal(const void *a, const void *b);
CFString *cf_string(const char *utf8);                /* new string, rc 1 */
CFArray *cf_array_new(void);                          /* new CFType array, rc 1 */
void cf_array_append(CFArray *a, const void *v);
CFDict *cf_dict_new(void);                            /* new CFType dictionary, rc 1 */
void cf_dict_set(CFDict *d, const void *k, const void *v);
const void *cf_dict_get(const CFDict *d, const void *k);
const void *cf_number_i64(int64_t v);                 /* SInt32 if it fits, else SInt64; rc 1 */
int cf_number_get_i64(const void *num, int64_t *out); /* 1 if a CFNumber */
const char *cf_string_utf8(const void *str);          /* NULL if not a CFString */
const uint8_t *cf_uuid_bytes(const void *uuid);       /* NULL if not a CFUUID */

/* one lock for the stand-in's state (recursive); callbacks run after it is dropped */
void lock(void);
void unlock(void);

/* ---- stand-in HID devices (devices.c) ---- */
typedef struct HidElement HidElement;
struct HidElement {
    CFObj h;
    int devid;
    uint32_t cookie, page, usage, reportSize;
    int type;                       /* IOHIDElementType */
    CFIndex min, max, value;
    Boolean nullState, preferredState, isArray, isRelative, isWrapping;
    CFString *name;                 /* or NULL */
    HidElement *parent;             /* weak */
    CFArray *children;              /* collections only */
    CFObj *cachedValue;             /* IOHIDValue of the current value, or NULL */
};

typedef struct HidDev HidDev;
struct HidDev {
    int id;
    int plugged;
    int refs;                       /* internal holders (device refs, iterators, FF devices) */
    int ioRefs;                     /* IOObjectRetain/IOIteratorNext references of the service */
    CFDict *props;                  /* property name -> CFString/CFNumber */
    char classes[8][64];
    int nclasses;
    int ffMotors;                   /* 0: not a force-feedback device */
    CFArray *elements;              /* every element, depth first */
    uint32_t pairs[16][2];          /* usage pairs: primary + each top-level collection */
    int npairs;
    HidDev *next;
};

extern HidDev *g_devices;           /* every live device, plugged or not */
HidDev *dev_find(int id);           /* live device, plugged or not */
HidDev *dev_find_plugged(int id);
void dev_maybe_free(HidDev *d);     /* frees it if unplugged and unreferenced (lock held) */
int next_object_id(void);
int dev_conforms(const HidDev *d, const char *className);
int dev_matches(const HidDev *d, const CFDict *match, int needProviderClass);

/* log of what the code sent to the stand-in (thread-safe) */
void log_line(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
char *hex_str(const uint8_t *bytes, long n);  /* malloc'd " 01 02 ..." (empty for none) */

/* ---- iokit_hid.c hooks used by devices.c ---- */
void hid_element_finalize(HidElement *e);
void hid_finalize(CFObj *o);        /* manager, device ref, value, queue */
void hid_managers_sync_all(void);   /* deliver matching/removal for plug state changes */
void hid_forget_managers(void);
void hid_value_changed(HidDev *d, HidElement *e); /* push to queues (lock held) */
int hid_send_input_report(HidDev *d, uint32_t reportId, const uint8_t *bytes, long length);
void hid_run_pending(void);         /* run this thread's collected callbacks; call without the lock */
void power_forget(void);

#endif
