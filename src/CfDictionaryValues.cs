/*
 * Copies typed values out of a native Core Foundation dictionary, addressed by CfString keys, into
 * a managed string-to-object dictionary. The Add methods first test for the key with
 * CFDictionaryContainsKey and only then call the matching Get method. If the key is absent, they
 * either skip it or store a typed default. The Get methods read a single entry and throw when it
 * is missing and required. The IfNumber, IfBoolean and IfString helpers check the Core Foundation
 * type ID before converting a raw value, and GetArrayValues turns a CFArray into pointers that
 * those helpers can read.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

internal static class CfDictionaryValues
{
    public static void AddUInt32Value(Dictionary<string, System.Object> dict, IntPtr ptr, string key, CfString cfKey, bool required = false)
    {
        if (dict == null || key == null) throw new System.ArgumentNullException();
        // An empty key is rejected with the same ArgumentNullException as a null one, as is a
        // CfString that wraps a zero handle.
        if (key == string.Empty || ptr == System.IntPtr.Zero || cfKey == null || (IntPtr)cfKey == System.IntPtr.Zero) throw new System.ArgumentNullException();
        // Testing for the key first means the Get call below runs only for a present key, so its
        // not-found exception is not expected on this path.
        if (!CoreFoundationNative.CFDictionaryContainsKey(ptr, (IntPtr)cfKey)) {
            if (!required) return;
            // A required but absent key still gets an entry, holding a boxed uint 0, so readers of
            // the managed dictionary can rely on the key existing.
            dict.Add(key, (uint)0);
            return;
        }
        // Dictionary.Add throws ArgumentException if the managed key was already added, so each
        // key name may be added only once per dictionary.
        dict.Add(key, GetUInt32Value(ptr, cfKey));
    }

    public static void AddInt64Value(Dictionary<string, System.Object> dict, IntPtr ptr, string key, CfString cfKey, bool required = false)
    {
        if (dict == null || key == null || key == string.Empty) throw new System.ArgumentNullException();
        if (ptr == System.IntPtr.Zero || cfKey == null || (IntPtr)cfKey == System.IntPtr.Zero) throw new System.ArgumentNullException();
        if (!CoreFoundationNative.CFDictionaryContainsKey(ptr, (IntPtr)cfKey)) {
            if (!required) return;
            // The default is boxed as long, matching the type that GetInt64Value returns.
            dict.Add(key, (long)0);
            return;
        }
        dict.Add(key, GetInt64Value(ptr, cfKey));
    }

    public static void AddBooleanValue(Dictionary<string, System.Object> dict, IntPtr ptr, string key, CfString cfKey, bool required = false)
    {
        if (dict == null || key == null) throw new System.ArgumentNullException();
        if (key == string.Empty || ptr == System.IntPtr.Zero || cfKey == null || (IntPtr)cfKey == System.IntPtr.Zero) throw new System.ArgumentNullException();
        if (!CoreFoundationNative.CFDictionaryContainsKey(ptr, (IntPtr)cfKey)) {
            if (!required) return;
            // An absent required flag is stored as false.
            dict.Add(key, false);
            return;
        }
        dict.Add(key, GetBooleanValue(ptr, cfKey));
    }

    public static void AddPointerValue(Dictionary<string, System.Object> dict, IntPtr ptr, string key, CfString cfKey, bool required = false)
    {
        if (dict == null || key == null) throw new System.ArgumentNullException();
        if (key == string.Empty || ptr == System.IntPtr.Zero || cfKey == null || (IntPtr)cfKey == System.IntPtr.Zero) throw new System.ArgumentNullException();
        if (!CoreFoundationNative.CFDictionaryContainsKey(ptr, (IntPtr)cfKey)) {
            if (!required) return;
            // An absent required pointer is stored as IntPtr.Zero.
            dict.Add(key, System.IntPtr.Zero);
            return;
        }
        dict.Add(key, GetPointerValue(ptr, cfKey));
    }

    public static void AddStringValue(Dictionary<string, System.Object> dict, IntPtr ptr, string key, CfString cfKey, bool required = false)
    {
        if (dict == null || key == null) throw new System.ArgumentNullException();
        if (key == string.Empty || ptr == System.IntPtr.Zero || cfKey == null || (IntPtr)cfKey == System.IntPtr.Zero) throw new System.ArgumentNullException();
        if (!CoreFoundationNative.CFDictionaryContainsKey(ptr, (IntPtr)cfKey)) {
            if (!required) return;
            // An absent required string is stored as an empty string.
            dict.Add(key, string.Empty);
            return;
        }
        dict.Add(key, GetStringValue(ptr, cfKey));
    }
    
    public static uint GetUInt32Value(IntPtr dict, CfString key, bool required = true)
    {
        if (dict == System.IntPtr.Zero || key == null || (IntPtr)key == System.IntPtr.Zero) throw new System.ArgumentNullException();
        IntPtr cfvalue = CoreFoundationNative.CFDictionaryGetValue(dict, (IntPtr)key);
        // The key's Name is used only to build the error message.
        if (cfvalue == System.IntPtr.Zero && required) throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        // The native int value is cast to uint, so in an unchecked context -1 becomes 4294967295.
        return (uint)CoreFoundationNative.CFNumberGetIntValue(cfvalue);
    }

    public static long GetInt64Value(IntPtr dict, CfString key, bool required = true)
    {
        if (dict == System.IntPtr.Zero || key == null || (IntPtr)key == System.IntPtr.Zero) throw new System.ArgumentNullException();
        IntPtr cfvalue = CoreFoundationNative.CFDictionaryGetValue(dict, (IntPtr)key);
        if (cfvalue == System.IntPtr.Zero && required) throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        // The CFNumber's stored byte size decides which getter is used.
        long size = (long)CoreFoundationNative.CFNumberGetByteSize(cfvalue);
        if (size == 8) return CoreFoundationNative.CFNumberGetLongValue(cfvalue);
        else if (size == 4) return CoreFoundationNative.CFNumberGetIntValue(cfvalue);
        // Any other size, for example 2, ends here with an exception that reports the size.
        throw new System.Exception("Unexpected number of bytes in CFNumber: " + size);
    }
    
    public static bool GetBooleanValue(IntPtr dict, CfString key, bool required = true)
    {
        if (dict == System.IntPtr.Zero || key == null || (IntPtr)key == System.IntPtr.Zero) throw new System.ArgumentNullException();
        IntPtr cfvalue = CoreFoundationNative.CFDictionaryGetValue(dict, (IntPtr)key);
        if (cfvalue == System.IntPtr.Zero && required) throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        // The value is read as a CFBoolean without a type check, unlike GetBooleanIfBoolean.
        return CoreFoundationNative.CFBooleanGetValue(cfvalue);
    }

    public static string GetStringValue(IntPtr dict, CfString key, bool required = true)
    {
        if (dict == System.IntPtr.Zero || key == null || (IntPtr)key == System.IntPtr.Zero) throw new System.ArgumentNullException();
        IntPtr cfvalue = CoreFoundationNative.CFDictionaryGetValue(dict, (IntPtr)key);
        if (cfvalue == System.IntPtr.Zero && required) throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        // The CFString reference is converted to a managed string by CfString.
        return CfString.CFStringRefToString(cfvalue);
    }
    
    public static IntPtr GetPointerValue(IntPtr dict, CfString key, bool required = true)
    {
        if (dict == System.IntPtr.Zero || key == null || (IntPtr)key == System.IntPtr.Zero) throw new System.ArgumentNullException();
        IntPtr cfvalue = CoreFoundationNative.CFDictionaryGetValue(dict, (IntPtr)key);
        if (cfvalue == System.IntPtr.Zero && required) throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        // The raw value reference is returned without any conversion or type check.
        return cfvalue;
    }
    
    public static uint GetUInt32IfNumber(IntPtr number)
    {
        if (number == System.IntPtr.Zero) return 0;
        // A value that is not a CFNumber yields 0, the same result as a zero pointer, so callers
        // cannot tell these cases apart from a stored 0.
        if (CoreFoundationNative.CFGetTypeID(number) != CoreFoundationNative.CFNumberGetTypeID()) return 0;
        return (uint)CoreFoundationNative.CFNumberGetIntValue(number);
    }

    public static long GetInt64IfNumber(IntPtr number)
    {
        if (number == System.IntPtr.Zero) return 0;
        if (CoreFoundationNative.CFGetTypeID(number) != CoreFoundationNative.CFNumberGetTypeID()) return 0;
        // Unlike GetInt64Value, this reads the value as a long whatever the number's stored byte
        // size.
        return CoreFoundationNative.CFNumberGetLongValue(number);
    }

    public static bool GetBooleanIfBoolean(IntPtr boolean)
    {
        // A null reference and any non-boolean type both give false.
        if (boolean == System.IntPtr.Zero || CoreFoundationNative.CFGetTypeID(boolean) != CoreFoundationNative.CFBooleanGetTypeID()) return false;
        return CoreFoundationNative.CFBooleanGetValue(boolean);
    }

    public static string GetStringIfString(IntPtr str)
    {
        // A zero pointer and a non-string value both give an empty string. The type ID is cast to
        // int to compare it with CfString's string type ID.
        if (str == System.IntPtr.Zero || (int)CoreFoundationNative.CFGetTypeID(str) != CfString.CFStringGetTypeID()) return string.Empty;
        return CfString.CFStringRefToString(str);
    }

    public static IntPtr[] GetArrayValues(IntPtr arr)
    {
        // A zero array pointer gives null, but an array with zero elements gives an empty array,
        // so callers can tell the two apart.
        if (arr == System.IntPtr.Zero) return null;
        // The count is cast to int to size the managed array, so each index below fits both int
        // and NativeIntValue.
        IntPtr[] array = new IntPtr[(int)CoreFoundationNative.CFArrayGetCount(arr)];
        // Each element is copied as a raw reference, ready for the IfNumber, IfBoolean or IfString
        // helpers.
        for (int index = 0; index < array.Length; index++) array[index] = CoreFoundationNative.CFArrayGetValueAtIndex(arr, (NativeIntValue)index);
        return array;
    }
}
