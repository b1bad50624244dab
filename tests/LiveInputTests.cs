using Rewired;
using Xunit;

/// <summary>
/// Jobs 2, 3 and 7: live input reaches the host's values, hot-plugged controllers are reported
/// and keep their ids, and input queued while the application loses focus is dropped.
/// </summary>
public class LiveInputTests {

    [Fact]
    public void AxisButtonAndHatChangesShowOnTheNextFrame() {
        using(TestHost host = new TestHost(false, "gamepad")) {
            host.Frame();
            BridgedController pad = host.Controller("USB Gamepad");
            int id = host.Devices["gamepad"];
            MacStub.SetElementValue(id, 2, 255); // X
            MacStub.SetElementValue(id, 5, 0);   // Rz
            MacStub.SetElementValue(id, 6, 3);   // hat down-right
            MacStub.SetElementValue(id, 7, 1);   // button 1
            host.Frame();
            ControllerDataUpdater values = host.Values(pad);
            Assert.Equal(new[] { 1f, 0f, 0f, -1f }, values.axisValues);
            // Buttons 0-9, then hat Up, Right, Down, Left.
            Assert.Equal(new[] { true, false, false, false, false, false, false, false, false, false, false, true, true, false }, values.buttonValues);
            Assert.True(values.hasReceivedInput);

            MacStub.SetElementValue(id, 6, 8); // hat centred: outside 0..7
            MacStub.SetElementValue(id, 2, 128);
            MacStub.SetElementValue(id, 7, 0);
            host.Frame();
            values = host.Values(pad);
            Assert.Equal(0.0039f, values.axisValues[0], 3);
            Assert.DoesNotContain(true, values.buttonValues);
        }
    }

    [Fact]
    public void HotPluggedControllerIsReportedAndGetsItsIdsBack() {
        using(TestHost host = new TestHost(false, "gamepad")) {
            host.Frame();
            host.Plug("joystick");
            host.Frame();
            BridgedController stick = host.Controller("Flight Stick");
            Assert.Equal(2, host.Connected.Count);

            MacStub.UnplugDevice(host.Devices["joystick"]);
            host.Frame();
            Assert.Equal(new[] { stick.sourceJoystick.rewiredId }, host.Disconnected);

            host.Plug("joystick");
            host.Frame();
            Assert.Equal(3, host.Connected.Count);
            BridgedController again = host.Connected[2];
            Assert.Equal("Flight Stick", again.productName);
            Assert.Equal(stick.sourceJoystick.rewiredId, again.sourceJoystick.rewiredId);
            Assert.Equal(stick.sourceJoystick.inputManagerId, again.sourceJoystick.inputManagerId);
            Assert.Equal(stick.sourceJoystick.instanceGuid, again.sourceJoystick.instanceGuid);

            // Plugged back beside a new controller that sorts before it, it still gets its ids.
            MacStub.UnplugDevice(host.Devices["joystick"]);
            host.Frame();
            host.Plug("steam");
            host.Plug("joystick");
            host.Frame();
            again = host.Connected.FindLast(c => c.productName == "Flight Stick");
            Assert.Equal(5, host.Connected.Count);
            Assert.Equal(stick.sourceJoystick.rewiredId, again.sourceJoystick.rewiredId);
            Assert.Equal(stick.sourceJoystick.inputManagerId, again.sourceJoystick.inputManagerId);
        }
    }

    [Fact]
    public void InputQueuedBeforeFocusIsLostIsDropped() {
        using(TestHost host = new TestHost(false, "gamepad")) {
            host.Frame();
            BridgedController pad = host.Controller("USB Gamepad");
            int id = host.Devices["gamepad"];
            MacStub.SetElementValue(id, 7, 1);
            ReInput.SetInputAllowed(ControllerType.Joystick, false);
            ReInput.SetApplicationFocus(false);
            host.Frame();
            Assert.False(host.Values(pad).buttonValues[0]);

            // Input that arrives while unfocused is not queued either.
            MacStub.SetElementValue(id, 8, 1);
            host.Frame();
            Assert.False(host.Values(pad).buttonValues[1]);

            // An application that may run in the background keeps its queued input.
            ReInput.applicationRunInBackground = true;
            MacStub.SetElementValue(id, 9, 1);
            ReInput.SetApplicationFocus(false);
            host.Frame();
            Assert.True(host.Values(pad).buttonValues[2]);
        }
    }
}
