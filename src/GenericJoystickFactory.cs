/*
 * Wraps a HID device as a generic joystick: at construction it walks the HID element tree into
 * stick sources (axes and hats) and a button list, then subscribes to the device's value queue.
 * Each queued value is matched to an element by cookie, scaled, and forwarded by stick, item or
 * button index to the IJoystickSource given through SetElementChangedDelegate. Force feedback is
 * probed separately and wrapped as a vibration or constant-force device. TryCreate is the only way
 * to build an instance, and it returns null instead of throwing. Dispose unsubscribes from the
 * device and drops the element lists.
 */
using System;
using System.Collections.Generic;
using Rewired;

internal sealed class GenericJoystickFactory : HidJoystick, IDisposable, IHidDevice, HardwareInputSource {

    #region Fields

    /// <summary>
    /// One entry per HID collection that yielded at least one axis or hat; the list position is the
    /// stick index passed to deviceSource.
    /// </summary>
    private List<HidReportElements> hidStickSources;
    /// <summary>
    /// Button elements from every collection of the chosen logical device, sorted by usage so a
    /// button's list index matches its usage order.
    /// </summary>
    private List<HidElement> buttonElements;
    /// <summary>
    /// One single-element list per top-level Joystick, Gamepad or MultiAxisController element; the
    /// device's LogicalDeviceIndex picks which one is parsed.
    /// </summary>
    private List<List<HidElement>> hidStickGroups;
    /// <summary>
    /// Receiver of all value changes; it is dereferenced without a null check, so
    /// SetElementChangedDelegate must run before input arrives or UpdateValueOfAllElements is
    /// called.
    /// </summary>
    private IJoystickSource deviceSource;
    /// <summary>
    /// Null when the device has no usable force feedback.
    /// </summary>
    private ForceFeedbackBase ffDevice;
    private bool isDisposed;

    #endregion

    #region Constructors

    private GenericJoystickFactory(HidDevice hidDevice)
        : base(hidDevice) {

        // Any failure while parsing elements disposes the partly built object and rethrows, which
        // TryCreate then swallows.
        try {
            this.buttonElements = new List<HidElement>();
            this.hidStickSources = new List<HidReportElements>();
            this.hidStickGroups = new List<List<HidElement>>();

            // Groups must exist before sources, because the logical device index selects one group
            // to parse.
            this.getHIDStickGroups();
            int stickGroupCount = hidStickGroups.Count;
            // Reached only when the device has elements but none of them is a top-level
            // joystick-type usage; an empty element list still yields one empty group.
            if(stickGroupCount == 0) throw new Exception();
            if(this.hidDevice.LogicalDeviceIndex >= stickGroupCount) throw new ArgumentOutOfRangeException("logicalDeviceNumber");
            this.getHIDStickSources(hidStickGroups[this.hidDevice.LogicalDeviceIndex]);
            // Sorting happens after all recursion finishes, so button indices are stable across
            // nested collections.
            buttonElements.Sort(HidElement.CompareByUsage);

            // The queue is configured before the handler is attached, so only stick and button
            // elements produce callbacks.
            this.hidDevice.SetQueuedElements(makeQueuedElements());
            this.hidDevice.InputValueReceived += onHIDElementChanged;
        } catch {
            Logger.LogWarning("Error creating HID joystick!");
            this.Dispose();
            throw;
        }

        // Force-feedback setup sits outside the try block, so its failures never abort
        // construction.
        this.deviceSource = null;
        this.getFFDevice();
    }

    #endregion

    #region Public Properties

    public int LogicalDeviceCount {
        get { return hidStickGroups.Count; }
    }

    public List<HidElement> ButtonElements {
        get { return buttonElements; }
    }

    public int CollectionCount {
        get {
            return hidStickSources.Count;
        }
    }

