/*
 * Sends vibration requests to two kinds of force-feedback device and checks the commands they
 * receive. The commands are read from the MacStub log through TestHost.Received, which waits for
 * the expected lines because motor output comes from a worker thread. A two-motor pad gets each
 * motor level as a byte in an escape command, with levels clamped to 0..1 and unknown motors
 * ignored. A one-motor device gets a constant-force effect whose magnitude follows motor 0.
 * Stopping and disposing send the off commands directly, without a frame.
 */
using System;
using Rewired;
using Xunit;

/// <summary>
/// Job 5: vibration requests reach an Xbox 360-class pad as motor bytes through FF escapes, and
/// any other force-feedback device as a constant-force effect following motor 0.
/// </summary>
public class VibrationTests {

    [Fact]
    public void Xbox360PadReceivesMotorLevelsThroughEscapes() {
        using(TestHost host = new TestHost(false, "xbox360")) {
            host.Frame();
            BridgedController pad = Assert.Single(host.Connected);
            string device = "device " + host.Devices["xbox360"];
            Assert.True(pad.hw_supportsVibration);
            Assert.Equal(2, pad.hw_localVibrationMotorCount);
            // Command 0 with byte 01 is sent at connect.
            Assert.Contains(device + " ff escape command 0: 01", host.Received());

            pad.sourceJoystick.SetVibration(0.5f, 0);
            pad.sourceJoystick.SetVibration(1.5f, 1);  // clamped to 1
            pad.sourceJoystick.SetVibration(0.8f, 2);  // no such motor
            host.Frame();
            // 0.5 becomes 0x7f (127 of 255) and 1.5 is clamped to 0xff; EndsWith shows the motor 2
            // request added no later command.
            Assert.EndsWith(device + " ff escape command 1: 7f ff\n", host.Received(device + " ff escape command 1: 7f ff"));

            pad.sourceJoystick.SetVibration(-0.2f, 0); // clamped to 0
            host.Frame();
            // Motor 1 keeps its earlier 0xff.
            Assert.Contains(device + " ff escape command 1: 00 ff", host.Received(device + " ff escape command 1: 00 ff"));

            pad.sourceJoystick.StopVibration();
            // No frame runs here: StopVibration sends the zero levels itself.
            Assert.Contains(device + " ff escape command 1: 00 00", host.Received(device + " ff escape command 1: 00 00"));
        }
    }

    [Fact]
    public void DisposingTheControllerStopsItsMotorsDirectly() {
        // There is no using block because the manager is destroyed by hand, so the log can be read
        // after that and before the reset.
        TestHost host = new TestHost(false, "xbox360");
        host.Frame();
        string device = "device " + host.Devices["xbox360"];
        host.Connected[0].sourceJoystick.SetVibration(1f, 0);
        host.Frame();
        host.Received(device + " ff escape command 1: ff 00");
        host.Manager.OnDestroy();
        string log = host.Received();
        Assert.EndsWith(device + " ff escape command 1: 00 00\n" + device + " ff release device\n", log);
        MacStub.Reset();
    }

    [Fact]
    public void OtherForceFeedbackDeviceGetsAConstantForceFollowingMotorZero() {
        using(TestHost host = new TestHost(false, "ffwheel")) {
            host.Frame();
            BridgedController wheel = Assert.Single(host.Connected);
            string device = "device " + host.Devices["ffwheel"];
            Assert.True(wheel.hw_supportsVibration);
            Assert.Equal(1, wheel.hw_localVibrationMotorCount);

            wheel.sourceJoystick.SetVibration(0.8f, 1); // no such motor
            host.Frame();
            // A request for a motor the device lacks sends nothing.
            Assert.Equal("", host.Received());

            wheel.sourceJoystick.SetVibration(0.35f, 0);
            host.Frame();
            // 0.35 on motor 0 gives magnitude 3500, that is 0.35 times 10000.
            Assert.Equal(device + " ff effect create magnitude 3500\n" + device + " ff effect download\n" + device + " ff effect start\n", host.Received());

            wheel.sourceJoystick.StopVibration();
            // Stopping tears the effect down in the reverse order: stop, unload, release.
            Assert.EndsWith(device + " ff effect stop\n" + device + " ff effect unload\n" + device + " ff effect release\n", host.Received());
        }
    }
}
