/*
 * Stand-in for macOS ForceFeedback: FF devices on the stand-in devices that declare
 * "ForceFeedback = <motors>", driver escapes and effects. Every call that reaches a device is
 * recorded in the log (MacStubTakeLog); nothing moves, but the state is real: devices and effects
 * are tracked, and a call on a released or unknown one fails with FFERR_INVALIDPARAM. The devices
 * support the constant force effect only. FFEFFESCAPE and FFEFFECT must carry their dwSize.
 */
#include "macstub.h"
#include <stdlib.h>
#include <string.h>

#define FF_OK                0
#define FFERR_INVALIDPARAM   ((HRESULT)0x80000003) /* E_INVALIDARG (CFPlugInCOM.h) */
#define FFERR_NOINTERFACE    ((HRESULT)0x80000004) /* E_NOINTERFACE */
#define FFERR_UNPLUGGED      ((HRESULT)0x80040209)
#define FFERR_EFFECTTYPENOTSUPPORTED ((HRESULT)0x80040306)
#define FFCAP_ET_CONSTANTFORCE 0x1u
#define FFCAP_ST_KINESTHETIC 1u
#define FFCAP_ST_VIBRATION   2u

typedef struct {
    uint8_t ffSpecVer[4];
    uint32_t supportedEffects, emulatedEffects, subType, numFfAxes;
    uint8_t ffAxes[32];
    uint32_t storageCapacity, playbackCapacity;
    uint8_t firmwareVer[4], hardwareVer[4], driverVer[4];
} FFCAPABILITIES;

typedef struct {
    uint32_t dwSize, dwCommand;
    void *lpvInBuffer;
    uint32_t cbInBuffer;
    void *lpvOutBuffer;
    uint32_t cbOutBuffer;
} FFEFFESCAPE;

typedef struct {
    uint32_t dwSize, dwFlags, dwDuration, dwSamplePeriod, dwGain, dwTriggerButton, dwTriggerRepeatInterval, cAxes;
    uint32_t *rgdwAxes;
    int32_t *rglDirection;
    void *lpEnvelope;
    uint32_t cbTypeSpecificParams;
    void *lpvTypeSpecificParams;
    uint32_t dwStartDelay;
} FFEFFECT;

typedef struct FFDev { HidDev *dev; struct FFDev *next; } FFDev;
typedef struct FFEff { FFDev *owner; struct FFEff *next; } FFEff;

static FFDev *g_ffDevs;
static FFEff *g_ffEffs;

/* kFFEffectType_ConstantForce_ID: E559C460-C5CD-11D6-8A1C-00039353BD00 */
static const uint8_t k_constantForce[16] = { 0xE5, 0x59, 0xC4, 0x60, 0xC5, 0xCD, 0x11, 0xD6,
                                             0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD, 0x00 };

static FFDev *ffdev_find(const void *p)
{
    for (FFDev *f = g_ffDevs; f; f = f->next)
        if (f == p) return f;
    return NULL;
}

static FFEff *ffeff_find(const void *p)
{
    for (FFEff *e = g_ffEffs; e; e = e->next)
        if (e == p) return e;
    return NULL;
}

static void ffeff_free(FFEff *e)
{
    for (FFEff **p = &g_ffEffs; *p; p = &(*p)->next)
        if (*p == e) { *p = e->next; break; }
    free(e);
}

EXPORT HRESULT FFIsForceFeedback(io_object_t service)
{
    lock();
    HidDev *d = dev_find_plugged((int)service);
    HRESULT r = !d ? FFERR_INVALIDPARAM : d->ffMotors ? FF_OK : FFERR_NOINTERFACE;
    unlock();
    return r;
}

EXPORT HRESULT FFCreateDevice(io_object_t service, void **deviceOut)
{
    if (!deviceOut) return FFERR_INVALIDPARAM;
    *deviceOut = NULL;
    lock();
    HidDev *d = dev_find_plugged((int)service);
    HRESULT r = !d ? FFERR_INVALIDPARAM : d->ffMotors ? FF_OK : FFERR_NOINTERFACE;
    if (r == FF_OK) {
        FFDev *f = calloc(1, sizeof(FFDev));
        f->dev = d;
        d->refs++;
        f->next = g_ffDevs;
        g_ffDevs = f;
        *deviceOut = f;
    }
    unlock();
    return r;
}

