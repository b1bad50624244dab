/*
 * Holds a native HID value reference and caches its element's cookie when attached. Native
 * failures give zero defaults instead of exceptions.
 */
using System;

internal struct HidValueHandle {
    private IntPtr valueRef;
    private uint cookie;

    /// <summary>
    /// The cookie is reset before any lookup, so a failed lookup never keeps an earlier one.
    /// </summary>
    public void Attach(IntPtr value) {
        valueRef = value;
        this.cookie = 0u;
        // A null value leaves Cookie at 0 and makes no native calls.
        if(this.valueRef == IntPtr.Zero) return;
        var element = this.Element;
        if(element != IntPtr.Zero) {
            try {
                // Native failures are swallowed, so Cookie stays 0 rather than throwing.
                this.cookie = (uint)IOHidNative.IOHIDElementGetCookie(element);
            } catch { }
        }
    }

    /// <summary>
    /// Because this is a struct, only this copy's pointer is cleared, and copies keep the released
    /// pointer.
    /// </summary>
    public void Release() {
        if(this.valueRef != IntPtr.Zero) {
            try {
                CoreFoundationNative.CFRelease(this.valueRef);
            } catch { }
            this.valueRef = IntPtr.Zero;
        }
    }

    public uint Cookie {
        get { return this.cookie; }
    }

    public int IntegerValue {
        get {
            try {
                // The native integer is narrowed to int, and any failure reads as 0.
                return (int)IOHidNative.IOHIDValueGetIntegerValue(this.valueRef);
            } catch { return 0; }
        }
    }

    public IntPtr Element {
        get {
            try {
                return IOHidNative.IOHIDValueGetElement(this.valueRef);
            } catch { return IntPtr.Zero; }
        }
    }
}
