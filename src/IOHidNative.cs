/*
 * Binds IOKit's HID manager, device, element, value and queue functions, the registry calls that
 * find and iterate services, and the HID property keys. The manager finds devices through matching
 * dictionaries and reports arrivals and removals through callbacks; devices and queues deliver
 * input only once scheduled on a run loop that runs. The property keys are CfStrings created when
 * HidPropertyKeys is first used. InitializeQueue drains a new queue with the copy call, releasing
 * each value it takes.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 628, 626, 169

/// <summary>
/// IOKit HID manager, device, element, value and queue calls.
/// </summary>
internal static class IOHidNative {
    private const string LibraryPath = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void NativeReportCallback(IntPtr context, int result, nint sender, HidPropertyKeys.IOHIDReportType type, uint reportId, nint report, NativeIntValue reportLength);

    [DllImport(LibraryPath, EntryPoint="IOHIDManagerCreate")]
    internal extern static IntPtr IOHIDManagerCreate(IntPtr p0, uint p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDManagerSetDeviceMatchingMultiple")]
    internal extern static void IOHIDManagerSetDeviceMatchingMultiple(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDManagerRegisterDeviceMatchingCallback")]
    internal extern static void IOHIDManagerRegisterDeviceMatchingCallback(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDManagerRegisterDeviceRemovalCallback")]
    internal extern static void IOHIDManagerRegisterDeviceRemovalCallback(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDManagerScheduleWithRunLoop")]
    internal extern static void IOHIDManagerScheduleWithRunLoop(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDManagerUnscheduleFromRunLoop")]
    internal extern static void IOHIDManagerUnscheduleFromRunLoop(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDManagerOpen")]
    internal extern static int IOHIDManagerOpen(IntPtr p0, uint p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDManagerClose")]
    internal extern static int IOHIDManagerClose(IntPtr p0, uint p1);

    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceGetTypeID")]
    internal extern static nint IOHIDDeviceGetTypeID();
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceCreate")]
    internal extern static IntPtr IOHIDDeviceCreate(IntPtr p0, uint p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceGetProperty")]
    internal extern static IntPtr IOHIDDeviceGetProperty(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceOpen")]
    internal extern static int IOHIDDeviceOpen(IntPtr p0, uint p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceClose")]
    internal extern static int IOHIDDeviceClose(IntPtr p0, uint p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceCopyMatchingElements")]
    internal extern static IntPtr IOHIDDeviceCopyMatchingElements(IntPtr p0, IntPtr p1, uint p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceGetValue")]
    internal extern static int IOHIDDeviceGetValue(IntPtr p0, IntPtr p1, out IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceSetReport")]
    internal extern static int IOHIDDeviceSetReport(IntPtr p0, HidPropertyKeys.IOHIDReportType p1, NativeIntValue p2, byte[] p3, NativeIntValue p4);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceRegisterInputReportCallback")]
    internal extern static void IOHIDDeviceRegisterInputReportCallback(IntPtr p0, IntPtr p1, NativeIntValue p2, NativeReportCallback p3, IntPtr p4);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceScheduleWithRunLoop")]
    internal extern static void IOHIDDeviceScheduleWithRunLoop(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDDeviceUnscheduleFromRunLoop")]
    internal extern static void IOHIDDeviceUnscheduleFromRunLoop(IntPtr p0, IntPtr p1, IntPtr p2);

    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetTypeID")]
    internal extern static nint IOHIDElementGetTypeID();
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetCookie")]
    internal extern static ElementCookie IOHIDElementGetCookie(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetType")]
    internal extern static HidPropertyKeys.IOHIDElementType IOHIDElementGetType(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetUsagePage")]
    internal extern static uint IOHIDElementGetUsagePage(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetUsage")]
    internal extern static uint IOHIDElementGetUsage(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetParent")]
    internal extern static IntPtr IOHIDElementGetParent(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetChildren")]
    internal extern static IntPtr IOHIDElementGetChildren(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetName")]
    internal extern static IntPtr IOHIDElementGetName(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementHasNullState")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool IOHIDElementHasNullState(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementHasPreferredState")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool IOHIDElementHasPreferredState(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementIsArray")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool IOHIDElementIsArray(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementIsRelative")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool IOHIDElementIsRelative(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementIsWrapping")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool IOHIDElementIsWrapping(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetReportSize")]
    internal extern static uint IOHIDElementGetReportSize(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetLogicalMin")]
    internal extern static NativeIntValue IOHIDElementGetLogicalMin(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDElementGetLogicalMax")]
    internal extern static NativeIntValue IOHIDElementGetLogicalMax(IntPtr p0);

    [DllImport(LibraryPath, EntryPoint="IOHIDValueGetElement")]
    internal extern static IntPtr IOHIDValueGetElement(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDValueGetIntegerValue")]
    internal extern static NativeIntValue IOHIDValueGetIntegerValue(IntPtr p0);

    [DllImport(LibraryPath, EntryPoint="IOHIDQueueCreate")]
    internal extern static IntPtr IOHIDQueueCreate(IntPtr p0, IntPtr p1, NativeIntValue p2, uint p3);
    [DllImport(LibraryPath, EntryPoint="IOHIDQueueAddElement")]
    internal extern static void IOHIDQueueAddElement(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="IOHIDQueueStart")]
    internal extern static void IOHIDQueueStart(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDQueueStop")]
    internal extern static void IOHIDQueueStop(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="IOHIDQueueScheduleWithRunLoop")]
    internal extern static void IOHIDQueueScheduleWithRunLoop(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDQueueUnscheduleFromRunLoop")]
    internal extern static void IOHIDQueueUnscheduleFromRunLoop(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDQueueRegisterValueAvailableCallback")]
    internal extern static void IOHIDQueueRegisterValueAvailableCallback(IntPtr p0, IntPtr p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="IOHIDQueueCopyNextValueWithTimeout")]
    internal extern static IntPtr IOHIDQueueCopyNextValueWithTimeout(IntPtr p0, double p1);

    /// <summary>
    /// Readies a new queue of the device: values already waiting in it are released, so the
    /// first callback reports only values queued from now on.
    /// </summary>
    internal static void InitializeQueue(IntPtr device, IntPtr queue) {
        // A zero handle for either means there is nothing to drain.
        if(device == IntPtr.Zero || queue == IntPtr.Zero) return;
        IntPtr value;
        while((value = IOHIDQueueCopyNextValueWithTimeout(queue, 0.0)) != IntPtr.Zero) {
            // Each copied value is released, so draining keeps no references.
            CoreFoundationNative.CFRelease(value);
        }
    }
}

/// <summary>
/// IOKit registry calls: service matching and iteration, object retain and release.
/// </summary>
internal static class IoKitNative {
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOServiceMatching")]
    internal extern static IntPtr IOServiceMatching(string p0);
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOServiceGetMatchingServices")]
    internal extern static int IOServiceGetMatchingServices(uint p0, IntPtr p1, out uint p2);
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOIteratorNext")]
    internal extern static uint IOIteratorNext(uint p0);
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOObjectRetain")]
    internal extern static int IOObjectRetain(uint p0);
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOObjectRelease")]
    internal extern static int IOObjectRelease(uint p0);
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint="IOObjectConformsTo")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal extern static bool IOObjectConformsTo(uint p0, string p1);
}

/// <summary>
/// HID property keys and the IOKit HID enums.
/// </summary>
internal static class HidPropertyKeys {
    /// <summary>
    /// Each key is the property name IOKit uses, created as a CFString when this class is first
    /// touched.
    /// </summary>
    public static readonly CfString kIOHIDProductKey = new CfString("Product");
    public static readonly CfString kIOHIDManufacturerKey = new CfString("Manufacturer");
    public static readonly CfString kIOHIDSerialNumberKey = new CfString("SerialNumber");
    public static readonly CfString kIOHIDTransportKey = new CfString("Transport");
    public static readonly CfString kIOHIDVendorIDKey = new CfString("VendorID");
    public static readonly CfString kIOHIDProductIDKey = new CfString("ProductID");
    public static readonly CfString kIOHIDVersionNumberKey = new CfString("VersionNumber");
    public static readonly CfString kIOHIDLocationIDKey = new CfString("LocationID");
    public static readonly CfString kIOHIDPrimaryUsagePageKey = new CfString("PrimaryUsagePage");
    public static readonly CfString kIOHIDPrimaryUsageKey = new CfString("PrimaryUsage");
    public static readonly CfString kIOHIDMaxInputReportSizeKey = new CfString("MaxInputReportSize");
    public static readonly CfString kIOHIDMaxOutputReportSizeKey = new CfString("MaxOutputReportSize");
    /// <summary>
    /// Keys for matching dictionaries, paired to match devices by usage page and usage.
    /// </summary>
    public static readonly CfString DeviceUsagePage = new CfString("DeviceUsagePage");
    public static readonly CfString DeviceUsage = new CfString("DeviceUsage");

    public enum IOHIDReportType : uint {
        /// <summary>
        /// Numbered as IOKit's IOHIDReportType, so they pass straight to native calls.
        /// </summary>
        Input = 0,
        Output = 1
    }

    public enum IOHIDElementType : uint {
        /// <summary>
        /// IOKit's value for a collection element.
        /// </summary>
        Collection = 513
    }
}

#pragma warning restore 628, 626, 169
