/*
 * Stand-in for macOS IOKit (registry matching and IOKit HID): io_object_t services and iterators,
 * IOHIDManager, IOHIDDevice, IOHIDElement, IOHIDValue and IOHIDQueue over the stand-in devices.
 * Callbacks (device matching/removal, queue value available, input reports) run on the thread that
 * caused them, after the stand-in's lock is dropped, as a run loop on that thread would run them.
 * IOHIDDeviceCopyMatchingElements takes only a NULL matching dictionary (every element).
 */
#define _GNU_SOURCE
#include "macstub.h"
#include <stdlib.h>
#include <string.h>

typedef struct DevRef {
    CFObj h;
    HidDev *dev;
    int open, scheduled;
    uint8_t *reportBuf;
    CFIndex reportLen;
    void *reportCb, *reportCtx;
    struct DevRef *nextLive;
} DevRef;

typedef struct { HidDev *dev; DevRef *ref; } MgrEntry;

typedef struct Manager {
    CFObj h;
    CFArray *matching;  /* NULL: every device */
    void *matchCb, *matchCtx, *removeCb, *removeCtx;
    int open, scheduled;
    MgrEntry *set;      /* the devices it has reported */
    int nset, capset;
    struct Manager *nextLive;
} Manager;

typedef struct { CFObj h; HidElement *element; CFIndex value; } HidValue;

typedef struct Queue {
    CFObj h;
    DevRef *dev;
    CFIndex depth;
    CFArray *elements;
    int started, scheduled;
    void *cb, *ctx;
    HidValue **ring;
    CFIndex head, count;
    struct Queue *nextLive;
} Queue;

static DevRef *g_devRefs;
static Manager *g_managers;
static Queue *g_queues;

#define UNLINK(list, T, obj) for (T **p_ = &(list); *p_; p_ = &(*p_)->nextLive) if (*p_ == (obj)) { *p_ = (obj)->nextLive; break; }

/* ---- callbacks collected under the lock, run after it ---- */

enum { P_DEVICE, P_QUEUE, P_REPORT };
typedef struct { int kind; void *fn, *ctx; CFObj *sender, *device; uint32_t reportId; uint8_t *buf; CFIndex len; } Pending;
static __thread Pending *t_pending;
static __thread int t_npending, t_cappending;

static void pending_add(int kind, void *fn, void *ctx, void *sender, void *device)
{
    if (t_npending == t_cappending) {
        t_cappending = t_cappending ? t_cappending * 2 : 8;
        t_pending = realloc(t_pending, t_cappending * sizeof(Pending));
    }
    Pending *p = &t_pending[t_npending++];
    memset(p, 0, sizeof *p);
    p->kind = kind;
    p->fn = fn;
    p->ctx = ctx;
    p->sender = cf_retain(sender);
    p->device = device ? cf_retain(device) : NULL;
}

void hid_run_pending(void)
{
    Pending *list = t_pending;  /* callbacks may cause more; those get a list of their own */
    int n = t_npending;
    t_pending = NULL;
    t_npending = t_cappending = 0;
    for (int i = 0; i < n; i++) {
        Pending *p = &list[i];
        if (p->kind == P_DEVICE) ((void (*)(void *, IOReturn, void *, void *))p->fn)(p->ctx, 0, p->sender, p->device);
        else if (p->kind == P_QUEUE) ((void (*)(void *, IOReturn, void *))p->fn)(p->ctx, 0, p->sender);
        else ((void (*)(void *, IOReturn, void *, uint32_t, uint32_t, uint8_t *, CFIndex))p->fn)(p->ctx, 0, p->sender, 0, p->reportId, p->buf, p->len);
        cf_release(p->sender);
        if (p->device) cf_release(p->device);
    }
    free(list);
}

/* ---- IOKit registry: services are device ids, iterators other ids ---- */

typedef struct Iter { int id, refs, n, pos; HidDev **devs; struct Iter *next; } Iter;
static Iter *g_iters;

static Iter *iter_find(uint32_t id)
{
    for (Iter *it = g_iters; it; it = it->next)
        if ((uint32_t)it->id == id) return it;
    return NULL;
}

EXPORT CFDict *IOServiceMatching(const char *name)
{
    if (!name) return NULL;
    CFDict *d = cf_dict_new();
    CFString *k = cf_string("IOProviderClass"), *v = cf_string(name);
    cf_dict_set(d, k, v);
    cf_release(k);
    cf_release(v);
    return d;
}

