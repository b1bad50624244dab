/*
 * Wraps a native IOKit HID queue for one device so that element value changes can be collected and
 * read back. Create builds the queue, and QueueElement or EnqueueElements picks which elements
 * feed it. SetValueCallback should be called before ScheduleOnRunLoop, which registers a static
 * native callback, attaches the queue to a run loop and starts it. When values arrive,
 * ValueAvailableCallback finds this object through its tracker ID and calls the managed callback,
 * which drains values with TryReadValue. Dispose stops the queue, releases the native references
 * and unregisters the ID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Rewired.Utils.Attributes;

internal sealed class HidQueue : IDisposable {

    // HID queue ref
    IntPtr _hidQueueRef;

    // Run loop
    IntPtr _runLoop;
    bool _isRunning;
    /// <summary>
    /// Set through SetValueCallback and invoked from ValueAvailableCallback with this queue as the
    /// argument.
    /// </summary>
    Action<HidQueue> _callback;

    // Instance ID
    readonly uint _instanceId;

    // Callback
    HidValueAvailableCallback _valueAvailableCallback;

    /// <summary>
    /// Makes later Dispose calls return at once, so native references are released at most once.
    /// </summary>
    bool _isDisposed;

    public bool IsRunning { get { return _isRunning; } }

    HidQueue(IntPtr hidDeviceRef, uint size) {
        // Registering first yields the ID that is later handed to native code as callback context,
        // so the static callback can locate this instance.
        _instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);
        try {
            if(hidDeviceRef == IntPtr.Zero) throw new ArgumentNullException("hidDeviceRef");
            _hidQueueRef = IOHidNative.IOHIDQueueCreate(CoreFoundationNative.kCFAllocatorDefault, hidDeviceRef, (NativeIntValue)(int)size, 0);
            // A zero reference skips queue initialisation, leaving an object with no native queue
            // rather than throwing.
            if(_hidQueueRef != IntPtr.Zero) IOHidNative.InitializeQueue(hidDeviceRef, _hidQueueRef);
        } catch {
            Rewired.Logger.LogWarning("Error creating HID queue!");
            // Releases anything already created and removes the tracker entry before the exception
            // is rethrown; Create turns that exception into null.
            Dispose();
            throw;
        }
    }

    public void QueueElement(HidElement element) {
        if(element == null) return;
        if(element.ElementRef == IntPtr.Zero) return;
        try {
            // Errors are swallowed per element, so one element that cannot be added does not stop
            // the rest of a list.
            IOHidNative.IOHIDQueueAddElement(_hidQueueRef, element.ElementRef);
        } catch {
        }
    }

    public void EnqueueElements(List<HidElement> elements) {
        EnqueueElements(elements, false);
    }

    public void EnqueueElements(List<HidElement> elements, bool addChildren) {
        if(elements == null) return;
        for(int i = 0; i < elements.Count; i++) {
            HidElement element = elements[i];
            QueueElement(element);
            // Children go through the two-argument overload with addChildren false, so only direct
            // children are added, not grandchildren.
            if(addChildren) EnqueueElements(element.Children);
        }
    }

    public void SetValueCallback(Action<HidQueue> f) {
        _callback = f;
    }

    public void ScheduleOnCurrentThread() {
        try {
            ScheduleOnRunLoop(CoreFoundationNative.CFRunLoopGetCurrent());
        } catch {
        }
    }

    public void ScheduleOnRunLoop(IntPtr runLoop) {
        if(_isRunning) return; // Already running
        try {
            // Retaining keeps the run loop alive while the queue is scheduled;
            // UnscheduleFromRunLoop releases it.
            _runLoop = CoreFoundationNative.CFRetain(runLoop);
        } catch {
            return;
        }
        // The delegate is kept in a field so it is not garbage collected while native code still
        // holds the function pointer made from it.
        if(_valueAvailableCallback == null) _valueAvailableCallback = ValueAvailableCallback;
        try {
            // The instance ID travels as the context pointer, and ValueAvailableCallback converts
            // it back with ToInt32.
            IOHidNative.IOHIDQueueRegisterValueAvailableCallback(_hidQueueRef, Marshal.GetFunctionPointerForDelegate(_valueAvailableCallback), new IntPtr((int)_instanceId));
            IOHidNative.IOHIDQueueScheduleWithRunLoop(_hidQueueRef, _runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);
            IOHidNative.IOHIDQueueStart(_hidQueueRef);
        } catch {
            if(_runLoop != IntPtr.Zero) {
                CoreFoundationNative.CFRelease(_runLoop);
            }
            return;
        }
        // Set only after all three native calls succeed, so a failed attempt can be retried.
        _isRunning = true;
    }

    public void UnscheduleFromRunLoop() {
        if(!_isRunning) return; // Already stopped
        try {
            IOHidNative.IOHIDQueueUnscheduleFromRunLoop(_hidQueueRef, _runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);
            IOHidNative.IOHIDQueueStop(_hidQueueRef);
            CoreFoundationNative.CFRelease(_runLoop);
        } catch { }
        _runLoop = IntPtr.Zero;
        _isRunning = false;
    }

    public bool TryReadValue(ref HidValueHandle valueHandle) {
        IntPtr valueRef;
        try {
            // A zero timeout makes this non-blocking; a zero reference means the queue is empty,
            // so callers loop until false.
            valueRef = IOHidNative.IOHIDQueueCopyNextValueWithTimeout(_hidQueueRef, 0.0);
        } catch {
            return false;
        }
        if(valueRef == IntPtr.Zero) return false;
        // The copied value reference is handed to the handle, which takes it over.
        valueHandle.Attach(valueRef);
        return true;
    }

    [MonoPInvokeCallback(typeof(HidValueAvailableCallback))]
    static void ValueAvailableCallback(IntPtr context, int result, IntPtr sender) {
        HidQueue queue;
        // If the queue was disposed and unregistered, the lookup fails and the notification is
        // ignored.
        if(!Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidQueue>((uint)context.ToInt32(), out queue)) return; // the queue may have been released
        queue._callback(queue);
    }

    ~HidQueue() {
        Dispose(false);
    }
        
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// From the finalizer (disposing false) only the flag is set; native references are released
    /// only through Dispose().
    /// </summary>
    private void Dispose(bool disposing) {
        if(_isDisposed) return;
        if(disposing) {
            UnscheduleFromRunLoop();
            if(_hidQueueRef != IntPtr.Zero) CoreFoundationNative.CFRelease(_hidQueueRef);
            _hidQueueRef = IntPtr.Zero;
            Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(_instanceId); // make sure we're removed from the registry
        }
        _isDisposed = true;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void HidValueAvailableCallback(IntPtr context, int result, IntPtr sender);

    public static HidQueue Create(IntPtr hidDeviceRef, uint size) {
        // Returns null instead of throwing, for a zero device reference and for any constructor
        // failure.
        if(hidDeviceRef == IntPtr.Zero) return null;
        HidQueue queue;
        try {
            queue = new HidQueue(hidDeviceRef, size);
        } catch {
            queue = null;
        }
        return queue;
    }
}
