/*
 * Holds force-feedback constants for the macOS device layer: unit values, byte offsets for axes,
 * sliders, POVs and buttons, result codes, and effect-type UUIDs built on demand through
 * OSXPlatformUtils. The offset helpers compute slider, POV and button offsets from an index, so
 * callers need no constant per index. It also defines an IoctlRequest struct with a readable dump,
 * and a ResourceHandle that tracks a name and an active flag.
 */
using System;

internal static class DeviceConstants {
 /// <summary>
 /// An effect duration that lasts until the effect is stopped: the largest uint, 2^32 - 1.
 /// </summary>
 public const uint FF_INFINITE = 4294967295u;
 public const uint FF_DEGREES = 100u;
 public const uint FF_FFNOMINALMAX = 10000u;
 public const uint FF_SECONDS = 1000000u;
 public const uint FFEFF_OBJECTOFFSETS = 2u;
 /// <summary>
 /// Axis offsets step by four bytes from 0 (X) to 20 (RZ); sliders continue at 24 and POVs at 32
 /// through the helper methods below, and buttons start at 48 with one byte each.
 /// </summary>
 public const uint FFJOFS_X = 0u;
 public const uint FFJOFS_Y = 4u;
 public const uint FFJOFS_Z = 8u;
 public const uint FFJOFS_RX = 12u;
 public const uint FFJOFS_RY = 16u;
 public const uint FFJOFS_RZ = 20u;
 /// <summary>
 /// One byte per button: BUTTON0 is 48 and BUTTON31 is 79, the same values FFJOFS_BUTTON(x) returns
 /// for x from 0 to 31.
 /// </summary>
 public const uint FFJOFS_BUTTON0 = 48u;
 public const uint FFJOFS_BUTTON1 = 49u;
 public const uint FFJOFS_BUTTON2 = 50u;
 public const uint FFJOFS_BUTTON3 = 51u;
 public const uint FFJOFS_BUTTON4 = 52u;
 public const uint FFJOFS_BUTTON5 = 53u;
 public const uint FFJOFS_BUTTON6 = 54u;
 public const uint FFJOFS_BUTTON7 = 55u;
 public const uint FFJOFS_BUTTON8 = 56u;
 public const uint FFJOFS_BUTTON9 = 57u;
 public const uint FFJOFS_BUTTON10 = 58u;
 public const uint FFJOFS_BUTTON11 = 59u;
 public const uint FFJOFS_BUTTON12 = 60u;
 public const uint FFJOFS_BUTTON13 = 61u;
 public const uint FFJOFS_BUTTON14 = 62u;
 public const uint FFJOFS_BUTTON15 = 63u;
 public const uint FFJOFS_BUTTON16 = 64u;
 public const uint FFJOFS_BUTTON17 = 65u;
 public const uint FFJOFS_BUTTON18 = 66u;
 public const uint FFJOFS_BUTTON19 = 67u;
 public const uint FFJOFS_BUTTON20 = 68u;
 public const uint FFJOFS_BUTTON21 = 69u;
 public const uint FFJOFS_BUTTON22 = 70u;
 public const uint FFJOFS_BUTTON23 = 71u;
 public const uint FFJOFS_BUTTON24 = 72u;
 public const uint FFJOFS_BUTTON25 = 73u;
 public const uint FFJOFS_BUTTON26 = 74u;
 public const uint FFJOFS_BUTTON27 = 75u;
 public const uint FFJOFS_BUTTON28 = 76u;
 public const uint FFJOFS_BUTTON29 = 77u;
 public const uint FFJOFS_BUTTON30 = 78u;
 public const uint FFJOFS_BUTTON31 = 79u;
 /// <summary>
 /// Codes of zero or above; FF_TRUNCATEDANDRESTARTED (12) is the bitwise OR of FF_TRUNCATED (8) and
 /// FF_EFFECTRESTARTED (4).
 /// </summary>
 public const int FF_OK = 0;
 public const int FF_FALSE = 1;
 public const int FF_DOWNLOADSKIPPED = 3;
 public const int FF_EFFECTRESTARTED = 4;
 public const int FF_TRUNCATED = 8;
 public const int FF_TRUNCATEDANDRESTARTED = 12;
 /// <summary>
 /// Every code from here down is negative, unlike the group above, so a sign check tells the two
 /// groups apart.
 /// </summary>
 public const int FFERR_DEVICENOTREG = -2147221164;
 public const int FFERR_INVALIDPARAM = -2147483645;
 public const int FFERR_NOINTERFACE = -2147483644;
 public const int FFERR_GENERIC = -2147483640;
 public const int FFERR_OUTOFMEMORY = -2147483646;
 public const int FFERR_UNSUPPORTED = -2147483647;
 public const int E_PENDING = -2147483638;
 public const int FFERR_DEVICEFULL = -2147220991;
 public const int FFERR_MOREDATA = -2147220990;
 public const int FFERR_NOTDOWNLOADED = -2147220989;
 public const int FFERR_HASEFFECTS = -2147220988;
 public const int FFERR_INCOMPLETEEFFECT = -2147220986;
 public const int FFERR_EFFECTPLAYING = -2147220984;
 public const int FFERR_UNPLUGGED = -2147220983;
 public const int FFERR_INVALIDDOWNLOADID = -2147220736;
 public const int FFERR_DEVICEPAUSED = -2147220735;
 public const int FFERR_INTERNAL = -2147220734;
 public const int FFERR_EFFECTTYPEMISMATCH = -2147220733;
 public const int FFERR_UNSUPPORTEDAXIS = -2147220732;
 public const int FFERR_NOTINITIALIZED = -2147220731;
 public const int FFERR_EFFECTTYPENOTSUPPORTED = -2147220730;
 public const int FFERR_DEVICERELEASED = -2147220729;

