/*
 * Keeps the set of attached HID joysticks current and forwards their input changes to callbacks.
 * RefreshJoysticks asks _getJoystickList for the current devices, which queries IOKit per usage,
 * drops duplicate logical devices and reuses already-known joysticks matched by instance GUID and
 * location. Only joysticks not already held are wired to this manager and started, and only
 * dropped ones are disposed. Joysticks call the ElementValueChanged_* methods, which pass the
 * element kind as a small integer code to a single callback. Disposing the manager disposes every
 * held joystick.
 */
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using System;
using System.Collections.Generic;

internal sealed partial class JoystickManager : IDisposable, IJoystickSource {

    /// <summary>
    /// Sorted with HidJoystick.Compare and replaced as a whole by _joysticks_set; null until the
    /// first refresh.
    /// </summary>
    private HidJoystick[] _joysticks;
    /// <summary>
    /// Mirrors _joysticks.Length so loops can bound on it; reset to 0 together with the array.
    /// </summary>
    private int _joystickCount;

    /// <summary>
    /// When false, _makeJoystick rejects any device that is not a generic-desktop joystick and
    /// never looks up a vendor driver.
    /// </summary>
    private readonly bool _useCustomDrivers;
    private readonly ElementChangedCallback _joystickElementChangedCallback;
    private readonly AttachedCallback _joystickAttachedCallback;
    private readonly DetachedCallback _joystickDetachedCallback;

    private bool _disposed;

    public HidJoystick[] Joysticks {
        get {
            return _joysticks;
        }
    }

    public int JoystickCount {
        get {
            return _joystickCount;
        }
    }

    public JoystickManager(bool useCustomDrivers, ElementChangedCallback joystickElementChangedCallback, AttachedCallback joystickAttachedCallback, DetachedCallback joystickDetachedCallback) {
        _useCustomDrivers = useCustomDrivers;
        _joystickElementChangedCallback = joystickElementChangedCallback;
        _joystickAttachedCallback = joystickAttachedCallback;
        _joystickDetachedCallback = joystickDetachedCallback;
    }

    /// <summary>
    /// Any exception is logged and swallowed, and because the array is only replaced in the final
    /// step, _joysticks keeps its previous contents in that case.
    /// </summary>
    public void RefreshJoysticks() {
        try {
            var newJoystickList = _getJoystickList();

            // Merge list with existing joysticks so existing joystick instances are preserved and just new joysticks
            // are set up and old joysticks no longer present are disposed.
            var previousJoysticks = _joysticks ?? new HidJoystick[0];
            var mergedJoysticks = new List<HidJoystick>();
            // Reused joysticks come back from _getJoystickList as the same instances, so reference
            // equality tells old from new.
            foreach(var j in newJoystickList) {
                mergedJoysticks.Add(j);
                bool isNew = true;
                for(int i = 0; i < previousJoysticks.Length; i++) {
                    var current = previousJoysticks[i];
                    if(object.ReferenceEquals(j, current)) {
                        isNew = false;
                        break;
                    }
                }
                if(!isNew) continue;
                // The delegate is set before StartListening so changes raised once listening
                // begins reach this manager's ElementValueChanged_* methods.
                j.SetElementChangedDelegate(this);
                j.StartListening();
            }

            // Dispose any that we don't need anymore
            for(int i = 0; i < previousJoysticks.Length; i++) {
                var j = previousJoysticks[i];
                if(j == null) continue;
                bool found = false;
                foreach(var current in mergedJoysticks) {
                    if(object.ReferenceEquals(current, j)) {
                        found = true;
                        break;
                    }
                }
                if(found) continue;
                j.Dispose();
            }

            mergedJoysticks.Sort(HidJoystick.Compare);
            _joysticks_set(mergedJoysticks.ToArray());
        } catch(System.Exception) {
            Logger.LogError("Encountered an exception during joystick refresh!");
        }
    }

    public void UpdateAllJoystickValues() {
        for(int i = 0; i < _joystickCount; i++) {
            var j = _joysticks[i];
            if(j == null) continue;
            j.UpdateValueOfAllElements();
        }
    }

    public void InvokeJoystickAttached() {
        if(_joystickAttachedCallback != null) _joystickAttachedCallback();
    }

    public void InvokeJoystickDetached() {
        if(_joystickDetachedCallback != null) _joystickDetachedCallback();
    }

