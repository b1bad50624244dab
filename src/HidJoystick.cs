using System;
using Rewired;

/// <summary>
/// A joystick built on one HID device: its identity comes from the device, and subclasses supply
/// the elements, counts and vibration.
/// </summary>
internal abstract class HidJoystick : IDisposable, IHidDevice, HardwareInputSource {

    protected HidDevice hidDevice;
    private bool disposed;

    protected HidJoystick(HidDevice hidDevice) {
        if(hidDevice == null) throw new ArgumentNullException("hidDevice");
        this.hidDevice = hidDevice;
    }

    #region Identity

    public string ProductName { get { return hidDevice.ProductName; } }
    public string Manufacturer { get { return hidDevice.ManufacturerName; } }
    public string SerialNumber { get { return hidDevice.SerialNumber; } }
    public int VendorId { get { return hidDevice.VendorId; } }
    public int ProductId { get { return hidDevice.ProductId; } }
    public long Version { get { return hidDevice.VersionNumber; } }
    public long LocationId { get { return hidDevice.LocationId; } }
    public Guid InstanceGuid { get { return hidDevice.InstanceGuid; } }
    public int SystemId { get { return (int)hidDevice.LocationId; } }
    public string HardwareIdentifier { get { return hidDevice.ProductGuid.ToString(); } }
    public long DeviceFlags { get { return (long)hidDevice.ConnectionType; } }
    public int ExtensionId { get { return (int)hidDevice.DeviceKind; } }
    public Controller.Extension Extension { get { return hidDevice.ControllerExtension; } }

    #endregion

    #region State

    public virtual bool IsConnected {
        get { return !disposed && hidDevice.HasElements; }
    }

    /// <summary>
    /// The same instance always matches. Another instance matches when it stands for the same
    /// logical device; strict matching also needs the same location.
    /// </summary>
    public virtual bool Matches(HidJoystick other, bool strict) {
        if(other == null) return false;
        if(object.ReferenceEquals(this, other)) return true;
        if(InstanceGuid != other.InstanceGuid) return false;
        if(strict && LocationId != other.LocationId) return false;
        return true;
    }

    public void StartListening() {
        hidDevice.StartListening();
    }

    public void Update() {
        Update(ReInput.currentUpdateLoop);
    }

    public virtual void Update(UpdateLoopType updateLoop) {
        hidDevice.Update(updateLoop);
    }

    public virtual void UpdateFinished() {
        hidDevice.UpdateFinished();
    }

    /// <summary>
    /// Reports the current value of every element. Devices read through input reports have
    /// nothing to report here.
    /// </summary>
    public virtual void UpdateValueOfAllElements() {
    }

    #endregion

    #region Overridden by each kind

    public abstract JoystickKind Kind { get; }
    public abstract InputSource InputSourceType { get; }
    public abstract int AxisCount { get; }
    public abstract int ButtonCount { get; }
    public abstract int HatCount { get; }
    public abstract bool HasVibration { get; }
    public abstract int VibrationMotorCount { get; }
    public abstract void SetElementChangedDelegate(IJoystickSource target);
    public abstract bool IsButtonPressureSensitive(int index);
    public abstract void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
    public abstract void StopVibration();

    #endregion

    /// <summary>
    /// Orders joysticks as HidDevice.Compare orders their devices.
    /// </summary>
    public static int Compare(HidJoystick a, HidJoystick b) {
        return HidDevice.Compare(a.hidDevice, b.hidDevice);
    }

    ~HidJoystick() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
        if(disposed) return;
        if(disposing) {
            hidDevice.Dispose();
        }
        disposed = true;
    }
}
