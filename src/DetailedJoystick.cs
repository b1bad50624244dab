using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

/// <summary>
/// HID joystick that reads buttons, axes and hats from a HID device driver.
/// </summary>
internal sealed class DetailedJoystick : HidJoystick, System.IDisposable, IHidDevice, HardwareInputSource {
    #region Private Fields

    private IJoystickSource elementChangedHandler;
    private ButtonLoopSet buttonsLoopSet;
    private HIDAxisElement[] axisInfo;
    private HIDHatElement[] hatInfo;
    private int[] hatValues;
    private HIDAccelerometer[] accelerometers;
    private HIDGyroscope[] gyroscopes;
    private HIDTouchpad[] touchpads;
    private int buttonCount; // stores the number of Buttons on the device.
    private int axisCount; // stores the number of Axes on the device.
    private int hatCount; // stores the number of Hats on the device.
    private int accelerometerCount; // stores the number of Accelerometers on the device.
    private int gyroscopeCount; // stores the number of Gyroscopes on the device.
    private int touchpadCount; // stores the number of Touchpads on the device.
    private bool isDisposed; // tracks whether Dispose has been called

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor.
    /// Builds the hardware models and subscribes to device state changes.
    /// </summary>
    private DetailedJoystick(HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
        try {
            if(driver == null) throw new System.ArgumentNullException("driver");

            // Sets the output report handler and driver.
            hidDevice.SetDriver(hidOutputReportHandler, driver);

            // Create the hardware mappings
            InitializeInput();

            // Update element values whenever the device state changes
            hidDevice.StateChanged += UpdateElementValues;

        } catch {
            // On any failure the partly built instance is disposed before the exception is
            // rethrown. Create catches it and returns null.
            Rewired.Logger.LogWarning("Error creating Custom HID joystick!");
            Dispose();
            throw; // rethrow the exception
        }
    }

    #endregion

    #region Property Overrides

    /// <summary>
    /// Button values array of the current update loop.
    /// </summary>
    public bool[] ButtonValues {
        // Returns the array reference itself without taking the lock, so callers see later writes
        // into it.
        get { return buttonsLoopSet.Current.effectiveValue; }
    }

    /// <summary>
    /// Hat values array.
    /// </summary>
    public int[] HatValues {
        // Returns the live hat array without locking.
        get { return hatValues; }
    }

    public bool HasAnyElements {
        // Accelerometers, gyroscopes and touchpads are not counted here.
        get { return (buttonCount > 0 || axisCount > 0 || hatCount > 0); }
    }

    #endregion

    #region Function Overrides

    #region Element Getters

    /// <summary>
    /// Gets the value of a button in the current update loop.
    /// </summary>
    /// <returns>The value of the button, or <c>false</c> if the index is out of range.</returns>
    /// <param name="index">Button index</param>
    public bool GetButtonValue(int index) {
        if(index < 0 || index >= buttonCount) return false;
        // Uses the same lock as UpdateButtons, Update and UpdateFinished, so a read never overlaps
        // a write or a loop switch.
        lock(buttonsLoopSet) {
            return buttonsLoopSet.Current.effectiveValue[index];
        }
    }

    /// <summary>
    /// Gets the value of the specified axis scaled to the range -1.0 to 1.0.
    /// </summary>
    /// <returns>The scaled axis value, or 0.0f if the index is out of range.</returns>
    /// <param name="index">Axis index.</param>
    public float GetAxisValue(int index) {
        if(index < 0 || index >= axisCount) return 0.0f;
        lock(axisInfo) {
            return ConvertAxisValue(axisInfo[index].Value);
        }
    }

    /// <summary>
    /// Gets the raw axis value for the specified axis.
    /// </summary>
    /// <returns>The raw axis value, or 0.0f if the index is out of range.</returns>
    /// <param name="index">Index.</param>
    public float GetAxisRawValue(int index) {
        if(index < 0 || index >= axisCount) return 0.0f;
        lock(axisInfo) {
            return axisInfo[index].Value;
        }
    }

    /// <summary>
    /// Gets the raw value for the specified hat.
    /// </summary>
    /// <returns>The value of the specified hat, or -1 if the index is out of range.</returns>
    public int GetHatValue(int index) {
        if(index < 0 || index >= hatCount) return -1;
        lock(hatValues) {
            return hatValues[index];
        }
    }

    #endregion

    #region Properties

