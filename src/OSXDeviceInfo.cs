using System;

internal static class DeviceConstants {
 /// <summary>
 /// Largest uint value, 2^32 - 1.
 /// </summary>
 public const uint MaxUInt = 4294967295u;
 public const uint UInt100 = 100u;
 public const uint UInt10000 = 10000u;
 public const uint UInt1000000 = 1000000u;
 public const uint UInt2 = 2u;
 public const uint UInt0 = 0u;
 public const uint UInt4 = 4u;
 public const uint UInt8 = 8u;
 public const uint UInt12 = 12u;
 public const uint UInt16 = 16u;
 public const uint UInt20 = 20u;
 public const uint UInt48 = 48u;
 public const uint UInt49 = 49u;
 public const uint UInt50 = 50u;
 public const uint UInt51 = 51u;
 public const uint UInt52 = 52u;
 public const uint UInt53 = 53u;
 public const uint UInt54 = 54u;
 public const uint UInt55 = 55u;
 public const uint UInt56 = 56u;
 public const uint UInt57 = 57u;
 public const uint UInt58 = 58u;
 public const uint UInt59 = 59u;
 public const uint UInt60 = 60u;
 public const uint UInt61 = 61u;
 public const uint UInt62 = 62u;
 public const uint UInt63 = 63u;
 public const uint UInt64 = 64u;
 public const uint UInt65 = 65u;
 public const uint UInt66 = 66u;
 public const uint UInt67 = 67u;
 public const uint UInt68 = 68u;
 public const uint UInt69 = 69u;
 public const uint UInt70 = 70u;
 public const uint UInt71 = 71u;
 public const uint UInt72 = 72u;
 public const uint UInt73 = 73u;
 public const uint UInt74 = 74u;
 public const uint UInt75 = 75u;
 public const uint UInt76 = 76u;
 public const uint UInt77 = 77u;
 public const uint UInt78 = 78u;
 public const uint UInt79 = 79u;
 public const int Int0 = 0;
 public const int Int1 = 1;
 public const int Int3 = 3;
 public const int Int4 = 4;
 public const int Int8 = 8;
 public const int Int12 = 12;
 /// <summary>
 /// Negative codes are 32-bit status values with the high bit set.
 /// </summary>
 public const int NegInt2147221164 = -2147221164;
 public const int NegInt2147483645 = -2147483645;
 public const int NegInt2147483644 = -2147483644;
 public const int NegInt2147483640 = -2147483640;
 public const int NegInt2147483646 = -2147483646;
 public const int NegInt2147483647 = -2147483647;
 public const int NegInt2147483638 = -2147483638;
 public const int NegInt2147220991 = -2147220991;
 public const int NegInt2147220990 = -2147220990;
 public const int NegInt2147220989 = -2147220989;
 public const int NegInt2147220988 = -2147220988;
 public const int NegInt2147220986 = -2147220986;
 public const int NegInt2147220984 = -2147220984;
 public const int NegInt2147220983 = -2147220983;
 public const int NegInt2147220736 = -2147220736;
 public const int NegInt2147220735 = -2147220735;
 public const int NegInt2147220734 = -2147220734;
 public const int NegInt2147220733 = -2147220733;
 public const int NegInt2147220732 = -2147220732;
 public const int NegInt2147220731 = -2147220731;
 public const int NegInt2147220730 = -2147220730;
 public const int NegInt2147220729 = -2147220729;