EXPORT kern_return_t IOServiceGetMatchingServices(uint32_t mainPort, CFDict *matching, io_object_t *out)
{
    (void)mainPort;
    if (!out || !cf_check(matching, TID_DICT, "IOServiceGetMatchingServices")) {
        if (cf_is(matching, TID_DICT)) cf_release(matching);
        return kIOReturnBadArgument;
    }
    lock();
    Iter *it = calloc(1, sizeof(Iter));
    it->id = next_object_id();
    it->refs = 1;
    for (HidDev *d = g_devices; d; d = d->next) {
        if (!d->plugged || !dev_matches(d, matching, 1)) continue;
        it->devs = realloc(it->devs, (it->n + 1) * sizeof(HidDev *));
        it->devs[it->n++] = d;
        d->refs++;
    }
    it->next = g_iters;
    g_iters = it;
    *out = (io_object_t)it->id;
    unlock();
    cf_release(matching);   /* consumes one reference */
    return kIOReturnSuccess;
}

EXPORT io_object_t IOIteratorNext(io_object_t iterator)
{
    lock();
    Iter *it = iter_find(iterator);
    io_object_t id = 0;
    if (it && it->pos < it->n) {
        HidDev *d = it->devs[it->pos++];
        d->ioRefs++;        /* the caller releases it with IOObjectRelease */
        id = (io_object_t)d->id;
    }
    unlock();
    return id;
}

EXPORT kern_return_t IOObjectRetain(io_object_t obj)
{
    lock();
    Iter *it = iter_find(obj);
    HidDev *d = it ? NULL : dev_find((int)obj);
    if (it) it->refs++;
    else if (d) d->ioRefs++;
    unlock();
    return it || d ? kIOReturnSuccess : kIOReturnBadArgument;
}

EXPORT kern_return_t IOObjectRelease(io_object_t obj)
{
    kern_return_t r = kIOReturnSuccess;
    lock();
    Iter *it = iter_find(obj);
    HidDev *d = it ? NULL : dev_find((int)obj);
    if (it && --it->refs == 0) {
        for (Iter **p = &g_iters; *p; p = &(*p)->next)
            if (*p == it) { *p = it->next; break; }
        for (int i = 0; i < it->n; i++) { it->devs[i]->refs--; dev_maybe_free(it->devs[i]); }
        free(it->devs);
        free(it);
    } else if (d && d->ioRefs > 0) {
        d->ioRefs--;
        dev_maybe_free(d);
    } else if (!it) {
        r = kIOReturnBadArgument;
    }
    unlock();
    return r;
}

EXPORT boolean_t IOObjectConformsTo(io_object_t obj, const char *className)
{
    lock();
    HidDev *d = dev_find((int)obj);
    int r = d && dev_conforms(d, className);
    unlock();
    return r;
}

/* ---- IOHIDDevice ---- */

static DevRef *devref_new(HidDev *d)
{
    DevRef *r = cf_alloc(sizeof(DevRef), TID_HIDDEVICE);
    r->dev = d;
    d->refs++;
    r->nextLive = g_devRefs;
    g_devRefs = r;
    return r;
}

EXPORT CFTypeID IOHIDDeviceGetTypeID(void) { return TID_HIDDEVICE; }

EXPORT DevRef *IOHIDDeviceCreate(CFAllocatorRef alloc, io_object_t service)
{
    (void)alloc;
    lock();
    HidDev *d = dev_find_plugged((int)service);
    DevRef *r = d ? devref_new(d) : NULL;
    unlock();
    return r;
}

EXPORT const void *IOHIDDeviceGetProperty(DevRef *r, const void *key)
{
    if (!cf_check(r, TID_HIDDEVICE, "IOHIDDeviceGetProperty")) return NULL;
    lock();
    const void *v = cf_dict_get(r->dev->props, key);
    unlock();
    return v;
}

EXPORT IOReturn IOHIDDeviceOpen(DevRef *r, uint32_t options)
{
    (void)options;
    if (!cf_check(r, TID_HIDDEVICE, "IOHIDDeviceOpen")) return kIOReturnBadArgument;
    if (!r->dev->plugged) return kIOReturnNoDevice;
    r->open = 1;
    return kIOReturnSuccess;
}

