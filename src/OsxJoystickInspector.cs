/// <summary>
/// Shows a text readout of the connected OSX HID joysticks and the live state of one selected
/// device. A HidJoystickMonitor created in Initialize reports element changes and attach/detach
/// events through callbacks. Element changes are written into a per-device StickState. Attach and
/// detach only set a flag, so the device list is rebuilt at the start of the next Update. Each
/// Update rebuilds the whole text: device list, identity fields, counts, stick and hat values, and
/// pressed buttons. Initialize must run before Update, and OnDestroy releases the monitor.
/// </summary>
internal sealed class OsxJoystickInspector : Rewired.Interfaces.IElementIdentifierTool {
    private Rewired.Internal.GUIText display;
    private HidJoystickMonitor monitor;
    /// <summary>
    /// Text buffer that Update rebuilds every frame and AppendValue appends to, so AppendValue only
    /// makes sense while Update is building the text.
    /// </summary>
    private string output;
    /// <summary>
    /// Index into devices of the device shown in detail; + and - move it, and Update wraps it
    /// around the ends of the list.
    /// </summary>
    private int currentDeviceIndex;
    /// <summary>
    /// Set by the attach and detach callbacks, and cleared by Update after it rebuilds the list.
    /// </summary>
    private bool refreshPending;
    /// <summary>
    /// Null until the first rebuild, which Update treats as zero devices.
    /// </summary>
    private System.Collections.Generic.List<OsxJoystickInspector.StickState> devices;
    public void Initialize(Rewired.Internal.GUIText guiText) {
        display = guiText;
        // These callbacks are the only way device events reach this object: element changes update
        // stored state directly, while attach and detach are deferred through refreshPending.
        monitor = new HidJoystickMonitor(true, true, new ElementChangedCallback(OnElementChanged), new AttachedCallback(OnDeviceAttached), new DetachedCallback(OnDeviceDetached));
    }
    public void Start() {
    }
    public void Update() {
        // The header goes to the display before anything else, so it still shows when the method
        // returns early with zero devices.
        output = "OSX Joystick Element Identifier\n\n";
        display.text = output;
        // The rebuild replaces every StickState, so values received earlier are dropped and the
        // selection goes back to device 0.
        if (refreshPending) {
            RefreshDevices();
            refreshPending = false;
            currentDeviceIndex = 0;
        }
        if (Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Minus) || Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.KeypadMinus)) {
            currentDeviceIndex--;
        }
        if (Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Plus) || Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Equals) || Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.KeypadPlus)) {
            ++currentDeviceIndex;
        }
        // Before any rebuild, devices is null and counts as 0.
        int deviceCount = (devices != null ? devices.Count : 0);
        if (deviceCount == 0) {
            return;
        }
        // Wraps the selection: with 3 devices, pressing - at index 0 gives -1, which becomes 2,
        // and pressing + at 2 gives 3, which becomes 0.
        if (currentDeviceIndex < 0) {
            currentDeviceIndex = deviceCount - 1;
        } else {
            if (currentDeviceIndex >= deviceCount) {
                currentDeviceIndex = 0;
            }
        }
        output = output + deviceCount + " connected devices:\n";
        for (int i = 0; i < deviceCount; i++) {
            output = output + devices[i].Device.ProductName + "\n";
        }
        output += "\n";
        OsxJoystickInspector.StickState state = devices[currentDeviceIndex];
        output = output + "Current OSX device " + currentDeviceIndex + ": " + state.Device.ProductName + "\n";
        output += "(Press + or - to change monitored device id.)\n\n";
        AppendValue("Product Name", state.Device.ProductName);
        AppendValue("Manufacturer", state.Device.Manufacturer);
        AppendValue("Vendor Id", state.Device.VendorId);
        AppendValue("Product Id", state.Device.ProductId);
        AppendValue("Serial Number", state.Device.SerialNumber);
        output += "\n";
        // Stick count and per-stick values exist only for generic joysticks, which are cast to
        // GenericJoystickFactory; other kinds skip these parts.
        if (state.Device.Kind == JoystickKind.Generic) {
            AppendValue("Stick Count", ((GenericJoystickFactory) state.Device).CollectionCount);
        }
        AppendValue("Axis Count", state.Device.AxisCount);
        AppendValue("Button Count", state.Device.ButtonCount);
        AppendValue("Hat Count", state.Device.HatCount);
        output += "\n";
        // For generic joysticks the values shown are those stored by OnElementChanged, one block
        // per stick; StickAxisSets has CollectionCount entries from the StickState constructor.
        if (state.Device.Kind == JoystickKind.Generic) {
            int stickCount = ((GenericJoystickFactory) state.Device).CollectionCount;
            for (int stick = 0; stick < stickCount; stick++) {
                string stickName = "Stick " + stick;
                OsxJoystickInspector.StickState.StickAxes axes = state.StickAxisSets[stick];
                string prefix = stickName + " Axis ";
                AppendValue(prefix + "X:", axes.XValue);
                AppendValue(prefix + "Y:", axes.YValue);
                for (int other = 0; other < axes.OtherAxisCount; other++) {
                    AppendValue(string.Concat(prefix, "Other ", other), axes.OtherAxisValues[other]);
                }
                prefix = stickName + "Hat ";
                for (int hat = 0; hat < axes.HatCount; hat++) {
                    AppendValue(prefix + hat, axes.HatValues[hat]);
                }
            }
        } else if (state.Device.Kind == JoystickKind.Detailed) {
            int axis = 0;
            while (axis < state.Device.AxisCount) {
                AppendValue(" Axis " + axis + ":", ((DetailedJoystick) state.Device).GetAxisValue(axis) + " (" + ((DetailedJoystick) state.Device).GetAxisRawValue(axis) + ")");
                axis++;
            }
            for (int hat = 0; hat < state.Device.HatCount; hat++) {
                AppendValue(" Hat " + hat + ":", ((DetailedJoystick) state.Device).GetHatValue(hat));
            }
        }
        // Builds a comma-separated list of active buttons: pressure-sensitive ones show index and
        // pressure with two decimals, others only the index, so button 2 pressed plus
        // pressure-sensitive button 5 at half pressure gives "2, 5: 0.50".
        string pressedButtons = "";
        for (int button = 0; button < state.ButtonCount; button++) {
            if (state.Buttons[button].IsPressureSensitive) {
                float pressure = state.Buttons[button].Pressure;
                if (pressure != 0f) {
                    if (pressedButtons != "") {
                        pressedButtons += ", ";
                    }
                    pressedButtons = pressedButtons + button + ": " + pressure.ToString("f2");
                }
            } else {
                if (state.Buttons[button].IsPressed) {
                    if (pressedButtons != "") {
                        pressedButtons += ", ";
                    }
                    pressedButtons = pressedButtons + button;
                }
            }
        }
        AppendValue("Buttons ", pressedButtons);
        // The display gets the full text only here, at the end.
        display.text = output;
    }
    /// <summary>
    /// Appends one "label = value" line to output; a null value prints as NULL instead of failing
    /// on ToString.
    /// </summary>
    private void AppendValue(string label, object value) {
        if (value == null) {
            value = "NULL";
        }
        output = output + label + " = " + value.ToString() + "\n";
    }
    /// <summary>
    /// Disposes the monitor once; a second call finds it null and does nothing.
    /// </summary>
    public void OnDestroy() {
        if (monitor != null) {
            monitor.Dispose();
            monitor = null;
        }
    }
    private void RefreshDevices() {
        RefreshDevices(GetHidDevices());
    }
    /// <summary>
    /// Wraps every HID device in a new StickState, which takes its counts from the device at this
    /// moment, and logs each device's product name and manufacturer.
    /// </summary>
    private void RefreshDevices(System.Collections.Generic.List<HidJoystick> hidDevices) {
        devices = new System.Collections.Generic.List<OsxJoystickInspector.StickState>();
        for (int i = 0; i < hidDevices.Count; i++) {
            devices.Add(new OsxJoystickInspector.StickState(hidDevices[i]));
            string message = "Found joystick! :\n";
            message = message + "ProductName: \"" + hidDevices[i].ProductName + "\"\n";
            message = message + "Manufacturer: \"" + hidDevices[i].Manufacturer + "\"";
            Rewired.Logger.Log(message);
        }
    }
    /// <summary>
    /// Asks the monitor to refresh its device list, ignores the returned count and copies the
    /// devices into a new list.
    /// </summary>
    private System.Collections.Generic.List<HidJoystick> GetHidDevices() {
        monitor.RefreshAndGetCount();
        return new System.Collections.Generic.List<HidJoystick>(monitor.GetDevices());
    }
    /// <summary>
    /// Both request methods only set the flag; the actual rebuild waits for the next Update.
    /// </summary>
    public void RequestRescan() {
        refreshPending = true;
    }
    public void RequestRefresh() {
        refreshPending = true;
    }
    /// <summary>
    /// Routes one element change to every stored state whose Device equals the source. The integer
    /// elementType is cast to ElementKind, so 0 to 4 map to XAxis through Button and any other
    /// value makes SetValue throw. Changes that arrive before the first rebuild are dropped.
    /// </summary>
    private void OnElementChanged(HardwareInputSource source, int elementType, int stickIndex, int index, int value) {
        if (source == null || devices == null) {
            return;
        }
        for (int i = 0; i < devices.Count; i++) {
            if (devices[i].Device == source) {
                devices[i].SetValue((OsxJoystickInspector.ElementKind) elementType, stickIndex, index, value);
            }
        }
    }
    private void OnDeviceAttached() {
        RequestRescan();
    }
    private void OnDeviceDetached() {
        RequestRefresh();
    }
    public OsxJoystickInspector() {
    }
    /// <summary>
    /// Holds the last reported values for one device: buttons at device level, and axes and hats
    /// per stick for generic joysticks.
    /// </summary>
    private class StickState {
        public int LastPressedButton;
        public int LastPressedAxis;
        public readonly HidJoystick Device;
        public readonly int StickCount;
        public int AxisCount;
        public int HatCount;
        public int ButtonCount;
        public int ValueSlotCount;
        public int StoredAxisCount;
        public int StoredButtonCount;
        public int StoredHatCount;
        public readonly OsxJoystickInspector.StickState.ButtonState[] Buttons;
        public readonly OsxJoystickInspector.StickState.StickAxes[] StickAxisSets;
        /// <summary>
        /// Counts are read from the device once, so a later change on the device shows only after a
        /// rebuild creates a new state.
        /// </summary>
        public StickState(HidJoystick joy) {
            Device = joy;
            // Sticks are read only for generic joysticks; other kinds get a stick count of 0 and no
            // StickAxisSets.
            StickCount = (joy.Kind == JoystickKind.Generic ? ((GenericJoystickFactory) joy).CollectionCount : 0);
            AxisCount = joy.AxisCount;
            HatCount = joy.HatCount;
            ButtonCount = joy.ButtonCount;
            StoredAxisCount = AxisCount;
            StoredButtonCount = ButtonCount;
            StoredHatCount = HatCount;
            // Buttons stays null for a device with no buttons, and Update's button loop then runs
            // zero times.
            if (ButtonCount > 0) {
                Buttons = new OsxJoystickInspector.StickState.ButtonState[ButtonCount];
                for (int a = 0; a < ButtonCount; a++) {
                    // Pressure sensitivity is fixed per button here and decides how ButtonState
                    // interprets raw values.
                    Buttons[a] = new OsxJoystickInspector.StickState.ButtonState(joy.IsButtonPressureSensitive(a));
                }
            }
            LastPressedAxis = -1;
            LastPressedButton = -1;
            ValueSlotCount = ButtonCount + HatCount * 8;
            if (StickCount > 0) {
                StickAxisSets = new OsxJoystickInspector.StickState.StickAxes[StickCount];
                for (int a = 0; a < StickCount; a++) {
                    StickAxisSets[a] = new OsxJoystickInspector.StickState.StickAxes(((GenericJoystickFactory) joy).GetCollection(a));
                }
            }
        }
        public void SetValue(OsxJoystickInspector.ElementKind elementType, int stickIndex, int index, int value) {
            // Buttons belong to the device, not to a stick. Every other element kind must name a
            // valid stick; on a device with no sticks, such a call throws here.
            bool isButton = elementType == OsxJoystickInspector.ElementKind.Button;
            if (!isButton && (stickIndex < 0 || stickIndex >= StickCount)) {
                throw new System.ArgumentOutOfRangeException("stickIndex");
            }
            // Buttons need no stick, so axes is null for them and the Button case never touches
            // it.
            OsxJoystickInspector.StickState.StickAxes axes = (isButton ? null : StickAxisSets[stickIndex]);
            switch (elementType) {
                case OsxJoystickInspector.ElementKind.YAxis: {
                        if (axes.HasYAxis) {
                            axes.YValue = value;
                            return;
                        }
                        throw new System.Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                    }
                case OsxJoystickInspector.ElementKind.OtherAxis: {
                        axes.SetOtherAxisValue(index, value);
                        return;
                    }
                case OsxJoystickInspector.ElementKind.Hat: {
                        axes.SetHatValue(index, value);
                        return;
                    }
                case OsxJoystickInspector.ElementKind.Button: {
                        SetButtonValue(index, value);
                        return;
                    }
                case OsxJoystickInspector.ElementKind.XAxis: {
                        if (axes.HasXAxis) {
                            axes.XValue = value;
                            return;
                        }
                        throw new System.Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                    }
                default: {
                        throw new System.ArgumentOutOfRangeException("elementType");
                    }
            }
        }
        /// <summary>
        /// Checks against ButtonCount from construction, so an index beyond the buttons reported
        /// then throws.
        /// </summary>
        private void SetButtonValue(int index, int value) {
            if (index < 0 || index >= ButtonCount) {
                throw new System.ArgumentOutOfRangeException("index");
            }
            Buttons[index].Value = value;
        }
        private OsxJoystickInspector.StickState.StickAxes GetStickAxes(int index) {
            if (index < 0 || index >= StickCount || index >= 4) {
                return null;
            }
            return StickAxisSets[index];
        }
        /// <summary>
        /// Stores the current values of one stick, sized from its report elements; each array
        /// exists only when its count is above 0.
        /// </summary>
        public class StickAxes {
            public readonly bool HasXAxis;
            public readonly bool HasYAxis;
            public readonly int OtherAxisCount;
            public readonly int HatCount;
            public int XValue;
            public int YValue;
            public readonly int[] OtherAxisValues;
            public readonly int[] HatValues;
            public StickAxes(HidReportElements stick) {
                HasXAxis = stick.XAxis != null;
                HasYAxis = stick.YAxis != null;
                OtherAxisCount = stick.OtherElementCount;
                HatCount = stick.PovElementCount;
                if (OtherAxisCount > 0) {
                    OtherAxisValues = new int[OtherAxisCount];
                }
                if (HatCount > 0) {
                    HatValues = new int[HatCount];
                    for (int a = 0; a < HatCount; a++) {
                        // Hats start at -1, so a hat shows -1 until its first change arrives.
                        HatValues[a] = -1;
                    }
                }
            }
            /// <summary>
            /// Throws for an index outside OtherAxisCount, which also covers a stick whose array
            /// was never created.
            /// </summary>
            public void SetOtherAxisValue(int index, int value) {
                if (index < 0 || index >= OtherAxisCount) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                OtherAxisValues[index] = value;
            }
            public void SetHatValue(int index, int value) {
                if (index < 0 || index >= HatCount) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                HatValues[index] = value;
            }
        }
        public class ButtonState {
            public readonly bool IsPressureSensitive;
            public float Pressure;
            public bool IsPressed;
            private int rawValue;
            /// <summary>
            /// Setting the raw value also derives Pressure and IsPressed.
            /// </summary>
            public int Value {
                get {
                    return rawValue;
                }
                set {
                    rawValue = value;
                    if (IsPressureSensitive) {
                        // Pressure-sensitive buttons count as released at zero or below; otherwise
                        // the value is divided by 65536 and clamped, so 32768 gives 0.5 and 70000
                        // gives 1.
                        if (value <= 0) {
                            Pressure = 0f;
                            IsPressed = false;
                            return;
                        }
                        Pressure = Rewired.Utils.MathTools.Clamp((float) value / 65536f, 0f, 1f);
                        IsPressed = true;
                        return;
                    }
                    // Plain buttons are pressed with pressure 1 for any positive value, otherwise
                    // released with pressure 0.
                    IsPressed = (value > 0);
                    Pressure = (IsPressed ? 1f : 0f);
                }
            }
            public ButtonState(bool isPressureSensitive) {
                IsPressureSensitive = isPressureSensitive;
            }
            /// <summary>
            /// Copies the raw value and the derived fields directly, without going through the
            /// Value setter; a null source leaves this state unchanged.
            /// </summary>
            public void CopyFrom(OsxJoystickInspector.StickState.ButtonState other) {
                if (other == null) {
                    return;
                }
                rawValue = other.rawValue;
                Pressure = other.Pressure;
                IsPressed = other.IsPressed;
            }
        }
    }
    /// <summary>
    /// The order of these members matters: OnElementChanged casts the monitor's integer element
    /// type to this enum, so XAxis is 0 and Button is 4.
    /// </summary>
    private enum ElementKind {
        XAxis,
        YAxis,
        OtherAxis,
        Hat,
        Button,
    }
}