 /// <summary>
 /// Each read makes a fresh lookup call; callers should cache the pointer if they need it often.
 /// </summary>
 public static IntPtr ConstantUuid01 {
  get { return CreateCFUUIDBytes(229, 89, 196, 96); }
 }
 public static IntPtr ConstantUuid02 {
  get { return CreateCFUUIDBytes(229, 89, 196, 97); }
 }
 public static IntPtr ConstantUuid03 {
  get { return CreateCFUUIDBytes(229, 89, 196, 98); }
 }
 public static IntPtr ConstantUuid04 {
  get { return CreateCFUUIDBytes(229, 89, 196, 99); }
 }
 public static IntPtr ConstantUuid05 {
  get { return CreateCFUUIDBytes(229, 89, 196, 100); }
 }
 public static IntPtr ConstantUuid06 {
  get { return CreateCFUUIDBytes(229, 89, 196, 101); }
 }
 public static IntPtr ConstantUuid07 {
  get { return CreateCFUUIDBytes(229, 89, 196, 102); }
 }
 public static IntPtr ConstantUuid08 {
  get { return CreateCFUUIDBytes(229, 89, 196, 103); }
 }
 public static IntPtr ConstantUuid09 {
  get { return CreateCFUUIDBytes(229, 89, 196, 104); }
 }
 public static IntPtr ConstantUuid10 {
  get { return CreateCFUUIDBytes(229, 89, 196, 105); }
 }
 public static IntPtr ConstantUuid11 {
  get { return CreateCFUUIDBytes(229, 89, 196, 106); }
 }
 public static IntPtr ConstantUuid12 {
  get { return CreateCFUUIDBytes(229, 89, 196, 107); }
 }

 /// <summary>
 /// The null allocator argument uses the default allocator.
 /// </summary>
 private static IntPtr CreateCFUUIDBytes(byte byte0, byte byte1, byte byte2, byte byte3) {
  // Only the first four bytes vary per caller; the other twelve are shared by every identifier
  // built here.
  return OSXPlatformUtils.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, byte0, byte1, byte2, byte3, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0);
 }

 /// <summary>
 /// Four bytes per slot after a 24-byte header, e.g. x = 3 gives 24 + 12 = 36; large x wraps around
 /// as unsigned arithmetic.
 /// </summary>
 public static uint ComputeSlotOffset(uint x) {
  return 24u + x * 4u;
 }

 /// <summary>
 /// Same four-byte stride as ComputeSlotOffset but starting at 32, e.g. x = 3 gives 44.
 /// </summary>
 public static uint ComputeAlternateOffset(uint x) {
  return 32u + x * 4u;
 }

 /// <summary>
 /// Maps index 0 to 48, so indexes 0 to 31 land on the UInt48 to UInt79 constants.
 /// </summary>
 public static uint OffsetFromBaseIndex(uint x) {
  return UInt48 + x;
 }
}

/// <summary>
/// Field order is the sequential layout used when this struct is passed to native code; reordering
/// changes that layout.
/// </summary>
internal struct IoctlRequest {
 public uint Size;
 public uint Command;
 public IntPtr InBuffer;
 public uint InBufferSize;
 public IntPtr OutBuffer;
 public uint OutBufferSize;

 public override string ToString() {

  // Empty prefix; the result is just the six labelled fields.
  var r = "";

  return
    r +
    "dwSize = " + Size + "\n" +
    "dwCommand = " + Command + "\n" +
    "lpvInBuffer = " + InBuffer + "\n" +
    "cbInBuffer = " + InBufferSize + "\n" +
    "lpvOutBuffer = " + OutBuffer + "\n" +
    "cbOutBuffer = " + OutBufferSize;
 }
}

internal class ResourceHandle {
 private string m_Name;
 private bool m_Used;

 public ResourceHandle(string name) {
  m_Name = name;
  m_Used = false;
 }
 /// <summary>
 /// The finalizer runs on the finalizer thread at an unpredictable time, so disconnect work must
 /// not touch Unity objects.
 /// </summary>
 ~ResourceHandle() {
  OSXManager_Disconnect();
 }
 private void OSXManager_Disconnect()
 {
 }

 public string Name {
  get { return m_Name; }
 }
 /// <summary>
 /// Reflects only the last SetActive call; a new handle starts inactive.
 /// </summary>
 public bool IsActive {
  get { return m_Used; }
 }

 public void SetActive(bool state) {
  m_Used = state;
 }
}