EXPORT IOReturn IOHIDDeviceClose(DevRef *r, uint32_t options)
{
    (void)options;
    if (!cf_check(r, TID_HIDDEVICE, "IOHIDDeviceClose")) return kIOReturnBadArgument;
    r->open = 0;
    return kIOReturnSuccess;
}

EXPORT CFArray *IOHIDDeviceCopyMatchingElements(DevRef *r, const CFDict *matching, uint32_t options)
{
    (void)options;
    if (!cf_check(r, TID_HIDDEVICE, "IOHIDDeviceCopyMatchingElements") || matching) return NULL;
    CFArray *out = cf_array_new();
    lock();
    for (CFIndex i = 0; i < r->dev->elements->count; i++) cf_array_append(out, r->dev->elements->items[i]);
    unlock();
    return out;
}

static HidValue *value_new(HidElement *e)
{
    HidValue *v = cf_alloc(sizeof(HidValue), TID_HIDVALUE);
    v->element = cf_retain(e);
    v->value = e->value;
    return v;
}

EXPORT IOReturn IOHIDDeviceGetValue(DevRef *r, HidElement *e, HidValue **out)
{
    if (out) *out = NULL;
    if (!out || !cf_check(r, TID_HIDDEVICE, "IOHIDDeviceGetValue") || !cf_check(e, TID_HIDELEMENT, "IOHIDDeviceGetValue"))
        return kIOReturnBadArgument;
    IOReturn rc = kIOReturnSuccess;
    lock();
    if (e->devid != r->dev->id) rc = kIOReturnBadArgument;
    else if (!r->dev->plugged) rc = kIOReturnNoDevice;
    else {
        if (!e->cachedValue) e->cachedValue = (CFObj *)value_new(e);  /* kept by the element */
        *out = (HidValue *)e->cachedValue;
    }
    unlock();
    return rc;
}

static const char *report_type_name(int type)
{
    return type == 0 ? "input" : type == 1 ? "output" : type == 2 ? "feature" : "unknown";
}

EXPORT IOReturn IOHIDDeviceSetReport(DevRef *r, int type, CFIndex reportID, const uint8_t *report, CFIndex length)
{
    if (!cf_check(r, TID_HIDDEVICE, "IOHIDDeviceSetReport") || (length > 0 && !report) || length < 0) return kIOReturnBadArgument;
    if (!r->dev->plugged) return kIOReturnNoDevice;
    if (!r->open) return kIOReturnNotOpen;
    char *hex = hex_str(report, length);
    log_line("device %d %s report %ld:%s", r->dev->id, report_type_name(type), (long)reportID, hex);
    free(hex);
    return kIOReturnSuccess;
}

EXPORT void IOHIDDeviceRegisterInputReportCallback(DevRef *r, uint8_t *report, CFIndex length, void *cb, void *ctx)
{
    if (!cf_check(r, TID_HIDDEVICE, "IOHIDDeviceRegisterInputReportCallback")) return;
    lock();
    r->reportCb = cb && report && length > 0 ? cb : NULL;
    r->reportBuf = r->reportCb ? report : NULL;
    r->reportLen = r->reportCb ? length : 0;
    r->reportCtx = ctx;
    unlock();
}

EXPORT void IOHIDDeviceScheduleWithRunLoop(DevRef *r, void *runLoop, const void *mode)
{
    (void)mode;
    if (cf_check(r, TID_HIDDEVICE, "IOHIDDeviceScheduleWithRunLoop") && cf_check(runLoop, TID_RUNLOOP, "IOHIDDeviceScheduleWithRunLoop"))
        r->scheduled = 1;
}

EXPORT void IOHIDDeviceUnscheduleFromRunLoop(DevRef *r, void *runLoop, const void *mode)
{
    (void)runLoop; (void)mode;
    if (cf_check(r, TID_HIDDEVICE, "IOHIDDeviceUnscheduleFromRunLoop")) r->scheduled = 0;
}

int hid_send_input_report(HidDev *d, uint32_t reportId, const uint8_t *bytes, long length)
{
    int n = 0;
    for (DevRef *r = g_devRefs; r; r = r->nextLive) {
        if (r->dev != d || !r->open || !r->scheduled || !r->reportCb) continue;
        CFIndex len = length < r->reportLen ? length : r->reportLen;
        if (len > 0) memcpy(r->reportBuf, bytes, len);
        pending_add(P_REPORT, r->reportCb, r->reportCtx, r, NULL);
        t_pending[t_npending - 1].reportId = reportId;
        t_pending[t_npending - 1].buf = r->reportBuf;
        t_pending[t_npending - 1].len = len;
        n++;
    }
    return n;
}

