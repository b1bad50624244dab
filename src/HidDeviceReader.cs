/*
 * Copies the properties of an IOKit HID device and its elements into string-keyed dictionaries.
 * AddDeviceInfo fills a fixed set of string and numeric device properties through
 * AddStringProperty and AddNumberProperty. Each of those looks up one property by its CF key,
 * checks the Core Foundation type of the result, and stores either the converted value or a
 * default. CollectElements turns an array of element references into one dictionary per element.
 * It recurses into collection elements, so their children are nested under an "Elements" entry.
 * Every write uses Dictionary.Add, so a key already in the caller's dictionary makes the call
 * throw.
 */
using System;
using System.Collections.Generic;

internal static class HidDeviceReader {

    /// <summary>
    /// Every property here is passed with required set to true, so all twelve keys exist
    /// afterwards. A missing or mistyped string is stored as an empty string and a missing number
    /// as 0L.
    /// </summary>
    public static void AddDeviceInfo(IntPtr device, Dictionary<string, object> data) {

        if(device == IntPtr.Zero) throw new ArgumentNullException();
        if(data == null) throw new ArgumentNullException();

        AddStringProperty(device, data, "Product", HidPropertyKeys.kIOHIDProductKey, true);
        AddStringProperty(device, data, "Manufacturer", HidPropertyKeys.kIOHIDManufacturerKey, true);
        AddStringProperty(device, data, "SerialNumber", HidPropertyKeys.kIOHIDSerialNumberKey, true);
        AddStringProperty(device, data, "Transport", HidPropertyKeys.kIOHIDTransportKey, true);

        AddNumberProperty(device, data, "VendorID", HidPropertyKeys.kIOHIDVendorIDKey, true);
        AddNumberProperty(device, data, "ProductID", HidPropertyKeys.kIOHIDProductIDKey, true);
        AddNumberProperty(device, data, "VersionNumber", HidPropertyKeys.kIOHIDVersionNumberKey, true);
        AddNumberProperty(device, data, "LocationID", HidPropertyKeys.kIOHIDLocationIDKey, true);
        AddNumberProperty(device, data, "PrimaryUsagePage", HidPropertyKeys.kIOHIDPrimaryUsagePageKey, true);
        AddNumberProperty(device, data, "PrimaryUsage", HidPropertyKeys.kIOHIDPrimaryUsageKey, true);
        AddNumberProperty(device, data, "MaxInputReportSize", HidPropertyKeys.kIOHIDMaxInputReportSizeKey, true);
        AddNumberProperty(device, data, "MaxOutputReportSize", HidPropertyKeys.kIOHIDMaxOutputReportSizeKey, true);
    }

    public static List<object> CollectElements(IntPtr[] source, bool topLevelOnly) {

        // A null array gives null rather than an empty list. The recursive call's caller checks
        // for this before adding "Elements".
        if(source == null) return null;

        var elements = new List<object>();
        for(int i = 0; i < source.Length; i++) {
            
            var ref_ptr = source[i];
            // Null entries and objects whose CF type is not a HID element are skipped without
            // error, so the result can hold fewer entries than the source.
            if(ref_ptr == IntPtr.Zero || (int)CoreFoundationNative.CFGetTypeID(ref_ptr) != (int)IOHidNative.IOHIDElementGetTypeID()) continue;

            var has_parent = IOHidNative.IOHIDElementGetParent(ref_ptr) != IntPtr.Zero;
            
            var usagePage = IOHidNative.IOHIDElementGetUsagePage(ref_ptr);
            // With topLevelOnly, only top-level elements are kept. Nested ones are reached through
            // the "Elements" list of their collection instead, which avoids listing them twice.
            if(topLevelOnly && has_parent) {
                continue;
            }
            
            var usage = IOHidNative.IOHIDElementGetUsage(ref_ptr);
            var data = new Dictionary<string, object>();
            data.Add("UsagePage", usagePage);
            data.Add("Usage", usage);
            data.Add("ElementCookie", IOHidNative.IOHIDElementGetCookie(ref_ptr).Value);
            data.Add("ElementRefPtr", ref_ptr);
            data.Add("Name", CfDictionaryValues.GetStringIfString(IOHidNative.IOHIDElementGetName(ref_ptr)));

            data.Add("HasNullState", IOHidNative.IOHIDElementHasNullState(ref_ptr));
            data.Add("HasPreferredState", IOHidNative.IOHIDElementHasPreferredState(ref_ptr));
            data.Add("IsArray", IOHidNative.IOHIDElementIsArray(ref_ptr));
            data.Add("IsRelative", IOHidNative.IOHIDElementIsRelative(ref_ptr));
            data.Add("IsWrapping", IOHidNative.IOHIDElementIsWrapping(ref_ptr));

            data.Add("ReportSize", IOHidNative.IOHIDElementGetReportSize(ref_ptr));

            // Logical limits are stored as long values under "Max" and "Min".
            data.Add("Max", IOHidNative.IOHIDElementGetLogicalMax(ref_ptr).LongValue);
            data.Add("Min", IOHidNative.IOHIDElementGetLogicalMin(ref_ptr).LongValue);

            // For collections, children are gathered with topLevelOnly false, so each level keeps
            // all its direct children and the nesting follows the element tree. The recursion is
            // as deep as that tree.
            if(IOHidNative.IOHIDElementGetType(ref_ptr) == HidPropertyKeys.IOHIDElementType.Collection) {
                var children = CfDictionaryValues.GetArrayValues(IOHidNative.IOHIDElementGetChildren(ref_ptr));
                if(children != null) {
                    var children_objects = CollectElements(children, false);
                    if(children_objects != null) {
                        data.Add("Elements", children_objects);
                    }
                }
            }

            elements.Add(data);
        }
        return elements;
    }
    