    /// <summary>
    /// Returns null for an out-of-range index instead of throwing.
    /// </summary>
    public HidReportElements GetCollection(int index) {
        if(index >= 0 && index < hidStickSources.Count) {
            return hidStickSources[index];
        }
        return null;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Intentionally empty here; input is delivered through the InputValueReceived handler instead.
    /// </summary>
    public void OnInputReport(HidQueue queue) {
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Scans only the top-level element list, not children, so a joystick collection nested inside
    /// another collection is not found.
    /// </summary>
    private void getHIDStickGroups() {
        List<HidElement> elements = this.hidDevice.Elements;
        // An empty device still gets one empty group; it parses to no sources and no buttons, so
        // IsConnected is false and TryCreate discards it.
        if(elements.Count == 0) {
            this.hidStickGroups.Add(elements);
            return;
        }
        for(int i = 0; i < elements.Count; i++) {
            HidElement e = elements[i];
            uint usagePage = e.Usage.UsagePage;
            uint usage = e.Usage.UsageId;
            if(usagePage != HidUsageClassifier.GenericDesktopPage) continue;
            switch(usage) {
                case (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.Joystick:
                case (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.Gamepad:
                case (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.MultiAxisController:
                    List<HidElement> list = new List<HidElement>();
                    list.Add(e);
                    this.hidStickGroups.Add(list);
                    break;
            }
        }
    }

    /// <summary>
    /// Recursive: each call builds its own HidReportElements, so every collection level with
    /// accepted leaves becomes a separate stick, and children's sticks are added before their
    /// parent's.
    /// </summary>
    private void getHIDStickSources(List<HidElement> elements) {
        HidReportElements source = new HidReportElements();
        bool hasElements = false;
        for(int i = 0; i < elements.Count; i++) {
            HidElement e = elements[i];
            uint usagePage = e.Usage.UsagePage;
            uint usage = e.Usage.UsageId;
            List<HidElement> children = e.Children;
            // Elements with children are treated as collections and never offered to TryAddElement
            // themselves.
            if(children.Count > 0) {
                getHIDStickSources(children);
                continue;
            }
            // Pointer usages are skipped so they become neither axes nor buttons.
            if(usagePage == HidUsageClassifier.GenericDesktopPage && usage == (uint)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.Pointer) continue;
            // TryAddElement has first claim on a leaf; only leaves it rejects are tested as
            // buttons, and leaves that are neither are dropped.
            if(source.TryAddElement(e)) {
                hasElements = true;
                continue;
            }
            if(HidUsageClassifier.IsButtonUsage((ushort)usagePage, (ushort)usage)) {
                buttonElements.Add(e);
            }
        }
        if(hasElements) hidStickSources.Add(source);
    }

    /// <summary>
    /// Probes the device service for force feedback and stores a wrapper in ffDevice; every
    /// failure, including exceptions, leaves ffDevice null.
    /// </summary>
    private void getFFDevice() {
        IntPtr device = IntPtr.Zero;
        bool error = false;
        try {
            // The ForceFeedback framework returns FF_OK on success, so FF_OK here means the device
            // supports force feedback.
            if(ForceFeedbackNative.FFIsForceFeedback(hidDevice.DeviceService) == FFResult.Ok) {
                DeviceCapabilities capabilities;
                if(ForceFeedbackNative.FFCreateDevice(hidDevice.DeviceService, ref device) != FFResult.Ok) {
                    error = true;
                } else {
                    if(device == IntPtr.Zero) throw new Exception("ffDeviceRef was null!");
                    if(ForceFeedbackNative.FFDeviceGetForceFeedbackCapabilities(device, out capabilities) != FFResult.Ok) {
                        error = true;
                    } else {
                        // The Xbox 360 driver classes get a vibration device driven through
                        // escapes; any other force-feedback device gets a constant-force effect.
                        if(IoKitNative.IOObjectConformsTo(hidDevice.DeviceService, "Xbox360ControllerClass") ||
                            IoKitNative.IOObjectConformsTo(hidDevice.DeviceService, "Wireless360Controller")) {
                            // For example, a driver reporting zero elements gets no wrapper,
                            // ffDevice stays null, error is set below, and the raw device is
                            // released.
                            if(capabilities.ElementCount == 0) {
                                Logger.LogWarning("Detected a force-feedback capable XBox-compatible gamepad with an invalid motor count. Vibration will be disabled. Make you have installed the latest version of 360Controller driver.");
                            } else {
                                ffDevice = new ControllerVibration(device, capabilities);
                            }
                        } else {
                            ffDevice = new ForceFeedbackDevice(device, capabilities);
                        }
                        if(ffDevice == null) error = true;
                    }
                }
            }
        } catch(Exception) { error = true; }

        if(error) {
            // A built wrapper already holds the device handle, so it is disposed instead of
            // releasing the handle separately.
            if(this.ffDevice != null) {
                this.ffDevice.Dispose();
                this.ffDevice = null;
                return;
            }
            if(device != IntPtr.Zero) {
                try { ForceFeedbackNative.FFReleaseDevice(device); } catch { } finally {
                    device = IntPtr.Zero;
                }
            }
        }
    }

    /// <summary>
    /// Maps the element's logical range onto -65536..65536, or onto 0..65536 when positiveOnly.
    /// Example: MinValue 0, MaxValue 255, value 255 gives 255*131072/255 - 65536 = 65536; value 0
    /// gives -65536.
    /// </summary>
    private int convertAxis(HidElement element, int value, bool positiveOnly) {
        // Wrapping comes first so a raw report value is read in the element's signed range before
        // scaling.
        value = element.WrapNegative(value);
        int max = 65536;
        int min = positiveOnly ? 0 : -65536;
        long dif = (element.MaxValue - element.MinValue);
        return (int)((value - element.MinValue) * (max - min) / dif) + min;
    }

    /// <summary>
    /// Splits 36000 evenly over the hat's positions. Example: MinValue 0, MaxValue 7 gives 36000/8
    /// = 4500 per step, so value 2 returns 9000; any value outside 0..7 returns -1.
    /// </summary>
    private int convertPOV(HidElement element, int value) {
        int maxValue = (int)element.MaxValue;
        int minValue = (int)element.MinValue;
        if(value < minValue || value > maxValue) return -1; // neutral
        // The division happens before the multiplication, so with a position count that does not
        // divide 36000 the step size is truncated.
        return 36000 / ((maxValue - minValue) + 1) * (value - minValue);
    }

    /// <summary>
    /// Linear search across all sticks by cookie; the first stick whose X axis matches wins.
    /// </summary>
    private bool getXAxisElementWithValues(out int sourceIndex, out HidElement element, uint cookie) {
        sourceIndex = 0;
        element = null;
        for(int i = 0; i < hidStickSources.Count; i++) {
            HidElement e = hidStickSources[i].XAxis;
            if(e != null && e.Cookie == cookie) {
                sourceIndex = i;
                element = e;
                return true;
            }
        }
        return false;
    }

    private bool getYAxisElementWithValues(out int sourceIndex, out HidElement element, uint cookie) {
        sourceIndex = 0;
        element = null;
        for(int i = 0; i < hidStickSources.Count; i++) {
            HidElement e = hidStickSources[i].YAxis;
            if(e != null && e.Cookie == cookie) {
                sourceIndex = i;
                element = e;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns both the stick index and the element's position among that stick's other axes, which
    /// together address the axis for deviceSource.
    /// </summary>
    private bool getOtherAxisElementWithValues(out int sourceIndex, out int itemIndex, out HidElement element, uint cookie) {
        sourceIndex = 0;
        itemIndex = 0;
        element = null;
        for(int i = 0; i < hidStickSources.Count; i++) {
            HidReportElements s = hidStickSources[i];
            for(int j = 0; j < s.OtherElementCount; j++) {
                HidElement e = s.GetOtherElement(j);
                if(e != null && e.Cookie == cookie) {
                    sourceIndex = i;
                    itemIndex = j;
                    element = e;
                    return true;
                }
            }
        }
        return false;
    }

    private bool getPOVElementWithValues(out int sourceIndex, out int itemIndex, out HidElement element, uint cookie) {
        sourceIndex = 0;
        itemIndex = 0;
        element = null;
        for(int i = 0; i < hidStickSources.Count; i++) {
            HidReportElements s = hidStickSources[i];
            for(int j = 0; j < s.PovElementCount; j++) {
                HidElement e = s.GetPovElement(j);
                if(e != null && e.Cookie == cookie) {
                    sourceIndex = i;
                    itemIndex = j;
                    element = e;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Stick elements come first and leftover button elements last; together they are every element
    /// the queue will report.
    /// </summary>
    private List<HidElement> makeQueuedElements() {
        List<HidElement> queuedElements = new List<HidElement>();
        for(int i = 0; i < hidStickSources.Count; i++) {
            queuedElements.AddRange(hidStickSources[i].GetAllElements());
        }
        queuedElements.AddRange(buttonElements); // leftovers should be manually handled buttons
        return queuedElements;
    }

    /// <summary>
    /// Builds a multi-line diagnostic string of stick and button layout, showing usages in both
    /// decimal and hexadecimal.
    /// </summary>
    private string DescribeElements() {
        string text = hidDevice != null ? hidDevice.GetInfoString() : string.Empty;
        text += "Stick Count = " + CollectionCount + "\n";
        for(int i = 0; i < hidStickSources.Count; i++) {
            text += "Stick " + i + ":\n";
            text += hidStickSources[i].DescribeElements();
        }
        text += "Button Count = " + ButtonCount + "\n";
        for(int i = 0; i < buttonElements.Count; i++) {
            HidElement e = buttonElements[i];
            text += "Button " + i +
                "\n    usagePage = " + e.Usage.UsagePage + " (0x" + e.Usage.UsagePage.ToString("x") +
                ")\n    usage = " + e.Usage.UsageId + " (0x" + e.Usage.UsageId.ToString("x") +
                ")\n    cookie = " + e.Cookie + "\n";
        }
        return text;
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Connected only while the base device is connected, this object is not disposed, and at least
    /// one stick has elements or at least one non-null button exists.
    /// </summary>
    public override bool IsConnected {
        get {
            if(!base.IsConnected) return false;
            if(isDisposed) return false;
            // The null checks cover the state after Dispose(true), which sets these lists to null.
            if(hidStickSources != null) {
                for(int i = 0; i < hidStickSources.Count; i++) {
                    if(hidStickSources[i] == null) continue;
                    if(hidStickSources[i].HasElements) return true;
                }
            }
            if(buttonElements == null) return false;
            for(int i = 0; i < buttonElements.Count; i++) {
                if(buttonElements[i] == null) continue;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Beyond the base comparison, two joysticks match only if both are this type and parsed to the
    /// same number of sticks.
    /// </summary>
    public override bool Matches(HidJoystick other, bool strict) {
        if(!base.Matches(other, strict)) return false;
        GenericJoystickFactory otherJoystick = other as GenericJoystickFactory;
        if(otherJoystick == null) return false;
        if(this.CollectionCount != otherJoystick.CollectionCount) return false;
        return true;
    }

    public override void SetElementChangedDelegate(IJoystickSource target) {
        this.deviceSource = target;
    }

    /// <summary>
    /// Polls every element's current value and pushes it to deviceSource; axes and hats are scaled
    /// as in the queue handler, while button values are passed through unconverted.
    /// </summary>
    public override void UpdateValueOfAllElements() {
        for(int i = 0; i < buttonElements.Count; i++) {
            int value = hidDevice.GetElementValue(buttonElements[i]);
            deviceSource.ElementValueChanged_Button(this, i, value);
        }
        for(int i = 0; i < hidStickSources.Count; i++) {
            HidReportElements s = hidStickSources[i];
            if(s.XAxis != null) {
                HidElement xAxis = s.XAxis;
                deviceSource.ElementValueChanged_XAxis(this, i, convertAxis(xAxis, hidDevice.GetElementValue(xAxis), false));
            }
            if(s.YAxis != null) {
                HidElement yAxis = s.YAxis;
                deviceSource.ElementValueChanged_YAxis(this, i, convertAxis(yAxis, hidDevice.GetElementValue(yAxis), false));
            }
            for(int j = 0; j < s.OtherElementCount; j++) {
                HidElement otherAxis = s.GetOtherElement(j);
                deviceSource.ElementValueChanged_OtherAxis(this, i, j, convertAxis(otherAxis, hidDevice.GetElementValue(otherAxis), false));
            }
            for(int j = 0; j < s.PovElementCount; j++) {
                HidElement pov = s.GetPovElement(j);
                deviceSource.ElementValueChanged_Pov(this, i, j, convertPOV(pov, hidDevice.GetElementValue(pov)));
            }
        }
    }

    /// <summary>
    /// Elements flagged IsSpecialUsage are the ones the queue handler scales to 0..65536 instead of
    /// reporting as 0 or 1.
    /// </summary>
    public override bool IsButtonPressureSensitive(int index) {
        if(index < 0 || index >= ButtonCount) return false;
        return ButtonElements[index].IsSpecialUsage;
    }

    /// <summary>
    /// Force-feedback effects are updated once per input update, after the base update.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        if(ffDevice != null) ffDevice.Update();
    }

    public override JoystickKind Kind {
        get { return JoystickKind.Generic; }
    }

    public override Rewired.InputSource InputSourceType { get { return (Rewired.InputSource)3; } }

    public override int ButtonCount { get { return buttonElements.Count; } }

    public override int AxisCount {
        get {
            int count = 0;
            for(int i = 0; i < CollectionCount; i++) {
                HidReportElements s = hidStickSources[i];
                if(s == null) continue;
                count += s.AxisCount;
            }
            return count;
        }
    }

    public override int HatCount {
        get {
            int count = 0;
            for(int i = 0; i < CollectionCount; i++) {
                HidReportElements s = hidStickSources[i];
                if(s == null) continue;
                count += s.PovElementCount;
            }
            return count;
        }
    }

    /// <summary>
    /// Reports the wrapper's Capacity, or 0 when no force-feedback device was created.
    /// </summary>
    public override int VibrationMotorCount {
        get { return ffDevice == null ? 0 : ffDevice.Capacity; }
    }

    /// <summary>
    /// True only when the wrapper implements IVibrationDevice; SetVibration and StopVibration are
    /// no-ops otherwise.
    /// </summary>
    public override bool HasVibration {
        get {
            return ffDevice is IVibrationDevice;
        }
    }

    public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherEffects) {
        if(!this.HasVibration) return;
        (ffDevice as IVibrationDevice).SetVibration(motorIndex, motorLevel, stopOtherEffects);
    }

    public override void StopVibration() {
        if(!this.HasVibration) return;
        (ffDevice as IVibrationDevice).StopVibration();
    }

    /// <summary>
    /// Drains the queue and dispatches each value by cookie, trying X axes, then Y axes, other
    /// axes, hats and finally buttons; a cookie matching none is ignored.
    /// </summary>
    private void onHIDElementChanged(HidQueue queue) {
        if(queue == null) {
            return;
        }

        HidValueHandle valueHandle = default(HidValueHandle);
        while(queue.TryReadValue(ref valueHandle)) {
            uint cookie = valueHandle.Cookie;
            int value = valueHandle.IntegerValue;

            int stickindex;
            HidElement element;
            int itemIndex;

            if(this.getXAxisElementWithValues(out stickindex, out element, cookie)) {
                deviceSource.ElementValueChanged_XAxis(this, stickindex, convertAxis(element, value, false));
            } else if(this.getYAxisElementWithValues(out stickindex, out element, cookie)) {
                deviceSource.ElementValueChanged_YAxis(this, stickindex, convertAxis(element, value, false));
            } else if(this.getOtherAxisElementWithValues(out stickindex, out itemIndex, out element, cookie)) {
                deviceSource.ElementValueChanged_OtherAxis(this, stickindex, itemIndex, convertAxis(element, value, false));
            } else if(this.getPOVElementWithValues(out stickindex, out itemIndex, out element, cookie)) {
                deviceSource.ElementValueChanged_Pov(this, stickindex, itemIndex, convertPOV(element, value));
            } else {
                bool found = false;
                HidElement he = null;
                int i;
                for(i = 0; i < buttonElements.Count; i++) {
                    he = buttonElements[i];
                    if(cookie != he.Cookie) continue;
                    found = true;
                    break;
                }
                if(found) {
                    if(he.IsSpecialUsage) {
                        deviceSource.ElementValueChanged_Button(this, i, convertAxis(he, value, true));
                    } else {
                        // Digital buttons are reduced to 1 for any positive value and 0 otherwise.
                        deviceSource.ElementValueChanged_Button(this, i, value > 0 ? 1 : 0);
                    }
                }
            }

            // Every handle read is released, whether or not its cookie matched an element.
            valueHandle.Release();
        }
    }

    /// <summary>
    /// Returns null for a null device, a constructor exception, or a joystick with no usable
    /// elements, disposing the last case before discarding it.
    /// </summary>
    public static GenericJoystickFactory TryCreate(HidDevice hidDevice) {
        if(hidDevice == null) return null;
        try {
            GenericJoystickFactory joystick = new GenericJoystickFactory(hidDevice);
            if(!joystick.IsConnected) {
                joystick.Dispose();
                return null;
            }
            return joystick;
        } catch { }
        return null;
    }

    #endregion

    #region Descructor

    /// <summary>
    /// The finalizer path only marks the object disposed and calls the base; it does not touch the
    /// event or ffDevice.
    /// </summary>
    ~GenericJoystickFactory() {
        this.Dispose(false);
    }

    protected override void Dispose(bool disposing) {
        // Repeated calls return early, so ffDevice is disposed at most once.
        if(this.isDisposed) return;
        if(disposing) {
            // Unsubscribing first stops queued callbacks from reaching the lists that are set to
            // null next.
            if(hidDevice != null)
                hidDevice.InputValueReceived -= onHIDElementChanged;
            this.hidStickGroups = null;
            this.hidStickSources = null;
            this.buttonElements = null;
            if(ffDevice != null) {
                ffDevice.Dispose(); // returns device to original state
            }
        }
        this.isDisposed = true;
        base.Dispose(disposing);
    }

    #endregion
}
