/// <summary>
/// Drives rumble on a force-feedback device through one native constant-force effect held in
/// effectRef. SetVibration stores clamped levels in the inherited Values array and sets IsDirty;
/// the hardware changes only when Commit runs UpdateEffect, which replaces any previous effect with
/// one built from Values[0], then downloads and starts it. StopVibration clears the levels and
/// stops and releases the effect at once. Native failures and exceptions yield false instead of
/// propagating.
/// </summary>
internal class ForceFeedbackDevice : DeviceOutputBase, IVibrationDevice {
    private System.IntPtr effectRef;
    /// <summary>
    /// Supported whenever Capacity is above zero; each effect helper returns early otherwise.
    /// </summary>
    private bool supportsVibration { get { return Capacity > 0; } }
    public ForceFeedbackDevice(System.IntPtr deviceRef, DeviceCapabilities capabilities) : base(deviceRef, capabilities) {
    }
    protected override void Commit() {
        UpdateEffect();
        base.Commit();
    }
    /// <summary>
    /// The effect must be released while the device is still open, because ReleaseEffect does
    /// nothing once HasDevice is false.
    /// </summary>
    protected override bool ReleaseFFDevice() {
        ReleaseEffect();
        return base.ReleaseFFDevice();
    }
    public void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
        // Out-of-range indexes are ignored; with Capacity 2, index 2 does nothing.
        if (motorIndex < 0 || motorIndex >= Capacity) {
            return;
        }
        if (!supportsVibration) {
            return;
        }
        if (stopOtherMotors) {
            System.Array.Clear(Values, 0, Values.Length);
        }
        // Clamped to 0..1, so 1.5 is stored as 1 and -0.2 as 0.
        Values[motorIndex] = Rewired.Utils.MathTools.Clamp01(motorLevel);
        IsDirty = true;
    }
    public void StopVibration() {
        if (!supportsVibration) {
            return;
        }
        if (Capacity == 0) {
            return;
        }
        System.Array.Clear(Values, 0, Values.Length);
        StopEffect();
        ReleaseEffect();
    }
    private void UpdateEffect() {
        if (!supportsVibration) {
            return;
        }
        if (Capacity == 0) {
            return;
        }
        // Releasing first keeps at most one live effect per commit.
        ReleaseEffect();
        FFEffectDefinition effect = default(FFEffectDefinition);
        FFConstantForce constantForce = default(FFConstantForce);
        effect.Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(effect);
        // The effect runs until it is stopped.
        effect.Duration = DeviceConstants.FF_INFINITE;
        // Only Values[0] sets the magnitude; a level of 0.5 gives half of FF_FFNOMINALMAX,
        // truncated to int.
        constantForce.Magnitude = Rewired.Utils.MathTools.Clamp((int)(Values[0] * DeviceConstants.FF_FFNOMINALMAX), 0, (int)DeviceConstants.FF_FFNOMINALMAX);
        // Pinning keeps the address passed in TypeSpecificParams fixed during the native create
        // call; the handle is freed in the finally block.
        System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(constantForce, System.Runtime.InteropServices.GCHandleType.Pinned);
        effect.TypeSpecificParams = handle.AddrOfPinnedObject();
        bool created;
        try {
            created = ForceFeedbackNative.FFDeviceCreateEffect(NativeDevice, DeviceConstants.kFFEffectType_ConstantForce_ID, ref effect, ref effectRef) == FFResult.Ok
                && effectRef != System.IntPtr.Zero;
        } catch {
            created = false;
        } finally {
            System.GC.KeepAlive(handle);
            handle.Free();
        }
        // On failure, release whatever handle was written and skip starting.
        if (!created) {
            ReleaseEffect();
            return;
        }
        DownloadEffect();
        // One iteration of an infinite-duration effect lasts until it is stopped or released.
        StartEffect(1u, FFEffectStartFlags.None);
    }
    private bool StartEffect(uint iterations, FFEffectStartFlags flags) {
        if (!supportsVibration || !HasDevice) {
            return false;
        }
        try {
            return ForceFeedbackNative.FFEffectStart(effectRef, iterations, flags) == FFResult.Ok;
        } catch {
        }
        return false;
    }
    private bool StopEffect() {
        if (!supportsVibration || !HasDevice) {
            return false;
        }
        try {
            return ForceFeedbackNative.FFEffectStop(effectRef) == FFResult.Ok;
        } catch {
        }
        return false;
    }
    private bool UnloadEffect() {
        if (!supportsVibration || !HasDevice) {
            return false;
        }
        try {
            return ForceFeedbackNative.FFEffectUnload(effectRef) == FFResult.Ok;
        } catch {
        }
        return false;
    }
    private bool DownloadEffect() {
        if (!supportsVibration || !HasDevice) {
            return false;
        }
        try {
            return ForceFeedbackNative.FFEffectDownload(effectRef) == FFResult.Ok;
        } catch {
        }
        return false;
    }
    private bool ReleaseEffect() {
        if (!supportsVibration || !HasDevice) {
            return false;
        }
        // Unload precedes release; its result is ignored.
        UnloadEffect();
        try {
            try {
                return ForceFeedbackNative.FFDeviceReleaseEffect(NativeDevice, effectRef) == FFResult.Ok;
            } catch {
            }
        } finally {
            // Zeroed whether the release call succeeds, fails or throws.
            effectRef = System.IntPtr.Zero;
        }
        return false;
    }
}
