/*
 * Drives OsxJoystickInspector frame by frame against three plugged devices and reads the text it
 * writes to a GUIText. Frame holds the given keys down for one Update and then releases them, so
 * each key press moves the selection once. The expected text shows the device list, the selected
 * device's ids and counts, and its live axis, hat and button values. For a device with a driver,
 * it shows the driver's values. Devices are plugged through MacStub directly rather than TestHost,
 * so each test resets MacStub before and after.
 */
using System;
using Rewired;
using UnityEngine;
using Xunit;

/// <summary>
/// Job 8: the element identifier tool lists the controllers and shows the selected one's live
/// values; + and - switch it.
/// </summary>
public class InspectorTests {

    private static string Frame(OsxJoystickInspector tool, Rewired.Internal.GUIText display, params KeyCode[] keys) {
        ReInput.controllers.Keyboard.SetKeysDown(keys);
        tool.Update();
        // Releases every key so the next Update sees no press.
        ReInput.controllers.Keyboard.SetKeysDown();
        return display.text;
    }

    [Fact]
    public void ToolListsControllersShowsValuesAndSwitchesDevice() {
        MacStub.Reset();
        int pad = MacStub.PlugDevice(TestHost.DevicePath("gamepad"));
        int stick = MacStub.PlugDevice(TestHost.DevicePath("joystick"));
        int reportPad = MacStub.PlugDevice(TestHost.DevicePath("reportpad"));
        OsxJoystickInspector tool = new OsxJoystickInspector();
        Rewired.Internal.GUIText display = new Rewired.Internal.GUIText();
        tool.Initialize(display);
        try {
            string text = Frame(tool, display);
            Assert.Contains("3 connected devices:\nUSB Gamepad\nFlight Stick\nReport Pad\n", text);
            Assert.Contains("Current OSX device 0: USB Gamepad\n", text);
            Assert.Contains("Vendor Id = 121\nProduct Id = 6\nSerial Number = GP-0001\n", text);
            Assert.Contains("Stick Count = 1\nAxis Count = 4\nButton Count = 10\nHat Count = 1\n", text);

            // X at 255 prints as 65536 below, and hat step 2 prints as 9000.
            MacStub.SetElementValue(pad, 2, 255);
            MacStub.SetElementValue(pad, 6, 2);
            MacStub.SetElementValue(pad, 8, 1);
            text = Frame(tool, display);
            Assert.Contains("Stick 0 Axis X: = 65536\n", text);
            Assert.Contains("Stick 0Hat 0 = 9000\n", text);
            Assert.Contains("Buttons  = 1\n", text);

            // Plus and Equals both move forward, KeypadPlus wraps from the last device to 0, and
            // Minus wraps from 0 back to the last.
            Assert.Contains("Current OSX device 1: Flight Stick", Frame(tool, display, KeyCode.Plus));
            // 0xFF and 0 give axes 1 and -1, shown with their scaled ±65535; hat step 4 gives
            // 18000.
            MacStub.SendInputReport(reportPad, 1, new byte[] { 1, 0xFF, 0, 4, 0 }, 5);
            text = Frame(tool, display, KeyCode.Equals);
            Assert.Contains("Current OSX device 2: Report Pad", text);
            // The driver device shows its driver's axes and hats.
            Assert.Contains(" Axis 0: = 1 (65535)\n Axis 1: = -1 (-65535)\n Hat 0: = 18000\n", text);
            Assert.Contains("Current OSX device 0: USB Gamepad", Frame(tool, display, KeyCode.KeypadPlus));
            Assert.Contains("Current OSX device 2: Report Pad", Frame(tool, display, KeyCode.Minus));

            // With two devices left, the selected index 2 no longer exists, and the display
            // returns to device 0.
            MacStub.UnplugDevice(stick);
            text = Frame(tool, display);
            Assert.Contains("2 connected devices:\nUSB Gamepad\nReport Pad\n", text);
            Assert.Contains("Current OSX device 0: USB Gamepad", text);
        } finally {
            tool.OnDestroy();
            MacStub.Reset();
        }
    }

    [Fact]
    public void ButtonsOfAControllerWithNoSticksAreShown() {
        MacStub.Reset();
        // The variant turns an axis line into a button line, leaving the device with no stick.
        int buttons = MacStub.PlugDevice(TestHost.DevicePath(TestHost.Variant("joystick", "axis 1 0x3", "button 9 0x3")));
        OsxJoystickInspector tool = new OsxJoystickInspector();
        Rewired.Internal.GUIText display = new Rewired.Internal.GUIText();
        tool.Initialize(display);
        try {
            Assert.Contains("Stick Count = 0\n", Frame(tool, display));
            MacStub.SetElementValue(buttons, 5, 1);
            // The Buttons line still appears for a device with no sticks.
            Assert.Contains("Buttons  = 0\n", Frame(tool, display));
        } finally {
            tool.OnDestroy();
            MacStub.Reset();
        }
    }
}
