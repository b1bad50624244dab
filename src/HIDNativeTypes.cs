/*
 * Declares small holder structs, a parameterless callback delegate and two state enums. It also
 * imports the macOS CoreFoundation retain and release functions, loaded by absolute framework
 * path.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 628, 626, 169

internal delegate void DetachedCallback();

#region Structs
internal struct ObjectHolder { public object Value; }
internal struct IntPair { public int First; public int Second; }
internal struct IntHolder { public int Value; }
#endregion

#region Enums
internal enum JoystickKind : int {
    Generic,
    Detailed
}

internal enum ElementState : uint {
    Unset,
    Set,
    Pending
}
#endregion

internal static partial class CoreFoundationNative {
    /// <summary>
    /// Each CFRetain raises the object's retain count and must be matched by a CFRelease, which
    /// frees the object when the count reaches zero.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFRelease")]
    internal extern static void CFRelease(IntPtr p0);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint="CFRetain")]
    internal extern static IntPtr CFRetain(IntPtr p0);
}

#pragma warning restore 649
#pragma warning restore 628, 626, 169
