using System;

#region Delegates
internal delegate void ElementChangedCallback(HardwareInputSource source, int elementType, int stickIndex, int index, int value);
internal delegate void AttachedCallback();
#endregion

#region Interfaces
/// <summary>
/// A HID device or a joystick built on one.
/// </summary>
internal interface IHidDevice {
}

/// <summary>
/// The device an element change comes from; the receiver matches it by reference.
/// </summary>
internal interface HardwareInputSource {
}

/// <summary>
/// Receives a joystick's element changes.
/// </summary>
internal interface IJoystickSource {
    void ElementValueChanged_XAxis(HardwareInputSource joystick, int stickIndex, int value);
    void ElementValueChanged_YAxis(HardwareInputSource joystick, int stickIndex, int value);
    void ElementValueChanged_OtherAxis(HardwareInputSource joystick, int stickIndex, int elementIndex, int value);
    void ElementValueChanged_Pov(HardwareInputSource joystick, int stickIndex, int elementIndex, int value);
    void ElementValueChanged_Button(HardwareInputSource joystick, int index, int value);
}

/// <summary>
/// Force feedback output of a joystick; Capacity is its motor count.
/// </summary>
internal interface ForceFeedbackBase : IDisposable {
    int Capacity { get; }
    void Update();
}

internal interface IVibrationDevice {
    void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
    void StopVibration();
}
#endregion

#region Structs
internal struct PidVid {
    public ushort productId;
    public ushort vendorId;

    public PidVid(ushort productId, ushort vendorId) {
        this.productId = productId;
        this.vendorId = vendorId;
    }
}
#endregion

#region Enums
internal enum DeviceKind {
    None = 0,
    GamePad,
    StreamingGamePad
}
#endregion