/* ---- IOHIDManager ---- */

static int mgr_matches(const Manager *m, const HidDev *d)
{
    if (!m->matching) return 1;
    for (CFIndex i = 0; i < m->matching->count; i++)
        if (cf_is(m->matching->items[i], TID_DICT) && dev_matches(d, m->matching->items[i], 0)) return 1;
    return 0;
}

/* brings the manager's device set up to date, collecting removal and matching callbacks (lock held) */
static void mgr_sync(Manager *m)
{
    int live = m->open && m->scheduled;
    for (int i = m->nset - 1; i >= 0; i--) {
        MgrEntry e = m->set[i];
        if (live && e.dev->plugged && mgr_matches(m, e.dev)) continue;
        if (live && m->removeCb) pending_add(P_DEVICE, m->removeCb, m->removeCtx, m, e.ref);
        memmove(&m->set[i], &m->set[i + 1], (m->nset - i - 1) * sizeof(MgrEntry));
        m->nset--;
        cf_release(e.ref);
    }
    if (!live) return;
    for (HidDev *d = g_devices; d; d = d->next) {
        if (!d->plugged || !mgr_matches(m, d)) continue;
        int known = 0;
        for (int i = 0; i < m->nset && !known; i++) known = m->set[i].dev == d;
        if (known) continue;
        if (m->nset == m->capset) {
            m->capset = m->capset ? m->capset * 2 : 8;
            m->set = realloc(m->set, m->capset * sizeof(MgrEntry));
        }
        DevRef *r = devref_new(d);
        m->set[m->nset].dev = d;
        m->set[m->nset++].ref = r;
        if (m->matchCb) pending_add(P_DEVICE, m->matchCb, m->matchCtx, m, r);
    }
}

void hid_managers_sync_all(void)
{
    for (Manager *m = g_managers; m; m = m->nextLive) mgr_sync(m);
}

void hid_forget_managers(void)
{
    while (g_managers) {
        Manager *m = g_managers;
        g_managers = m->nextLive;
        m->nextLive = NULL;
        for (int i = 0; i < m->nset; i++) cf_release(m->set[i].ref);
        m->nset = 0;
    }
}

EXPORT Manager *IOHIDManagerCreate(CFAllocatorRef alloc, uint32_t options)
{
    (void)alloc; (void)options;
    Manager *m = cf_alloc(sizeof(Manager), TID_HIDMANAGER);
    lock();
    m->nextLive = g_managers;
    g_managers = m;
    unlock();
    return m;
}

#define MGR_CALL(m, fn, body) do { if (!cf_check(m, TID_HIDMANAGER, fn)) return; lock(); body; mgr_sync(m); unlock(); hid_run_pending(); } while (0)

EXPORT void IOHIDManagerSetDeviceMatchingMultiple(Manager *m, CFArray *multiple)
{
    if (multiple && !cf_check(multiple, TID_ARRAY, "IOHIDManagerSetDeviceMatchingMultiple")) return;
    MGR_CALL(m, "IOHIDManagerSetDeviceMatchingMultiple", {
        if (multiple) cf_retain(multiple);
        if (m->matching) cf_release(m->matching);
        m->matching = multiple;
    });
}

EXPORT void IOHIDManagerRegisterDeviceMatchingCallback(Manager *m, void *cb, void *ctx)
{
    MGR_CALL(m, "IOHIDManagerRegisterDeviceMatchingCallback", { m->matchCb = cb; m->matchCtx = ctx; });
}

EXPORT void IOHIDManagerRegisterDeviceRemovalCallback(Manager *m, void *cb, void *ctx)
{
    MGR_CALL(m, "IOHIDManagerRegisterDeviceRemovalCallback", { m->removeCb = cb; m->removeCtx = ctx; });
}

EXPORT void IOHIDManagerScheduleWithRunLoop(Manager *m, void *runLoop, const void *mode)
{
    (void)mode;
    if (!cf_check(runLoop, TID_RUNLOOP, "IOHIDManagerScheduleWithRunLoop")) return;
    MGR_CALL(m, "IOHIDManagerScheduleWithRunLoop", { m->scheduled = 1; });
}