EXPORT HRESULT FFReleaseDevice(void *device)
{
    lock();
    FFDev *f = ffdev_find(device);
    if (!f) { unlock(); return FFERR_INVALIDPARAM; }
    for (FFEff *e = g_ffEffs, *next; e; e = next) {   /* its effects go with it */
        next = e->next;
        if (e->owner == f) ffeff_free(e);
    }
    for (FFDev **p = &g_ffDevs; *p; p = &(*p)->next)
        if (*p == f) { *p = f->next; break; }
    log_line("device %d ff release device", f->dev->id);
    f->dev->refs--;
    dev_maybe_free(f->dev);
    free(f);
    unlock();
    return FF_OK;
}

EXPORT HRESULT FFDeviceGetForceFeedbackCapabilities(void *device, FFCAPABILITIES *caps)
{
    lock();
    FFDev *f = ffdev_find(device);
    if (!f || !caps) { unlock(); return FFERR_INVALIDPARAM; }
    memset(caps, 0, sizeof *caps);
    caps->supportedEffects = FFCAP_ET_CONSTANTFORCE;
    caps->subType = dev_conforms(f->dev, "Xbox360ControllerClass") ? FFCAP_ST_VIBRATION : FFCAP_ST_KINESTHETIC;
    caps->numFfAxes = (uint32_t)f->dev->ffMotors;
    for (int i = 0; i < f->dev->ffMotors; i++) caps->ffAxes[i] = (uint8_t)(i * 4);  /* FFJOFS_X, _Y, _Z... */
    unlock();
    return FF_OK;
}

EXPORT HRESULT FFDeviceEscape(void *device, FFEFFESCAPE *esc)
{
    lock();
    FFDev *f = ffdev_find(device);
    HRESULT r = FF_OK;
    if (!f || !esc || esc->dwSize != sizeof(FFEFFESCAPE) || (esc->cbInBuffer && !esc->lpvInBuffer)) r = FFERR_INVALIDPARAM;
    else if (!f->dev->plugged) r = FFERR_UNPLUGGED;
    else {
        char *hex = hex_str(esc->lpvInBuffer, esc->cbInBuffer);
        log_line("device %d ff escape command %u:%s", f->dev->id, esc->dwCommand, hex);
        free(hex);
    }
    unlock();
    return r;
}

EXPORT HRESULT FFDeviceCreateEffect(void *device, const void *type, FFEFFECT *effect, void **effectOut)
{
    const uint8_t *uuid = cf_uuid_bytes(type);
    if (effectOut) *effectOut = NULL;
    if (!effect || !effectOut || !uuid || effect->dwSize != sizeof(FFEFFECT)) return FFERR_INVALIDPARAM;
    if (memcmp(uuid, k_constantForce, 16) != 0) return FFERR_EFFECTTYPENOTSUPPORTED;
    lock();
    FFDev *f = ffdev_find(device);
    HRESULT r = !f ? FFERR_INVALIDPARAM : !f->dev->plugged ? FFERR_UNPLUGGED : FF_OK;
    if (r == FF_OK) {
        int32_t magnitude = effect->lpvTypeSpecificParams ? *(const int32_t *)effect->lpvTypeSpecificParams : 0;
        log_line("device %d ff effect create magnitude %d", f->dev->id, magnitude);
        FFEff *e = calloc(1, sizeof(FFEff));
        e->owner = f;
        e->next = g_ffEffs;
        g_ffEffs = e;
        *effectOut = e;
    }
    unlock();
    return r;
}

static HRESULT effect_call(void *effect, const char *what)
{
    lock();
    FFEff *e = ffeff_find(effect);
    HRESULT r = !e ? FFERR_INVALIDPARAM : !e->owner->dev->plugged ? FFERR_UNPLUGGED : FF_OK;
    if (r == FF_OK) log_line("device %d ff effect %s", e->owner->dev->id, what);
    unlock();
    return r;
}

EXPORT HRESULT FFEffectDownload(void *effect) { return effect_call(effect, "download"); }
EXPORT HRESULT FFEffectStart(void *effect, uint32_t iterations, uint32_t flags) { (void)iterations; (void)flags; return effect_call(effect, "start"); }
EXPORT HRESULT FFEffectStop(void *effect) { return effect_call(effect, "stop"); }
EXPORT HRESULT FFEffectUnload(void *effect) { return effect_call(effect, "unload"); }

EXPORT HRESULT FFDeviceReleaseEffect(void *device, void *effect)
{
    lock();
    FFEff *e = ffeff_find(effect);
    if (!e || e->owner != ffdev_find(device)) { unlock(); return FFERR_INVALIDPARAM; }
    log_line("device %d ff effect release", e->owner->dev->id);
    ffeff_free(e);
    unlock();
    return FF_OK;
}
