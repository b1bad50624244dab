/*
 * Binds CoreFoundation for the HID code: exported constants, arrays, dictionaries, numbers,
 * booleans, strings, run loops and constant UUIDs. Functions go through DllImport on the framework
 * path, while the kCF… constants are looked up at run time through NativeLibrary, whose handle is
 * loaded on first use and kept. CfString turns managed text into a CFString once and hands out its
 * native reference through an explicit cast, and CFStringRefToString copies native strings back
 * through a UTF-8 buffer.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 628, 626, 169

/// <summary>
/// CoreFoundation calls. The kCF… values are read from the library's exported symbols: the
/// allocator and run loop modes are pointer variables, the callback tables are passed by address.
/// </summary>
internal static partial class CoreFoundationNative {
    private const string LibraryPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// CFNumberType codes; the 32-bit one is internal so callers can pass it to CFNumberCreate.
    /// </summary>
    internal const int kCFNumberSInt32Type = 3;
    private const int kCFNumberSInt64Type = 4;

    /// <summary>
    /// Loaded by the first GetExport call and never freed; NativeLibrary.Load throws if the
    /// framework cannot be loaded, and GetExport throws for a missing symbol.
    /// </summary>
    private static IntPtr library;

    private static IntPtr GetExport(string name) {
        if(library == IntPtr.Zero) library = NativeLibrary.Load(LibraryPath);
        return NativeLibrary.GetExport(library, name);
    }

    /// <summary>
    /// Each property read repeats the symbol lookup; only the library handle is cached.
    /// </summary>
    internal static IntPtr kCFAllocatorDefault { get { return Marshal.ReadIntPtr(GetExport("kCFAllocatorDefault")); } }
    internal static IntPtr kCFTypeArrayCallBacks { get { return GetExport("kCFTypeArrayCallBacks"); } }
    internal static IntPtr kCFTypeDictionaryKeyCallBacks { get { return GetExport("kCFTypeDictionaryKeyCallBacks"); } }
    internal static IntPtr kCFTypeDictionaryValueCallBacks { get { return GetExport("kCFTypeDictionaryValueCallBacks"); } }
    internal static IntPtr kCFRunLoopDefaultMode { get { return Marshal.ReadIntPtr(GetExport("kCFRunLoopDefaultMode")); } }
    internal static IntPtr kCFRunLoopCommonModes { get { return Marshal.ReadIntPtr(GetExport("kCFRunLoopCommonModes")); } }
    /// <summary>
    /// The mode HID devices are scheduled in: the default run loop mode.
    /// </summary>
    internal static IntPtr IOHIDRunLoopMode { get { return kCFRunLoopDefaultMode; } }

    /// <summary>
    /// Compare the result with an XxxGetTypeID value before treating a reference as that type.
    /// </summary>
    [DllImport(LibraryPath, EntryPoint="CFGetTypeID")]
    internal extern static nint CFGetTypeID(IntPtr p0);
    /// <summary>
    /// p1 is the capacity, 0 meaning unbounded; with kCFTypeArrayCallBacks the array retains what
    /// is appended and releases it with the array.
    /// </summary>
    [DllImport(LibraryPath, EntryPoint="CFArrayCreateMutable")]
    internal extern static IntPtr CFArrayCreateMutable(IntPtr p0, NativeIntValue p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="CFArrayAppendValue")]
    internal extern static void CFArrayAppendValue(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="CFArrayGetCount")]
    internal extern static NativeIntValue CFArrayGetCount(IntPtr p0);
    /// <summary>
    /// Valid indexes run from 0 to CFArrayGetCount minus 1; the value is not retained for the
    /// caller.
    /// </summary>
    [DllImport(LibraryPath, EntryPoint="CFArrayGetValueAtIndex")]
    internal extern static IntPtr CFArrayGetValueAtIndex(IntPtr p0, NativeIntValue p1);
    [DllImport(LibraryPath, EntryPoint="CFDictionaryCreateMutable")]
    internal extern static IntPtr CFDictionaryCreateMutable(IntPtr p0, NativeIntValue p1, IntPtr p2, IntPtr p3);
    [DllImport(LibraryPath, EntryPoint="CFDictionarySetValue")]
    internal extern static void CFDictionarySetValue(IntPtr p0, IntPtr p1, IntPtr p2);
    /// <summary>
    /// Returns IntPtr.Zero for a missing key; a found value is not owned by the caller.
    /// </summary>
    [DllImport(LibraryPath, EntryPoint="CFDictionaryGetValue")]
    internal extern static IntPtr CFDictionaryGetValue(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="CFDictionaryContainsKey")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool CFDictionaryContainsKey(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="CFNumberGetTypeID")]
    internal extern static nint CFNumberGetTypeID();
    [DllImport(LibraryPath, EntryPoint="CFNumberCreate")]
    internal extern static IntPtr CFNumberCreate(IntPtr p0, NativeIntValue p1, IntPtr p2);
    [DllImport(LibraryPath, EntryPoint="CFNumberGetByteSize")]
    internal extern static NativeIntValue CFNumberGetByteSize(IntPtr p0);
    /// <summary>
    /// Both overloads bind the same function; the out parameter must match the requested type, 8
    /// bytes for SInt64 and 4 for SInt32. The result is false when the conversion loses data.
    /// </summary>
    [DllImport(LibraryPath, EntryPoint="CFNumberGetValue")]
    [return: MarshalAs(UnmanagedType.U1)]
    private extern static bool CFNumberGetValue(IntPtr p0, NativeIntValue p1, out long p2);
    [DllImport(LibraryPath, EntryPoint="CFNumberGetValue")]
    [return: MarshalAs(UnmanagedType.U1)]
    private extern static bool CFNumberGetValue(IntPtr p0, NativeIntValue p1, out int p2);
    [DllImport(LibraryPath, EntryPoint="CFBooleanGetTypeID")]
    internal extern static nint CFBooleanGetTypeID();
    [DllImport(LibraryPath, EntryPoint="CFBooleanGetValue")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal extern static bool CFBooleanGetValue(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="CFRunLoopGetCurrent")]
    internal extern static IntPtr CFRunLoopGetCurrent();

    /// <summary>
    /// Reads a CFNumber as a 64-bit integer.
    /// </summary>
    internal static long CFNumberGetLongValue(IntPtr number) {
        long value;
        // The success flag is ignored, so a lossy conversion is not reported to the caller.
        CFNumberGetValue(number, kCFNumberSInt64Type, out value);
        return value;
    }

    /// <summary>
    /// Reads a CFNumber as a 32-bit integer.
    /// </summary>
    internal static int CFNumberGetIntValue(IntPtr number) {
        int value;
        // A number outside the 32-bit range gives no error here either.
        CFNumberGetValue(number, kCFNumberSInt32Type, out value);
        return value;
    }
}

/// <summary>
/// Compare its result with CFGetTypeID to check that a reference is a CFArray.
/// </summary>
internal static class CfArrayNative {
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFArrayGetTypeID")]
    internal extern static nint CFArrayGetTypeID();
}

/// <summary>
/// A CFString made from managed text; it keeps the text beside the native reference and is never
/// released, so it suits constant keys and names.
/// </summary>
internal sealed class CfString {
    /// <summary>
    /// CoreFoundation's CFStringEncoding value for UTF-8, used both to create and to read strings.
    /// </summary>
    private const uint kCFStringEncodingUTF8 = 0x08000100u;
    /// <summary>
    /// Pairs the native reference with its source text, which Name returns without a native call.
    /// </summary>
    private readonly NamedHandle value;

    public CfString(string text) {
        // A zero allocator selects the default allocator and the text is marshalled as
        // null-terminated UTF-8; if creation fails the stored handle is IntPtr.Zero.
        value = new NamedHandle(CFStringCreateWithCString(IntPtr.Zero, text, kCFStringEncodingUTF8), text);
    }

    public string Name {
        get { return value.Name; }
    }

    public static explicit operator IntPtr(CfString str) {
        // Lets a CfString be passed wherever a native CFStringRef is expected, e.g. as a
        // dictionary or property key.
        return str.value.Handle;
    }

    /// <summary>
    /// Copies a CFString's text; null for a null reference or a failed conversion.
    /// </summary>
    internal static string CFStringRefToString(IntPtr str) {
        if(str == IntPtr.Zero) return null;
        // CFStringGetLength counts UTF-16 units; the buffer takes the maximum UTF-8 size for that
        // count plus one byte for the terminating zero CFStringGetCString writes.
        int size = (int)CFStringGetMaximumSizeForEncoding(CFStringGetLength(str), kCFStringEncodingUTF8) + 1;
        byte[] buffer = new byte[size];
        // False when the text does not fit the buffer or cannot be encoded.
        if(!CFStringGetCString(str, buffer, size, kCFStringEncodingUTF8)) return null;
        int length = Array.IndexOf(buffer, (byte)0);
        // Bytes up to the first zero are decoded; with no zero the whole buffer is used.
        return System.Text.Encoding.UTF8.GetString(buffer, 0, length < 0 ? size : length);
    }

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFStringGetTypeID")]
    internal extern static nint CFStringGetTypeID();
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFStringCreateWithCString")]
    private extern static IntPtr CFStringCreateWithCString(IntPtr p0, [MarshalAs(UnmanagedType.LPUTF8Str)] string p1, uint p2);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFStringGetLength")]
    private extern static NativeIntValue CFStringGetLength(IntPtr p0);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFStringGetMaximumSizeForEncoding")]
    private extern static NativeIntValue CFStringGetMaximumSizeForEncoding(NativeIntValue p0, uint p1);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFStringGetCString")]
    [return: MarshalAs(UnmanagedType.U1)]
    private extern static bool CFStringGetCString(IntPtr p0, byte[] p1, NativeIntValue p2, uint p3);
}

internal static class OSXPlatformUtils {
    /// <summary>
    /// Returns a constant CFUUID built from the 16 bytes, which CoreFoundation keeps for the
    /// process and which must not be released; p0 is the allocator.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFUUIDGetConstantUUIDWithBytes")]
    internal extern static IntPtr CFUUIDGetConstantUUIDWithBytes(IntPtr p0, byte p1, byte p2, byte p3, byte p4, byte p5, byte p6, byte p7, byte p8, byte p9, byte p10, byte p11, byte p12, byte p13, byte p14, byte p15, byte p16);
}

#pragma warning restore 628, 626, 169