    public void ElementValueChanged_XAxis(HardwareInputSource joystick, int stickIndex, int value) {
        // Element kind codes passed to the callback: 0 X axis, 1 Y axis, 2 other axis, 3 POV, 4
        // button; axis kinds carry the stick index and buttons pass 0 for it.
        if(_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 0, stickIndex, 0, value);
    }

    public void ElementValueChanged_YAxis(HardwareInputSource joystick, int stickIndex, int value) {
        if(_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 1, stickIndex, 0, value);
    }

    public void ElementValueChanged_OtherAxis(HardwareInputSource joystick, int stickIndex, int elementIndex, int value) {
        if(_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 2, stickIndex, elementIndex, value);
    }

    public void ElementValueChanged_Pov(HardwareInputSource joystick, int stickIndex, int elementIndex, int value) {
        if(_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 3, stickIndex, elementIndex, value);
    }

    public void ElementValueChanged_Button(HardwareInputSource joystick, int index, int value) {
        if(_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 4, 0, index, value);
    }

    /// <summary>
    /// Each record either maps to an existing joystick or a new one, or is disposed; records that
    /// match an existing joystick are disposed because the held joystick already owns its own
    /// device.
    /// </summary>
    private List<HidJoystick> _getJoystickList() {
        List<HidDevice> records = _getHIDDeviceRecords();
        var retval = new List<HidJoystick>();
        // Walks backwards because matched and rejected records are removed from records during the
        // loop.
        for(int i = records.Count - 1; i >= 0; i--) {
            var record = records[i];
            if(record == null) continue;
            // Matching needs both LocationId and InstanceGuid equal, so the same device on a
            // different location counts as new.
            int existingIndex = _indexOfJoystick(_joysticks, record.InstanceGuid, record.LocationId);
            if(existingIndex >= 0) {
                record.Dispose();
                records.RemoveAt(i);
                retval.Add(_joysticks[existingIndex]);
                continue;
            }
            HidJoystick newJoystick = _makeJoystick(record);
            if(newJoystick == null) {
                record.Dispose();
                records.RemoveAt(i);
                continue;
            }
            retval.Add(newJoystick);
        }
        retval.Sort(HidJoystick.Compare);
        return retval;
    }