    public override bool IsConnected {
        get {
            return base.IsConnected && !isDisposed;
        }
    }

    #endregion

    #region Instance Management Methods

    /// <summary>
    /// Determines whether the given device matches this joystick instance.
    /// </summary>
    /// <returns><c>true</c> if should assign to same joystick instance</returns>
    public override bool Matches(HidJoystick other, bool strict) {
        // A match requires both the base match and the same concrete type.
        if(!base.Matches(other, strict)) return false;
        return other is DetailedJoystick;
    }

    #endregion

    #region Hardware Interface

    public override void SetElementChangedDelegate(IJoystickSource target) {
        elementChangedHandler = target;
    }

    #endregion

    #region Button Support Methods

    public override bool IsButtonPressureSensitive(int index) {
        // Every button is reported as not pressure sensitive, whether the index is in range or
        // not.
        if(index < 0 || index >= buttonCount) return false;
        return false;
    }

    #endregion

    #region Update Loop

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        lock(buttonsLoopSet) {
            // The loop switch happens under the button lock, so Current cannot change while a
            // value is being written.
            buttonsLoopSet.SetUpdateLoop(updateLoop);
        }
        // Gyroscopes receive the loop type every update, while accelerometers and touchpads are
        // not updated here.
        for(int i = 0; i < gyroscopeCount; i++) {
            gyroscopes[i].Update(updateLoop);
        }
    }

    public override void UpdateFinished() {
        base.UpdateFinished(); // must call base method
        lock(buttonsLoopSet) {
            // Runs after the base method and clears per-frame press flags, so they last exactly
            // one frame.
            buttonsLoopSet.Current.ClearWasTrueThisFrame();
        }
    }

    #endregion

    #region Hardware Kind

    public override JoystickKind Kind {
        get { return JoystickKind.Detailed; }
    }

    #endregion

    public override InputSource InputSourceType { get { return (InputSource)49; } }
    public override int ButtonCount { get { return buttonCount; } }
    public override int AxisCount { get { return axisCount; } }
    public override int HatCount { get { return hatCount; } }

    /// <summary>
    /// Motor count comes from the device's driver, the one passed to the constructor.
    /// </summary>
    public override bool HasVibration { get { return hidDevice.Driver.VibrationMotorCount > 0; } }
    public override int VibrationMotorCount { get { return hidDevice.Driver.VibrationMotorCount; } }

    public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
    }

    public override void StopVibration() {
    }

    #endregion

    #region Private Methods

    #region Input Conversion Methods

    private float ConvertAxisValue(int value) {
        // Zero returns early, so a centred or unset axis reads exactly 0.0.
        if(value == 0) return 0.0f; 
        // Scales the magnitude by 65535 and then restores the sign, so 65535 maps to 1.0, 32768 to
        // about 0.50 and -16384 to about -0.25. The clamp holds any magnitude above 65535 at -1.0
        // or 1.0.
        return MathTools.Clamp(MathTools.Abs(value) / 65535.0f * MathTools.Sign(value), -1.0f, 1.0f);
    }

    #endregion

    #region Initialize

    private void InitializeInput()
    {
        // Create the hardware mapping for things which will never change at runtime.

        // Create Buttons
        buttonCount = hidDevice.Driver.ButtonCount;
        // All element counts are read from hidDevice.Driver, and each value array is sized by
        // its count.
        buttonsLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);

        // Create Axes
        axisCount = hidDevice.Driver.AxisCount;
	    axisInfo = new HIDAxisElement[axisCount];
	    for(int i = 0; i < axisCount; i++) {
		    axisInfo[i] = CreateAxisElement(hidDevice.Driver.axes[i]);
	    }

        // Create Hats
        hatCount = hidDevice.Driver.HatCount;
	    hatInfo = new HIDHatElement[hatCount];
        hatValues = new int[hatCount];
        // Hats read -1 until the first state change. This is the same value GetHatValue returns
        // for an out-of-range index.
        ArrayTools.Fill(hatValues, -1); // no value
	    for(int i = 0; i < hatCount; i++) {
		    hatInfo[i] = CreateHatElement(hidDevice.Driver.hats[i]);
	    }

        // Acceleromters
        accelerometerCount = hidDevice.Driver.AccelerometerCount;
        // The driver's sensor arrays are kept by reference, so they are shared with the driver
        // rather than copied.
        accelerometers = hidDevice.Driver.accelerometers;

        // Gyroscopes
        gyroscopeCount = hidDevice.Driver.GyroscopeCount;
        gyroscopes = hidDevice.Driver.gyroscopes;

        // Touchpads
        touchpadCount = hidDevice.Driver.TouchpadCount;
        touchpads = hidDevice.Driver.touchpads;
    }

    #endregion

    #region Update Methods
    // The Update methods below copy values received from the device elements of the
    // HID driver into the current values arrays.

    private void UpdateElementValues()
    {
        // Updates buttons
        UpdateButtons();

        // Updates axes
        UpdateAxes();

        // Updates hats
        UpdateHats();
    }

    private void UpdateButtons()
    {
        if(buttonCount == 0) return; // no buttons

        lock(buttonsLoopSet) {

            // For each device button element, set the same index in the Joystick's button value array
            var buttons = hidDevice.Driver.buttons;
            for(int i = 0; i < buttonCount; i++) { // get all buttons
                // The timestamp travels with each raw value into the loop set.
                buttonsLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
            }
        }
    }

    private void UpdateHats()
    {
        if(hatCount == 0) return; // no hats to update

        lock(hatValues) {

            // For each device hat element, set the same index in the Joystick's hat value array
            for(int i = 0; i < hatCount; i++) { // get all hats
                // The driver's raw value is stored as uint on the element, and the array keeps the
                // element's interpreted Value rather than the raw number.
                hatInfo[i].CurrentValue = (uint)hidDevice.Driver.hats[i].rawValue;
                hatValues[i] = hatInfo[i].Value;
            }
        }
    }

    private void UpdateAxes()
    {
        if(axisCount == 0) return; // no axes to update

        lock(axisInfo) {

            // For each device axis element, set the Axis info's value
            for(int i = 0; i < axisCount; i++) { // get all axes
                axisInfo[i].CurrentValue = (uint)hidDevice.Driver.axes[i].rawValue;
            }
        }
    }

    #endregion

    #region Infrastructure

    // These methods create hardware definitions for input elements.

    private HIDAxisElement CreateAxisElement(HIDAxis a)
    {
        if(a == null) return null;
        // Report item flags are always 0. The last argument marks whether the usage is classified
        // as a button usage.
        return new HIDAxisElement(
            a.reportId,
            a.hidInfo.usagePage,
            a.hidInfo.usage,
            a.hidInfo.dataIndex,
            a.hidInfo.bitSize,
            a.hidInfo.logicalMin,
            a.hidInfo.logicalMax,
            a.hidInfo.physicalMin,
            a.hidInfo.physicalMax,
            a.hidInfo.units,
            a.hidInfo.unitsExp,
            0, // report item flags
            HidUsageClassifier.IsButtonUsage(a.hidInfo.usagePage, a.hidInfo.usage)
        );
    }

    private HIDHatElement CreateHatElement(HIDHat a)
    {
        if(a == null) return null;
        return new HIDHatElement(
            a.reportId,
            a.hidInfo.usagePage,
            a.hidInfo.usage,
            a.hidInfo.dataIndex,
            a.hidInfo.bitSize,
            a.hidInfo.logicalMin,
            a.hidInfo.logicalMax,
            a.hidInfo.physicalMin,
            a.hidInfo.physicalMax,
            a.hidInfo.units,
            a.hidInfo.unitsExp,
            0 // report item flags
        );
    }

    // Finalizer - called prior to garbage collection
    ~DetailedJoystick() {
	    // Passes false to signal finalizer cleanup, not an explicit Dispose call.
	    Dispose(false);
    }

    // Platform-Independent cleanup per instance
    protected override void Dispose(bool disposing) {

        // Exit gracefully if Dispose has already been called
        if(isDisposed) return;
        // Set before the base call so that a second Dispose, including one from the finalizer,
        // returns at once. IsConnected reads false from this point.
        isDisposed = true;

        base.Dispose(disposing); // call this last
    }

    #endregion

    #region Static Methods

    // The static factory method to create a new instance of this class.
    // Returns null if the instance could not be created.
    public static DetailedJoystick Create
        (HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler outputReportHandler) {
	    // A null device or driver returns null without constructing anything, so the constructor's
	    // own null check only matters if it is reached some other way.
	    if(hidDevice == null || driver == null) return null;
	    try {
		    return new DetailedJoystick(hidDevice, driver, outputReportHandler);
	    } catch { // error constructing, return null for failure
		    return null;
	    }
    }

    #endregion

    #endregion
}
