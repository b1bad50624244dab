// Stand-in for a person at the macOS machine: the control calls of the macOS stand-in library
// (stubs/macos), through which the example program and the tests plug, unplug and move the
// stand-in devices and read back what they received. Not part of macOS.
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class MacStub {
    private const string LibraryPath = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [DllImport(LibraryPath, EntryPoint = "MacStubPlugDevice")]
    internal static extern int PlugDevice([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(LibraryPath, EntryPoint = "MacStubUnplugDevice")]
    internal static extern int UnplugDevice(int id);

    [DllImport(LibraryPath, EntryPoint = "MacStubSetElementValue")]
    internal static extern int SetElementValue(int id, uint cookie, long value);

    [DllImport(LibraryPath, EntryPoint = "MacStubSendInputReport")]
    internal static extern int SendInputReport(int id, uint reportId, byte[] bytes, long length);

    [DllImport(LibraryPath, EntryPoint = "MacStubTakeLog")]
    private static extern long TakeLog(byte[] buffer, long capacity);

    [DllImport(LibraryPath, EntryPoint = "MacStubReset")]
    internal static extern void Reset();

    /// <summary>
    /// What the stand-in devices received since the last call, one event a line.
    /// </summary>
    internal static string TakeLog() {
        byte[] buffer = new byte[4096];
        long length;
        while((length = TakeLog(buffer, buffer.Length)) > buffer.Length) {
            buffer = new byte[length + 1];
        }
        return Encoding.UTF8.GetString(buffer, 0, (int)length);
    }
}
