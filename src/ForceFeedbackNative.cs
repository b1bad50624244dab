/*
 * Binds the ForceFeedback framework and lays out the structs its calls read and write. A device is
 * created from an IOKit service; effects are created on it from an FFEffectDefinition, then
 * downloaded, started, stopped and unloaded before being released, and the device is released
 * last. Each call returns an FFResult to compare with Ok.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 628, 626, 169

/// <summary>
/// ForceFeedback framework calls.
/// </summary>
internal static class ForceFeedbackNative {
    private const string LibraryPath = "/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback";

    [DllImport(LibraryPath, EntryPoint="FFIsForceFeedback")]
    internal extern static FFResult FFIsForceFeedback(uint p0);
    [DllImport(LibraryPath, EntryPoint="FFCreateDevice")]
    internal extern static FFResult FFCreateDevice(uint p0, ref IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="FFReleaseDevice")]
    internal extern static FFResult FFReleaseDevice(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="FFDeviceGetForceFeedbackCapabilities")]
    internal extern static FFResult FFDeviceGetForceFeedbackCapabilities(IntPtr p0, out DeviceCapabilities p1);
    [DllImport(LibraryPath, EntryPoint="FFDeviceEscape")]
    internal extern static FFResult FFDeviceEscape(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="FFDeviceCreateEffect")]
    internal extern static FFResult FFDeviceCreateEffect(IntPtr p0, IntPtr p1, ref FFEffectDefinition p2, ref IntPtr p3);
    [DllImport(LibraryPath, EntryPoint="FFDeviceReleaseEffect")]
    internal extern static FFResult FFDeviceReleaseEffect(IntPtr p0, IntPtr p1);
    [DllImport(LibraryPath, EntryPoint="FFEffectDownload")]
    internal extern static FFResult FFEffectDownload(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="FFEffectStart")]
    internal extern static FFResult FFEffectStart(IntPtr p0, uint p1, FFEffectStartFlags p2);
    [DllImport(LibraryPath, EntryPoint="FFEffectStop")]
    internal extern static FFResult FFEffectStop(IntPtr p0);
    [DllImport(LibraryPath, EntryPoint="FFEffectUnload")]
    internal extern static FFResult FFEffectUnload(IntPtr p0);
}

/// <summary>
/// The ForceFeedback result (HRESULT); 0 is FF_OK.
/// </summary>
internal enum FFResult : int {
    Ok = 0
}

internal enum FFEffectStartFlags : uint {
    None = 0u
}

/// <summary>
/// FFCAPABILITIES. ElementCount is the number of force-feedback axes, one per motor.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DeviceCapabilities {
    public uint SpecVersion;
    public uint SupportedEffects;
    public uint EmulatedEffects;
    public uint SubType;
    public uint ElementCount;
    /// <summary>
    /// A fixed 32-byte array, so the marshalled layout matches the native struct.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] Axes;
    public uint StorageCapacity;
    public uint PlaybackCapacity;
    public uint FirmwareVersion;
    public uint HardwareVersion;
    public uint DriverVersion;
}

/// <summary>
/// FFEFFECT.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FFEffectDefinition {
    /// <summary>
    /// Must hold the struct's marshalled size, e.g. Marshal.SizeOf(typeof(FFEffectDefinition)).
    /// </summary>
    public uint Size;
    public uint Flags;
    /// <summary>
    /// Duration is in microseconds and Gain in the 0 to 10000 range.
    /// </summary>
    public uint Duration;
    public uint SamplePeriod;
    public uint Gain;
    public uint TriggerButton;
    public uint TriggerRepeatInterval;
    public uint AxisCount;
    public IntPtr Axes;
    public IntPtr Direction;
    public IntPtr Envelope;
    public uint TypeSpecificParamsSize;
    /// <summary>
    /// For a constant force this points to an FFConstantForce and TypeSpecificParamsSize is 4, its
    /// size.
    /// </summary>
    public IntPtr TypeSpecificParams;
    public uint StartDelay;
}

/// <summary>
/// FFCONSTANTFORCE: magnitude from -10000 to 10000.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FFConstantForce {
    public int Magnitude;
}

#pragma warning restore 628, 626, 169
