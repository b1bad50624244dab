/*
 * Checks the path for a device that has a HID driver when enhanced device support is on. Its
 * counts come from the driver, input reports sent to it become axis, button and hat values, and
 * the driver writes an output report when it connects. With support off, the same device is read
 * element by element and accepts no input reports. A HidDevice created directly can write output
 * reports only in polling mode, and it is opened just for the write unless it is listening.
 */
using System;
using Rewired;
using Xunit;

/// <summary>
/// Job 4: with enhanced device support, a device the host has a HID driver for is read through
/// its input reports, and its driver writes output reports to it.
/// </summary>
public class DriverDeviceTests {

    [Fact]
    public void DriverDeviceIsReadThroughInputReports() {
        using(TestHost host = new TestHost(true, "reportpad")) {
            host.Frame();
            BridgedController pad = Assert.Single(host.Connected);
            Assert.Equal(2, pad.hardwareAxisCount);
            Assert.Equal(8, pad.hardwareButtonCount);
            Assert.Equal(1, pad.hardwareHatCount);
            Assert.False(pad.hw_supportsVibration);
            // This is the driver's start-up output report, written during the first frame.
            Assert.Contains("device " + host.Devices["reportpad"] + " output report 1: 01 01", host.Received());

            // 0xFF and 0x00 scale to the two ends of the axis range, 1 and -1. Hat step 2 sets the
            // Right slot at index 9, and 0x05 sets bits 0 and 2, which are buttons 0 and 2.
            byte[] report = { 0x01, 0xFF, 0x00, 0x02, 0x05 }; // X right, Y up, hat right, buttons 1 and 3
            Assert.Equal(1, MacStub.SendInputReport(host.Devices["reportpad"], 1, report, report.Length));
            host.Frame();
            ControllerDataUpdater values = host.Values(pad);
            Assert.Equal(new[] { 1f, -1f }, values.axisValues);
            // Buttons 0-7, then hat Up, Right, Down, Left.
            Assert.Equal(new[] { true, false, true, false, false, false, false, false, false, true, false, false }, values.buttonValues);
        }
    }

    [Fact]
    public void WithoutEnhancedSupportTheDeviceIsGeneric() {
        using(TestHost host = new TestHost(false, "reportpad")) {
            host.Frame();
            BridgedController pad = Assert.Single(host.Connected);
            // 0 means nothing took the report, and the empty log shows no start-up output report
            // was written.
            Assert.Equal(0, MacStub.SendInputReport(host.Devices["reportpad"], 1, new byte[] { 1, 0xFF, 0, 2, 5 }, 5));
            Assert.Equal("", host.Received());
            // On this path, cookie 5 is the element read as button 0.
            MacStub.SetElementValue(host.Devices["reportpad"], 5, 1);
            host.Frame();
            Assert.True(host.Values(pad).buttonValues[0]);
        }
    }

    [Fact]
    public void OutputReportsNeedPollingModeAndOpenOnlyForTheWrite() {
        using(TestHost host = new TestHost(false, "reportpad")) {
            int id = host.Devices["reportpad"];
            HidDevice device = HidDevice.Create((uint)id, -1);
            Rewired.HID.OutputReport report = new Rewired.HID.OutputReport(1, new byte[] { 1, 7 }, 2);
            try {
                // The write is refused in the default mode, and nothing reaches the device.
                Assert.False(device.WriteOutputReport(report));
                Assert.Equal("", host.Received());

                device.Mode = HidDevice.DeviceMode.Polling;
                Assert.True(device.WriteOutputReport(report));
                Assert.Contains("device " + id + " output report 1: 01 07", host.Received());
                // Closed again after the write, so the mode may change.
                device.Mode = HidDevice.DeviceMode.Callback;
                Assert.Equal(HidDevice.DeviceMode.Callback, device.Mode);

                device.Mode = HidDevice.DeviceMode.Polling;
                // Listening keeps the device open, so the switch back to callback mode is ignored
                // and a zero-length report is refused.
                device.StartListening();
                device.Mode = HidDevice.DeviceMode.Callback;
                Assert.Equal(HidDevice.DeviceMode.Polling, device.Mode);
                Assert.False(device.WriteOutputReport(new Rewired.HID.OutputReport(1, new byte[0], 0)));
            } finally {
                device.Dispose();
            }
        }
    }
}
