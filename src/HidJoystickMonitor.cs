/*
 * Watches for joystick, gamepad and multi-axis controller HID devices on macOS through an IOKit
 * HID manager, and passes attach and detach events to a JoystickManager that holds the device list
 * and values. The constructor registers the instance with ObjectInstanceTracker, builds the
 * JoystickManager, then opens the manager. Opening the manager registers static native callbacks
 * whose context is the tracker id, and schedules them on the constructing thread's run loop.
 * Callers read devices through GetDevices and counts, and poll values with RefreshDevices or
 * RefreshIfSynchronous. Dispose closes the manager, releases its CoreFoundation objects and
 * disposes the JoystickManager.
 */
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;
using System;
using System.Runtime.InteropServices;

#pragma warning disable CS0169, CS0649, CS0414, CS1591
/// <summary>
/// Handles HID device detection on MacOS via IOKit.
/// </summary>
internal sealed class HidJoystickMonitor : IDisposable
{
    /// <summary>
    /// Static, so the value passed to the most recently constructed monitor applies to every
    /// instance.
    /// </summary>
    private static bool _updateAsync;

    private bool _running;
    private JoystickManager _joystickManager;
    private bool _useCustomDrivers;

    /// <summary>
    /// Tracker id passed to IOKit as callback context, because the static callbacks need it to find
    /// this instance.
    /// </summary>
    private readonly uint _identifier;

    /// <summary>
    /// Held in fields so the delegates stay reachable while native code keeps the function pointers
    /// made from them.
    /// </summary>
    private DeviceMatchingCallback _matchingCallbackRef;
    private DeviceRemovalCallback _removalCallbackRef;

    private bool _isDisposed;

    public static bool UpdateAsync => _updateAsync;

    public static bool Is64BitProcess => IntPtr.Size == 8;

    /// <summary>
    /// IOHIDManager reference owned by this instance; it is released in DestroyManager.
    /// </summary>
    private IntPtr _managerRef = IntPtr.Zero;
    private IntPtr _runLoop = IntPtr.Zero;

    /// <summary>
    /// Instantiates a HidJoystickMonitor.
    /// </summary>
    public HidJoystickMonitor(bool updateAsync, bool useCustomDrivers, ElementChangedCallback elementChangedCallback,
        AttachedCallback attachedCallback, DetachedCallback detachedCallback)
    {
        // Registration happens before OpenManager because the id becomes the native callback
        // context.
        _identifier = ObjectInstanceTracker.Default.Register(this);
        _useCustomDrivers = useCustomDrivers;
        _updateAsync = updateAsync;

        _joystickManager = new JoystickManager(_useCustomDrivers, elementChangedCallback, attachedCallback, detachedCallback);
        // Called last, after _joystickManager exists, because the native callbacks dereference it.
        OpenManager();
    }


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Unregisters from the tracker only on the explicit Dispose path, but tears down the
    /// JoystickManager and the IOKit objects on both paths. Later calls return at once.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;

        if (disposing)
        {
            ObjectInstanceTracker.Default.Unregister(_identifier);
        }

        if (_joystickManager != null)
        {
            _joystickManager.Dispose();
            _joystickManager = null;
        }