/* an unscheduled manager keeps its device set; it just gets no callbacks until scheduled again */
EXPORT void IOHIDManagerUnscheduleFromRunLoop(Manager *m, void *runLoop, const void *mode)
{
    (void)runLoop; (void)mode;
    if (!cf_check(m, TID_HIDMANAGER, "IOHIDManagerUnscheduleFromRunLoop")) return;
    m->scheduled = 0;
}

EXPORT IOReturn IOHIDManagerOpen(Manager *m, uint32_t options)
{
    (void)options;
    if (!cf_check(m, TID_HIDMANAGER, "IOHIDManagerOpen")) return kIOReturnBadArgument;
    lock();
    m->open = 1;
    mgr_sync(m);
    unlock();
    hid_run_pending();
    return kIOReturnSuccess;
}

EXPORT IOReturn IOHIDManagerClose(Manager *m, uint32_t options)
{
    (void)options;
    if (!cf_check(m, TID_HIDMANAGER, "IOHIDManagerClose")) return kIOReturnBadArgument;
    lock();
    m->open = 0;
    mgr_sync(m);    /* not live: drops its device set without callbacks */
    unlock();
    hid_run_pending();
    return kIOReturnSuccess;
}

/* ---- IOHIDElement, IOHIDValue ---- */

#define ELEM_GETTER(rt, name, expr, dflt) \
    EXPORT rt name(const HidElement *e) { return cf_check(e, TID_HIDELEMENT, #name) ? (rt)(expr) : (rt)(dflt); }

EXPORT CFTypeID IOHIDElementGetTypeID(void) { return TID_HIDELEMENT; }
ELEM_GETTER(uint32_t, IOHIDElementGetCookie, e->cookie, 0)
ELEM_GETTER(int, IOHIDElementGetType, e->type, 0)
ELEM_GETTER(uint32_t, IOHIDElementGetUsagePage, e->page, 0)
ELEM_GETTER(uint32_t, IOHIDElementGetUsage, e->usage, 0)
ELEM_GETTER(HidElement *, IOHIDElementGetParent, e->parent, NULL)
ELEM_GETTER(CFArray *, IOHIDElementGetChildren, e->children, NULL)
ELEM_GETTER(CFString *, IOHIDElementGetName, e->name, NULL)
ELEM_GETTER(Boolean, IOHIDElementHasNullState, e->nullState, 0)
ELEM_GETTER(Boolean, IOHIDElementHasPreferredState, e->preferredState, 0)
ELEM_GETTER(Boolean, IOHIDElementIsArray, e->isArray, 0)
ELEM_GETTER(Boolean, IOHIDElementIsRelative, e->isRelative, 0)
ELEM_GETTER(Boolean, IOHIDElementIsWrapping, e->isWrapping, 0)
ELEM_GETTER(uint32_t, IOHIDElementGetReportSize, e->reportSize, 0)
ELEM_GETTER(CFIndex, IOHIDElementGetLogicalMin, e->min, 0)
ELEM_GETTER(CFIndex, IOHIDElementGetLogicalMax, e->max, 0)

void hid_element_finalize(HidElement *e)
{
    if (e->children) {
        for (CFIndex i = 0; i < e->children->count; i++) ((HidElement *)e->children->items[i])->parent = NULL;
        cf_release(e->children);
    }
    if (e->name) cf_release(e->name);
    if (e->cachedValue) cf_release(e->cachedValue);
}

EXPORT HidElement *IOHIDValueGetElement(const HidValue *v) { return cf_check(v, TID_HIDVALUE, "IOHIDValueGetElement") ? v->element : NULL; }
EXPORT CFIndex IOHIDValueGetIntegerValue(const HidValue *v) { return cf_check(v, TID_HIDVALUE, "IOHIDValueGetIntegerValue") ? v->value : 0; }

/* ---- IOHIDQueue ---- */

EXPORT Queue *IOHIDQueueCreate(CFAllocatorRef alloc, DevRef *dev, CFIndex depth, uint32_t options)
{
    (void)alloc; (void)options;
    if (!cf_check(dev, TID_HIDDEVICE, "IOHIDQueueCreate") || depth < 1) return NULL;
    Queue *q = cf_alloc(sizeof(Queue), TID_HIDQUEUE);
    q->dev = cf_retain(dev);
    q->depth = depth;
    q->elements = cf_array_new();
    q->ring = calloc(depth, sizeof(HidValue *));
    lock();
    q->nextLive = g_queues;
    g_queues = q;
    unlock();
    return q;
}

static int queue_holds(const Queue *q, const HidElement *e)
{
    for (CFIndex i = 0; i < q->elements->count; i++)
        if (q->elements->items[i] == e) return 1;
    return 0;
}

EXPORT void IOHIDQueueAddElement(Queue *q, HidElement *e)
{
    if (!cf_check(q, TID_HIDQUEUE, "IOHIDQueueAddElement") || !cf_check(e, TID_HIDELEMENT, "IOHIDQueueAddElement")) return;
    lock();
    if (!queue_holds(q, e)) cf_array_append(q->elements, e);
    unlock();
}

EXPORT void IOHIDQueueStart(Queue *q) { if (cf_check(q, TID_HIDQUEUE, "IOHIDQueueStart")) q->started = 1; }
EXPORT void IOHIDQueueStop(Queue *q) { if (cf_check(q, TID_HIDQUEUE, "IOHIDQueueStop")) q->started = 0; }

EXPORT void IOHIDQueueScheduleWithRunLoop(Queue *q, void *runLoop, const void *mode)
{
    (void)mode;
    if (cf_check(q, TID_HIDQUEUE, "IOHIDQueueScheduleWithRunLoop") && cf_check(runLoop, TID_RUNLOOP, "IOHIDQueueScheduleWithRunLoop"))
        q->scheduled = 1;
}

EXPORT void IOHIDQueueUnscheduleFromRunLoop(Queue *q, void *runLoop, const void *mode)
{
    (void)runLoop; (void)mode;
    if (cf_check(q, TID_HIDQUEUE, "IOHIDQueueUnscheduleFromRunLoop")) q->scheduled = 0;
}

EXPORT void IOHIDQueueRegisterValueAvailableCallback(Queue *q, void *cb, void *ctx)
{
    if (!cf_check(q, TID_HIDQUEUE, "IOHIDQueueRegisterValueAvailableCallback")) return;
    lock();
    q->cb = cb;
    q->ctx = ctx;
    unlock();
}

EXPORT HidValue *IOHIDQueueCopyNextValueWithTimeout(Queue *q, double timeout)
{
    (void)timeout;  /* never blocks: values only arrive from MacStubSetElementValue */
    if (!cf_check(q, TID_HIDQUEUE, "IOHIDQueueCopyNextValueWithTimeout")) return NULL;
    HidValue *v = NULL;
    lock();
    if (q->count) {
        v = q->ring[q->head];
        q->head = (q->head + 1) % q->depth;
        q->count--;
    }
    unlock();
    return v;   /* the queue's reference passes to the caller */
}

void hid_value_changed(HidDev *d, HidElement *e)
{
    for (Queue *q = g_queues; q; q = q->nextLive) {
        if (q->dev->dev != d || !q->started || !queue_holds(q, e)) continue;
        if (q->count == q->depth) {     /* full: the oldest value goes */
            cf_release(q->ring[q->head]);
            q->head = (q->head + 1) % q->depth;
            q->count--;
        }
        q->ring[(q->head + q->count++) % q->depth] = value_new(e);
        if (q->scheduled && q->cb) pending_add(P_QUEUE, q->cb, q->ctx, q, NULL);
    }
}

/* ---- finalizers ---- */

void hid_finalize(CFObj *o)
{
    lock();
    if (o->type == TID_HIDDEVICE) {
        DevRef *r = (DevRef *)o;
        UNLINK(g_devRefs, DevRef, r);
        r->dev->refs--;
        dev_maybe_free(r->dev);
    } else if (o->type == TID_HIDMANAGER) {
        Manager *m = (Manager *)o;
        UNLINK(g_managers, Manager, m);
        for (int i = 0; i < m->nset; i++) cf_release(m->set[i].ref);
        free(m->set);
        if (m->matching) cf_release(m->matching);
    } else if (o->type == TID_HIDQUEUE) {
        Queue *q = (Queue *)o;
        UNLINK(g_queues, Queue, q);
        for (CFIndex i = 0; i < q->count; i++) cf_release(q->ring[(q->head + i) % q->depth]);
        free(q->ring);
        cf_release(q->elements);
        cf_release(q->dev);
    } else if (o->type == TID_HIDVALUE) {
        cf_release(((HidValue *)o)->element);
    }
    unlock();
}