 /// <summary>
 /// Each getter calls CreateCFUUIDBytes again on every read; the twelve effect-type IDs differ only
 /// in their fourth byte, which runs from 96 to 107 in declaration order.
 /// </summary>
 public static IntPtr kFFEffectType_ConstantForce_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 96); }
 }
 public static IntPtr kFFEffectType_RampForce_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 97); }
 }
 public static IntPtr kFFEffectType_Square_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 98); }
 }
 public static IntPtr kFFEffectType_Sine_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 99); }
 }
 public static IntPtr kFFEffectType_Triangle_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 100); }
 }
 public static IntPtr kFFEffectType_SawtoothUp_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 101); }
 }
 public static IntPtr kFFEffectType_SawtoothDown_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 102); }
 }
 public static IntPtr kFFEffectType_Spring_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 103); }
 }
 public static IntPtr kFFEffectType_Damper_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 104); }
 }
 public static IntPtr kFFEffectType_Inertia_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 105); }
 }
 public static IntPtr kFFEffectType_Friction_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 106); }
 }
 public static IntPtr kFFEffectType_CustomForce_ID {
  get { return CreateCFUUIDBytes(229, 89, 196, 107); }
 }

 /// <summary>
 /// Passes IntPtr.Zero, the four caller bytes and then twelve fixed bytes shared by every
 /// effect-type ID, sixteen bytes in all, and returns the pointer that OSXPlatformUtils gives back.
 /// </summary>
 private static IntPtr CreateCFUUIDBytes(byte byte0, byte byte1, byte byte2, byte byte3) {
  return OSXPlatformUtils.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, byte0, byte1, byte2, byte3, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
 }

 /// <summary>
 /// Four bytes per slider starting at 24, e.g. x = 1 gives 28; no range is checked on x.
 /// </summary>
 public static uint FFJOFS_SLIDER(uint x) {
  return 24u + x * 4u;
 }

 /// <summary>
 /// Same four-byte stride as FFJOFS_SLIDER but starting at 32, e.g. x = 3 gives 44.
 /// </summary>
 public static uint FFJOFS_POV(uint x) {
  return 32u + x * 4u;
 }

 /// <summary>
 /// Maps index 0 to 48, so indexes 0 to 31 land on the FFJOFS_BUTTON0 to FFJOFS_BUTTON31 constants.
 /// </summary>
 public static uint FFJOFS_BUTTON(uint x) {
  return FFJOFS_BUTTON0 + x;
 }
}

/// <summary>
/// Carries a command plus input and output buffer pointers with their byte sizes; nothing here
/// fills Size or allocates or frees the buffers.
/// </summary>
internal struct IoctlRequest {
 public uint Size;
 public uint Command;
 public IntPtr InBuffer;
 public uint InBufferSize;
 public IntPtr OutBuffer;
 public uint OutBufferSize;

 /// <summary>
 /// Prints one field per line under dw/lpv/cb labels, with each pointer shown as its numeric IntPtr
 /// value.
 /// </summary>
 public override string ToString() {

  return
    "dwSize = " + Size + "\n" +
    "dwCommand = " + Command + "\n" +
    "lpvInBuffer = " + InBuffer + "\n" +
    "cbInBuffer = " + InBufferSize + "\n" +
    "lpvOutBuffer = " + OutBuffer + "\n" +
    "cbOutBuffer = " + OutBufferSize;
 }
}

/// <summary>
/// Holds a name fixed at construction and an active flag that starts false; only SetActive changes
/// the flag, and IsActive reads it.
/// </summary>
internal class ResourceHandle {
 private string m_Name;
 private bool m_Used;

 public ResourceHandle(string name) {
  m_Name = name;
  m_Used = false;
 }
 ~ResourceHandle() {
  OSXManager_Disconnect();
 }
 private void OSXManager_Disconnect()
 {
 }

 public string Name {
  get { return m_Name; }
 }
 public bool IsActive {
  get { return m_Used; }
 }

 public void SetActive(bool state) {
  m_Used = state;
 }
}
