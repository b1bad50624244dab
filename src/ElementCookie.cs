using System;

/// <summary>
/// A strong type to represent IOHIDElementCookie as a value type. This can be used directly
/// as a dictionary key and saved. If you need this type to update, create a new one with
/// the new value.
/// </summary>
struct ElementCookie {
    private uint _v;

    public uint Value { get { return _v; } }

    public ElementCookie(uint cookieUInt) {
        _v = cookieUInt;
    }

    public ElementCookie(IntPtr cookie_ptr) {
        // A null pointer yields cookie 0, equal to new ElementCookie(0u).
        if(cookie_ptr == IntPtr.Zero) {
            _v = 0;
            return;
        }
        // The cookie is the pointer's value itself, not what it points to; ToInt32 throws
        // OverflowException beyond Int32 range.
        _v = (uint)cookie_ptr.ToInt32();
    }

    public override string ToString() {
        return _v.ToString();
    }

    // Required for use as a key
    public override bool Equals(object obj) {
        // A boxed uint with the same value is not equal; only another ElementCookie matches.
        if(!(obj is ElementCookie)) return false;
        return this._v == ((ElementCookie)obj)._v;
    }

    // Required for use as a key
    public override int GetHashCode() {
        return _v.GetHashCode();
    }

    public static bool operator ==(ElementCookie a, ElementCookie b) {
        return a._v == b._v;
    }

    public static bool operator !=(ElementCookie a, ElementCookie b) {
        return !(a == b);
    }

    public static implicit operator uint(ElementCookie cookie) {
        return cookie._v;
    }

    public static implicit operator ElementCookie(uint cookie) {
        return new ElementCookie(cookie);
    }
}
