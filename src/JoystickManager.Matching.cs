using System;
using System.Collections.Generic;

internal sealed partial class JoystickManager {

    /// <summary>
    /// Gets the devices of one usage: an IOKit matching dictionary for IOHIDDevice services with
    /// that DeviceUsagePage and DeviceUsage is handed to _getHIDRecordsForDeviceType, which
    /// consumes it.
    /// </summary>
    private List<HidDevice> _getHIDRecordsForUsage(uint usagePage, uint usage, bool requireLocation) {
        IntPtr matchingDictionary = IoKitNative.IOServiceMatching("IOHIDDevice");
        if(matchingDictionary == IntPtr.Zero) return new List<HidDevice>();
        _setMatchingNumber(matchingDictionary, HidPropertyKeys.DeviceUsagePage, usagePage);
        _setMatchingNumber(matchingDictionary, HidPropertyKeys.DeviceUsage, usage);
        return _getHIDRecordsForDeviceType(matchingDictionary, usagePage, usage, requireLocation);
    }

    private static unsafe void _setMatchingNumber(IntPtr dictionary, CfString key, uint value) {
        // CFNumberCreate copies the value.
        IntPtr number = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.kCFAllocatorDefault, CoreFoundationNative.kCFNumberSInt32Type, (IntPtr)(&value));
        if(number == IntPtr.Zero) return;
        CoreFoundationNative.CFDictionarySetValue(dictionary, (IntPtr)key, number);
        CoreFoundationNative.CFRelease(number);
    }
}