    private List<HidDevice> _getHIDDeviceRecords() {
        HidUtility.EnsureInitialized();

        // The joystick, gamepad and multi-axis lists are deduplicated in that order, so a logical
        // device listed under several usages survives only in the earliest list.
        var joystickDevices = _getHIDRecordsForUsage(HidUsageClassifier.GenericDesktopPage, (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.Joystick, false);
        var gamepadDevices = _getHIDRecordsForUsage(HidUsageClassifier.GenericDesktopPage, (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.Gamepad, false);
        var multiAxisDevices = _getHIDRecordsForUsage(HidUsageClassifier.GenericDesktopPage, (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.MultiAxisController, false);

        // A composite device can show up under more than one usage,
        // so we need to filter those out here, otherwise we can end up with 2 joysticks
        // for a single device in some cases.
        var seen = new List<DeviceKey>();
        _removeDuplicates(joystickDevices, seen);
        _removeDuplicates(gamepadDevices, seen);
        _removeDuplicates(multiAxisDevices, seen);

        var retval = new List<HidDevice>(joystickDevices.Count + gamepadDevices.Count + multiAxisDevices.Count);
        for(int i = 0; i < joystickDevices.Count; i++) {
            if(joystickDevices[i] == null) continue;
            retval.Add(joystickDevices[i]);
        }
        for(int i = 0; i < gamepadDevices.Count; i++) {
            if(gamepadDevices[i] == null) continue;
            retval.Add(gamepadDevices[i]);
        }
        for(int i = 0; i < multiAxisDevices.Count; i++) {
            if(multiAxisDevices[i] == null) continue;
            retval.Add(multiAxisDevices[i]);
        }
        retval.Sort(HidDevice.Compare);
        return retval;
    }

    private static void _removeDuplicates(List<HidDevice> devices, List<DeviceKey> seen) {
        // Walking backwards lets RemoveAt run without skipping entries; within one list the last
        // copy of a key is the one kept.
        for(int i = devices.Count - 1; i >= 0; i--) {
            if(devices[i] == null) continue;
            if(seen.FindIndex(x => x.DeviceService == devices[i].DeviceService && x.LogicalDeviceIndex == devices[i].LogicalDeviceIndex) < 0) {
                seen.Add(new DeviceKey(devices[i].DeviceService, devices[i].LogicalDeviceIndex));
                continue;
            }
            // already seen, dispose it
            devices[i].Dispose();
            devices.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns an empty list when no service matches; every service handle and the iterator are
    /// released even when a device throws.
    /// </summary>
    private List<HidDevice> _getHIDRecordsForDeviceType(IntPtr matchingDictionary, uint usagePage, uint usage, bool requireLocation) {
        uint deviceIterator = 0;
        var retval = new List<HidDevice>();
        try {
            // Get an iterator to the current system's HID devices. The returned
            // iterator must be released by the IOObjectRelease() function when
            // it is no longer needed.
            IoKitNative.IOServiceGetMatchingServices(0u, matchingDictionary, out deviceIterator);

            // In this case, there is no device of the requested usage.
            if(deviceIterator == 0) return new List<HidDevice>();

            // Iterate through each device and add it to the device list
            uint deviceService;
            // IOIteratorNext returns 0 once the iterator is exhausted, which ends the loop.
            while((deviceService = IoKitNative.IOIteratorNext(deviceIterator)) != 0) {

                // IOKit or even one of the drivers we're using can throw an error here in certain cases so we catch the exception and just
                // skip a device when this occurs.
                try {
                    // An exception from one device is swallowed so the remaining services are
                    // still examined; that device contributes nothing.
                    _addDevicesToList(deviceService, usagePage, usage, requireLocation, retval);
                } catch { }

                // Release the IOKit object
                IoKitNative.IOObjectRelease(deviceService);
            }

            retval.Sort(HidDevice.Compare);
        } finally {
            // Release the IOKit object
            if(deviceIterator != 0) IoKitNative.IOObjectRelease(deviceIterator);
        }
        return retval;
    }

    /// <summary>
    /// Builds a whole-device record (logical index -1) only to inspect it, then creates one logical
    /// device per element whose usage page and usage id both match; the whole-device record is
    /// always disposed, while logical devices added to list are owned by the caller.
    /// </summary>
    private void _addDevicesToList(uint deviceService, uint usagePage, uint usage, bool requireLocation, List<HidDevice> list) {
        if(list == null) list = new List<HidDevice>();
        HidDevice device = HidDevice.Create(deviceService, -1);
        if(device == null) return;
        try {
            // The location and vendor/product checks apply only to devices whose DeviceKind is None.
            if(device.DeviceKind == DeviceKind.None) {
                // A device of kind None without a location is rejected only when requireLocation
                // is set; vendor/product pairs on the ignore list are rejected regardless.
                if(requireLocation && device.LocationId == 0L) return;
                if(HidUtility.IsDeviceIgnored((ushort)device.VendorId, (ushort)device.ProductId)) return;
            }

            var candidates = new List<HidDevice>();
            bool anyHasElements = false;
            for(int i = 0; i < device.ElementCount; i++) {
                HidElement element = device.Elements[i];
                if(element.Usage.UsagePage != usagePage) continue; // ignore other usage pages
                if(element.Usage.UsageId != usage) continue; // ignore usages other than what we're looking for
                var logicalDevice = HidDevice.Create(deviceService, i);
                if(logicalDevice == null) continue;
                candidates.Add(logicalDevice);
                anyHasElements |= logicalDevice.HasElements;
            }
            // For example, if elements 0 and 5 both match but only the logical device at 0 has
            // elements, only that one is kept; if none has elements, all candidates are disposed
            // and nothing is added.
            if(anyHasElements) {
                foreach(var d in candidates) {
                    if(d.HasElements) list.Add(d);
                    else d.Dispose();
                }
            } else {
                foreach(var d in candidates) d.Dispose();
            }
        } finally {
            device.Dispose();
        }
    }

    /// <summary>
    /// Returns null when no joystick can be built; otherwise a DetailedJoystick from a vendor
    /// driver or a generic joystick.
    /// </summary>
    private HidJoystick _makeJoystick(HidDevice device) {

        if(device == null) return null;

        // Get driver config
        bool isNotGenericJoystick = device.PrimaryUsagePage != HidUsageClassifier.GenericDesktopPage || !HidUsageClassifier.GenericDesktop.IsJoystick(device.PrimaryUsageId);
        if(isNotGenericJoystick && !_useCustomDrivers) {
            return null;
        }

        // Try to create a driver
        try {

            if(_useCustomDrivers) {

                // Get driver id
                int driverId = HIDDeviceDriver.FindDriverId(device.VendorId, device.ProductId);
                if(driverId >= 0) {
                    var outputReportHandler = new HidOutputReportHandler(device.WriteOutputReport);
                    // Driver-backed devices run in polling mode; if driver creation fails, the
                    // generic path below switches back to callback mode.
                    device.Mode = HidDevice.DeviceMode.Polling;
                    // Create a driver from the factory
                    HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(ReInput.configVars.updateLoop, device.ConnectionType, 65535, -65535, -1, 4500, device.MaxInputReportSize, device.MaxOutputReportSize, device.WriteOutputReport, outputReportHandler.WriteReport));
                    if(driver != null) {
                        DetailedJoystick j = DetailedJoystick.Create(device, driver, outputReportHandler);
                        // Throwing routes a failed DetailedJoystick creation into the catch below,
                        // so the device falls through to the generic factory.
                        if(j == null) throw new System.Exception();
                        return j;
                    }
                }
                // Reached when no driver id exists or no driver was produced; non-generic devices
                // stop here, generic ones continue to the generic factory.
                if(isNotGenericJoystick) return null;
            }
        } catch { // driver initialization can cause an exception so we need to catch and proceed to the generic joystick
        }

        // The generic joystick path uses callback mode, so any earlier switch to polling is undone
        // here.
        if(device.Mode != HidDevice.DeviceMode.Callback) {
            device.Mode = HidDevice.DeviceMode.Callback;
        }
        return GenericJoystickFactory.TryCreate(device);
    }

    private void _joysticks_set(HidJoystick[] value) {
        // Assigning the same array again leaves the count untouched; any new array resets the
        // count to its length.
        if(_joysticks == value) return;
        _joysticks = value;
        _joystickCount = Joysticks.Length;
    }

    /// <summary>
    /// Finds a joystick by reference, searching only the first _joystickCount entries.
    /// </summary>
    private int _indexOfJoystick(HardwareInputSource instance) {
        if(_joysticks == null) return -1;
        for(int i = 0; i < _joystickCount; i++) {
            if(object.ReferenceEquals(_joysticks[i], instance)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Linear search by LocationId and InstanceGuid, skipping null slots; -1 when the array is null
    /// or nothing matches.
    /// </summary>
    private int _indexOfJoystick(HidJoystick[] joysticks, Guid instanceGuid, long locationId) {
        if(joysticks == null) return -1;
        for(int i = 0; i < joysticks.Length; i++) {
            if(joysticks[i] == null) continue;
            if(joysticks[i].LocationId == locationId && joysticks[i].InstanceGuid == instanceGuid) return i;
        }
        return -1;
    }

    /// <summary>
    /// Disposing first means RefreshJoysticks finds no existing joysticks to reuse, so every device
    /// gets a new instance.
    /// </summary>
    private void ReInit() {
        _disposeAllJoysticks();
        RefreshJoysticks();
    }

    private void _disposeAllJoysticks() {
        for(int i = 0; i < _joystickCount; i++) {
            if(_joysticks[i] == null) continue;
            _joysticks[i].Dispose();
        }
        _joysticks = null;
        _joystickCount = 0;
    }

    /// <summary>
    /// The finalizer passes false, so joysticks are not disposed from the finalizer thread; only
    /// the disposed flag is set.
    /// </summary>
    ~JoystickManager() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
        // Repeated calls are no-ops once the flag is set.
        if(_disposed) return;
        if(disposing) {
            _disposeAllJoysticks();
        }
        _disposed = true;
    }

    /// <summary>
    /// Identifies a logical device by its IOKit service handle and element index, used only for
    /// duplicate detection across usage lists.
    /// </summary>
    private struct DeviceKey {
        public uint DeviceService;
        public int LogicalDeviceIndex;

        public DeviceKey(uint deviceSvc, int logicalDeviceIndex) {
            DeviceService = deviceSvc;
            LogicalDeviceIndex = logicalDeviceIndex;
        }
    }
}