        DestroyManager();
        _isDisposed = true;
    }

    ~HidJoystickMonitor()
    {
        Dispose(false);
    }

    #region Devices

    public int RefreshAndGetCount()
    {
        _joystickManager.RefreshJoysticks();
        return GetDeviceCount();
    }

    public int GetDeviceCount()
    {
        // Returns 0 after Dispose has cleared the manager.
        if (_joystickManager == null) return 0;
        return _joystickManager.JoystickCount;
    }

    public HidJoystick[] GetDevices()
    {
        // A null list becomes an empty array so callers can iterate without a null check.
        return _joystickManager.Joysticks ?? new HidJoystick[0];
    }

    public void RefreshIfSynchronous()
    {
        // In async mode this is a no-op and values are not updated here.
        if (!UpdateAsync)
            RefreshDevices();
    }

    public void RefreshDevices()
    {
        _joystickManager.UpdateAllJoystickValues();
    }

    private void OpenManager()
    {
        // Returns early if already open, so a second call does not create a second manager.
        if (_running)
            return;

        _managerRef = IOHidNative.IOHIDManagerCreate(CoreFoundationNative.kCFAllocatorDefault, 0);
        // The array uses CFType callbacks and so retains each dictionary added to it. This is why
        // each dictionary is released right after it is appended.
        var matchingDictionaries = CoreFoundationNative.CFArrayCreateMutable(CoreFoundationNative.kCFAllocatorDefault, 0, CoreFoundationNative.kCFTypeArrayCallBacks);
        if (matchingDictionaries != IntPtr.Zero)
        {
            // A dictionary that fails to build is logged and skipped, and the other usages are
            // still added.
            IntPtr joystickDictionaryRef = CreateDeviceMatchingDictionary(HidUsageClassifier.GenericDesktopPage, (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.Joystick);
            if (joystickDictionaryRef != IntPtr.Zero)
            {
                CoreFoundationNative.CFArrayAppendValue(matchingDictionaries, joystickDictionaryRef);
                CoreFoundationNative.CFRelease(joystickDictionaryRef);
            }
            else
            {
                Logger.LogError("Failed to create joystick dictionary.");
            }

            IntPtr gamepadDictionaryRef = CreateDeviceMatchingDictionary(HidUsageClassifier.GenericDesktopPage, (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.Gamepad);
            if (gamepadDictionaryRef != IntPtr.Zero)
            {
                CoreFoundationNative.CFArrayAppendValue(matchingDictionaries, gamepadDictionaryRef);
                CoreFoundationNative.CFRelease(gamepadDictionaryRef);
            }
            else
            {
                Logger.LogError("Failed to create gamepad dictionary.");
            }

            IntPtr multiDictionaryRef = CreateDeviceMatchingDictionary(HidUsageClassifier.GenericDesktopPage, (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.MultiAxisController);
            if (multiDictionaryRef != IntPtr.Zero)
            {
                CoreFoundationNative.CFArrayAppendValue(matchingDictionaries, multiDictionaryRef);
                CoreFoundationNative.CFRelease(multiDictionaryRef);
            }
            else
            {
                Logger.LogError("Failed to create multi-axis controller dictionary.");
            }

            GC.KeepAlive(multiDictionaryRef);
        }
        else
        {
            Logger.LogError("Failed to create array.");
        }

        // Hands the matching set to the manager, then drops this method's own reference to the
        // array.
        IOHidNative.IOHIDManagerSetDeviceMatchingMultiple(_managerRef, matchingDictionaries);
        GC.KeepAlive(matchingDictionaries);
        CoreFoundationNative.CFRelease(matchingDictionaries);

        // Stored before their function pointers are taken so the delegates outlive this method.
        _matchingCallbackRef = HidJoystickMonitor.OnDeviceMatchingCallback;
        _removalCallbackRef = OnDeviceRemovalCallback;

        IOHidNative.IOHIDManagerRegisterDeviceMatchingCallback(_managerRef,
            Marshal.GetFunctionPointerForDelegate(_matchingCallbackRef), new IntPtr(_identifier));
        IOHidNative.IOHIDManagerRegisterDeviceRemovalCallback(_managerRef,
            Marshal.GetFunctionPointerForDelegate(_removalCallbackRef), new IntPtr(_identifier));

        // The run loop from CFRunLoopGetCurrent is not owned by the caller, so it is retained here
        // and released in DestroyManager. Callbacks arrive on the constructing thread's run loop.
        _runLoop = CoreFoundationNative.CFRetain(CoreFoundationNative.CFRunLoopGetCurrent());

        IOHidNative.IOHIDManagerScheduleWithRunLoop(_managerRef, _runLoop, CoreFoundationNative.kCFRunLoopCommonModes);
        // Opened only after the callbacks and the run loop are in place.
        IOHidNative.IOHIDManagerOpen(_managerRef, 0);

        _running = true;
    }

    private void DestroyManager()
    {
        // Without an open manager there is nothing to release.
        if (!_running)
            return;

        // Closes the manager, clears both callbacks, then unschedules it, in the reverse order of
        // OpenManager.
        IOHidNative.IOHIDManagerClose(_managerRef, 0);
        IOHidNative.IOHIDManagerRegisterDeviceMatchingCallback(_managerRef, IntPtr.Zero, IntPtr.Zero);
        IOHidNative.IOHIDManagerRegisterDeviceRemovalCallback(_managerRef, IntPtr.Zero, IntPtr.Zero);
        IOHidNative.IOHIDManagerUnscheduleFromRunLoop(_managerRef, _runLoop, CoreFoundationNative.kCFRunLoopCommonModes);

        CoreFoundationNative.CFRelease(_runLoop);
        CoreFoundationNative.CFRelease(_managerRef);

        _managerRef = IntPtr.Zero;

        _running = false;
    }

    /// <summary>
    /// Static so native code can call it. The device reference and result are ignored, and only the
    /// attached notification is raised.
    /// </summary>
    [MonoPInvokeCallback(typeof(DeviceMatchingCallback))]
    private static void OnDeviceMatchingCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef)
    {
        HidJoystickMonitor monitor;
        // An id that no longer resolves to an instance is ignored.
        if (ObjectInstanceTracker.Default.TryGetInstance<HidJoystickMonitor>((uint)inContext.ToInt32(), out monitor))
        {
            monitor._joystickManager.InvokeJoystickAttached();
        }
    }

    [MonoPInvokeCallback(typeof(DeviceRemovalCallback))]
    private static void OnDeviceRemovalCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef)
    {
        HidJoystickMonitor monitor;
        if (ObjectInstanceTracker.Default.TryGetInstance<HidJoystickMonitor>((uint)inContext.ToInt32(), out monitor))
        {
            monitor._joystickManager.InvokeJoystickDetached();
        }
    }

    /// <summary>
    /// Builds a matching dictionary with a usage page key and a usage key. A usage page of 0 leaves
    /// it empty, and a usage of 0 sets only the page. For example, GenericDesktopPage with Joystick
    /// sets both keys. The caller owns the result, which may be zero.
    /// </summary>
    private IntPtr CreateDeviceMatchingDictionary(uint inUsagePage, uint inUsage)
    {
        IntPtr dictionary = CoreFoundationNative.CFDictionaryCreateMutable(CoreFoundationNative.kCFAllocatorDefault, 0,
            CoreFoundationNative.kCFTypeDictionaryKeyCallBacks, CoreFoundationNative.kCFTypeDictionaryValueCallBacks);

        // Pinned so the addresses passed to CFNumberCreate stay fixed while it reads the values.
        GCHandle pinnedUsagePage = GCHandle.Alloc(inUsagePage, GCHandleType.Pinned);
        GCHandle pinnedUsage = GCHandle.Alloc(inUsage, GCHandleType.Pinned);
        IntPtr rawUsagePage = pinnedUsagePage.AddrOfPinnedObject();
        IntPtr rawUsage = pinnedUsage.AddrOfPinnedObject();

        if (dictionary != IntPtr.Zero)
        {
            if (inUsagePage > 0)
            {
                IntPtr usagePageRef =
                    CoreFoundationNative.CFNumberCreate(CoreFoundationNative.kCFAllocatorDefault, 9, rawUsagePage);
                if (usagePageRef != IntPtr.Zero)
                {
                    CoreFoundationNative.CFDictionarySetValue(dictionary, (IntPtr)HidPropertyKeys.DeviceUsagePage,
                        usagePageRef);
                    // The dictionary retains the value through its CFType callbacks, so this
                    // reference can be dropped.
                    CoreFoundationNative.CFRelease(usagePageRef);

                    if (inUsage > 0)
                    {
                        IntPtr usageRef = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.kCFAllocatorDefault, 9, rawUsage);
                        if (usageRef != IntPtr.Zero)
                        {
                            CoreFoundationNative.CFDictionarySetValue(dictionary, (IntPtr)HidPropertyKeys.DeviceUsage, usageRef);
                            CoreFoundationNative.CFRelease(usageRef);
                        }
                        else
                        {
                            Logger.LogError("CFNumberCreate(usage) failed.");
                        }
                    }
                }
                else
                {
                    Logger.LogError("CFNumberCreate(usage page) failed.");
                }
            }
        }
        else
        {
            Logger.LogError("CFDictionaryCreateMutable failed.");
        }

        // The handles are freed only after every CFNumberCreate call that reads through them.
        pinnedUsagePage.Free();
        pinnedUsage.Free();
        GC.KeepAlive(rawUsagePage);
        GC.KeepAlive(rawUsage);

        return dictionary;
    }

    /// <summary>
    /// Cdecl matches the C signature that IOKit uses for these callbacks.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeviceMatchingCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeviceRemovalCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);
    #endregion
}
#pragma warning restore CS0169, CS0649, CS0414, CS1591
