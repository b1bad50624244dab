/*
 * Stand-in for macOS power management: OSServices' UpdateSystemActivity and IOKit's
 * IOPMAssertionCreateWithDescription / IOPMAssertionRelease. Assertions are tracked by id;
 * every call is recorded in the log (MacStubTakeLog).
 */
#include "macstub.h"
#include <stdlib.h>

#define kIOReturnNotFound ((IOReturn)0xE00002F0)

static uint32_t *g_assertions;
static int g_nassertions;
static uint32_t g_nextAssertion = 1;

EXPORT int16_t UpdateSystemActivity(uint8_t activity)
{
    log_line("power UpdateSystemActivity %u", activity);
    return 0;
}

/* IOReturn widened to a pointer-sized integer: the C# side declares the result IntPtr */
EXPORT intptr_t IOPMAssertionCreateWithDescription(const void *type, const void *name, const void *details,
        const void *reason, const void *bundlePath, double timeout, const void *timeoutAction, uint32_t *idOut)
{
    (void)details; (void)reason; (void)bundlePath; (void)timeout; (void)timeoutAction;
    if (!idOut || !cf_check(type, TID_STRING, "IOPMAssertionCreateWithDescription")
        || !cf_check(name, TID_STRING, "IOPMAssertionCreateWithDescription"))
        return kIOReturnBadArgument;
    lock();
    g_assertions = realloc(g_assertions, (g_nassertions + 1) * sizeof(uint32_t));
    *idOut = g_assertions[g_nassertions++] = g_nextAssertion++;
    unlock();
    log_line("power assertion create %s", cf_string_utf8(name));
    return kIOReturnSuccess;
}

EXPORT intptr_t IOPMAssertionRelease(uint32_t id)
{
    lock();
    for (int i = 0; i < g_nassertions; i++) {
        if (g_assertions[i] != id) continue;
        g_assertions[i] = g_assertions[--g_nassertions];
        unlock();
        log_line("power assertion release %u", id);
        return kIOReturnSuccess;
    }
    unlock();
    return kIOReturnNotFound;
}

void power_forget(void)
{
    lock();
    g_nassertions = 0;
    unlock();
}