    public static void AddStringProperty(IntPtr device, Dictionary<string, object> data, string key, CfString propertyKey, bool required = false) {
    
        if(device == IntPtr.Zero) throw new ArgumentNullException();
        if(data == null) throw new ArgumentNullException();
        if(key == null) throw new ArgumentNullException();
        
        // An empty key, or a null or zero property key, also raises ArgumentNullException.
        if(key == string.Empty || propertyKey == null || (IntPtr)propertyKey == IntPtr.Zero) throw new ArgumentNullException();

        IntPtr refVal = IOHidNative.IOHIDDeviceGetProperty(device, (IntPtr)propertyKey);
        // The property is treated as absent unless the device returns a CFString. If required, an
        // empty string still records the key; otherwise the dictionary is left unchanged.
        if(refVal == IntPtr.Zero || (int)CoreFoundationNative.CFGetTypeID(refVal) != CfString.CFStringGetTypeID()) {
            if(required) {
                data.Add(key, string.Empty);
            }
            return;
        }
        data.Add(key, CfString.CFStringRefToString(refVal));
    }
    
    public static void AddNumberProperty(IntPtr device, Dictionary<string, object> data, string key, CfString propertyKey, bool required = false) {
    
        if(device == IntPtr.Zero) throw new ArgumentNullException();
        if(data == null) throw new ArgumentNullException();
        if(key == null) throw new ArgumentNullException();
        
        if(key == string.Empty || propertyKey == null || (IntPtr)propertyKey == IntPtr.Zero) throw new ArgumentNullException();

        IntPtr refVal = IOHidNative.IOHIDDeviceGetProperty(device, (IntPtr)propertyKey);
        // Anything other than a CFNumber counts as absent. If required, 0L is stored; otherwise
        // the key is omitted.
        if(refVal == IntPtr.Zero || (int)CoreFoundationNative.CFGetTypeID(refVal) != (int)CoreFoundationNative.CFNumberGetTypeID()) {
            if(required) {
                data.Add(key, 0L);
            }
            return;
        }

        // The CFNumber's byte size picks the getter. With 8 bytes it is read as a long. With 4
        // bytes it is read as an int and widened, so a 4-byte value of 1133 is stored as 1133L.
        long bytes = (long)CoreFoundationNative.CFNumberGetByteSize(refVal);
        long longVal;
        if(bytes == 8) {
            longVal = CoreFoundationNative.CFNumberGetLongValue(refVal);
        } else if(bytes == 4) {
            longVal = CoreFoundationNative.CFNumberGetIntValue(refVal);
        } else {
            throw new Exception("Unexpected number of bytes in CFNumber: " + bytes);
        }
        data.Add(key, longVal);
    }

}
