/*
 * Checks what JoystickInputManager reports for controllers already plugged in when TestHost builds
 * it. Each controller should give one connection event, with identity fields and element counts
 * taken from its device file and ids that differ between controllers. Ignore lists read from
 * environment variables drop or keep devices by vendor and product id. A relabelled virtual pad
 * gets a new name, maker and ids, and it sorts ahead of a plain device at the same location. A
 * device with two joystick collections gives two controllers, while the mouse beside it gives
 * none.
 */
using System;
using System.Linq;
using Rewired;
using Xunit;

/// <summary>
/// Job 1: controllers connected at start are reported once, with their identity and counts.
/// </summary>
public class DiscoveryTests {

    [Fact]
    public void EachConnectedControllerIsReportedOnceWithItsIdentity() {
        // false turns enhanced device support off, so both devices are read element by element.
        using(TestHost host = new TestHost(false, "gamepad", "joystick")) {
            // Two frames still give only two connection events, so a controller is not reported
            // again on a later frame.
            host.Frame();
            host.Frame();
            Assert.Equal(2, host.Connected.Count);
            BridgedController pad = host.Controller("USB Gamepad");
            Assert.Equal("Generic", pad.hw_manufacturer);
            // These are 121 and 6 in decimal, the same values the element identifier tool prints
            // for this pad.
            Assert.Equal(0x0079, pad.hw_vendorId);
            Assert.Equal(0x0006, pad.hw_productId);
            Assert.Equal(4, pad.hardwareAxisCount);
            Assert.Equal(10, pad.hardwareButtonCount);
            Assert.Equal(1, pad.hardwareHatCount);
            BridgedController stick = host.Controller("Flight Stick");
            Assert.Equal(3, stick.hardwareAxisCount);
            Assert.Equal(4, stick.hardwareButtonCount);
            Assert.Equal(0, stick.hardwareHatCount);
            Assert.NotEqual(Guid.Empty, pad.sourceJoystick.instanceGuid);
            Assert.NotEqual(pad.sourceJoystick.instanceGuid, stick.sourceJoystick.instanceGuid);
            Assert.NotEqual(pad.hardwareIdentifier, stick.hardwareIdentifier);
            Assert.NotEqual(pad.sourceJoystick.rewiredId, stick.sourceJoystick.rewiredId);
        }
    }

    [Fact]
    public void IgnoreListsHideDevices() {
        try {
            // The value is vendor/product in hex; LoadIgnoreLists reads the variables again, so it
            // has to follow each change.
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", "0x0079/0x0006");
            HidUtility.LoadIgnoreLists();
            using(TestHost host = new TestHost(false, "gamepad", "joystick")) {
                host.Frame();
                Assert.Equal(new[] { "Flight Stick" }, host.Connected.Select(c => c.productName));
            }
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", null);
            // The EXCEPT list inverts the rule: only listed devices are kept, so this time the
            // flight stick is the one dropped.
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", "0x0079/0x0006");
            HidUtility.LoadIgnoreLists();
            using(TestHost host = new TestHost(false, "gamepad", "joystick")) {
                host.Frame();
                Assert.Equal(new[] { "USB Gamepad" }, host.Connected.Select(c => c.productName));
            }
        } finally {
            // Clears both variables and reloads even when an assertion fails, because tests run
            // one at a time and share the loaded lists.
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", null);
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", null);
            HidUtility.LoadIgnoreLists();
        }
    }

    [Fact]
    public void SteamVirtualPadIsRelabelled() {
        using(TestHost host = new TestHost(false, "steam")) {
            host.Frame();
            BridgedController pad = Assert.Single(host.Connected);
            Assert.Equal("Steam Controller 2", pad.productName);
            Assert.Equal("Valve Corporation", pad.hw_manufacturer);
            Assert.Equal(0x28DE, pad.hw_vendorId);
            Assert.Equal(0x11FC, pad.hw_productId);
        }
        // The variant replaces the device's name text, and the number in the new text carries into
        // the reported name.
        using(TestHost host = new TestHost(false, TestHost.Variant("steam", "GamePad-2", "StreamingGamePad-3"))) {
            host.Frame();
            Assert.Equal("Steam Controller 3", Assert.Single(host.Connected).productName);
        }
        // A Steam pad sorts before a plain device at the same location, whichever is found first.
        string padAtNoLocation = TestHost.Variant("gamepad", "LocationID = 0x14100000", "LocationID = 0");
        // Both plug orders are tried, so the order cannot come from which device is discovered
        // first.
        foreach(string[] devices in new[] { new[] { "steam", padAtNoLocation }, new[] { padAtNoLocation, "steam" } }) {
            using(TestHost host = new TestHost(false, devices)) {
                host.Frame();
                Assert.Equal(new[] { "Steam Controller 2", "USB Gamepad" }, host.Connected.Select(c => c.productName));
            }
        }
    }

    [Fact]
    public void EachJoystickCollectionIsOneControllerAndOtherUsagesAreNot() {
        // The combo device has two joystick collections and gives two controllers with distinct
        // GUIDs; the mouse gives no event.
        using(TestHost host = new TestHost(false, "combo", "mouse")) {
            host.Frame();
            Assert.Equal(2, host.Connected.Count);
            Assert.All(host.Connected, c => Assert.Equal("Dual Controller", c.productName));
            Assert.NotEqual(host.Connected[0].sourceJoystick.instanceGuid, host.Connected[1].sourceJoystick.instanceGuid);
        }
    }
}
