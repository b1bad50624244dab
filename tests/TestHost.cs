using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Rewired;
using Rewired.Data.Mapping;

/// <summary>
/// Does the host's part for a test, as the example program does: plugs stand-in devices, creates
/// JoystickInputManager with the default maps, runs frames and keeps the connection events.
/// </summary>
internal sealed class TestHost : IDisposable {
    public readonly JoystickInputManager Manager;
    public readonly List<BridgedController> Connected = new List<BridgedController>();
    public readonly List<int> Disconnected = new List<int>();
    public readonly Dictionary<string, int> Devices = new Dictionary<string, int>();
    private readonly StringBuilder log = new StringBuilder();
    private int nextJoystickId;

    public TestHost(bool enhancedDeviceSupport, params string[] devices) {
        MacStub.Reset();
        MacStub.TakeLog();
        ReInput.configVars = new Rewired.Data.ConfigVars { useEnhancedDeviceSupport = enhancedDeviceSupport };
        ReInput.applicationRunInBackground = false;
        ReInput.SetInputAllowed(ControllerType.Joystick, true);
        foreach(string device in devices) Plug(device);
        Manager = new JoystickInputManager(ReInput.configVars, HardwareJoystickMap_InputManager.CreateDefault, () => nextJoystickId++);
        Manager.DeviceConnectedEvent += c => Connected.Add(c);
        Manager.DeviceDisconnectedEvent += e => Disconnected.Add(e.joystickId);
        Manager.UpdateControllerInfoEvent += e => {
            foreach(BridgedController c in Connected) {
                if(c.sourceJoystick.rewiredId == e.joystick.rewiredId) c.sourceJoystick = e.joystick;
            }
        };
        Manager.Initialize();
    }

    public static string DevicePath(string name) {
        string directory = AppContext.BaseDirectory;
        while(!File.Exists(Path.Combine(directory, "OsxJoystick.slnx"))) directory = Path.GetDirectoryName(directory);
        return Path.Combine(directory, "stubs", "macos", "devices", name + ".dev");
    }

    /// <summary>
    /// A copy of a stand-in device file with one text replaced, for a rule that needs another value;
    /// returns its path without ".dev", which DevicePath, Plug and the constructor take as a name.
    /// </summary>
    public static string Variant(string device, string text, string replacement) {
        string path = Path.Combine(Path.GetTempPath(), device + "-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(path + ".dev", File.ReadAllText(DevicePath(device)).Replace(text, replacement));
        return path;
    }

    public void Plug(string device) {
        Devices[device] = MacStub.PlugDevice(DevicePath(device));
    }

    public void Frame() {
        ReInput.absFrame++;
        ReInput.realTime = Rewired.Utils.Classes.Utility.Stopwatch.Global.elapsedSeconds;
        ReInput.unscaledTime = ReInput.realTime;
        Manager.Update(UpdateLoopType.Update);
    }

    public BridgedController Controller(string productName) {
        return Connected.Find(c => c.productName == productName);
    }

    public ControllerDataUpdater Values(BridgedController controller) {
        ControllerDataUpdater data = new ControllerDataUpdater(controller.axisCount, controller.buttonCount);
        Manager.GetInputDataUpdateDelegate()(controller.sourceJoystick.inputManagerId, data);
        return data;
    }

    /// <summary>
    /// What the stand-in devices received, waiting up to two seconds for every expected line
    /// (vibration reaches a pad from a worker thread).
    /// </summary>
    public string Received(params string[] expected) {
        Stopwatch wait = Stopwatch.StartNew();
        while(true) {
            log.Append(MacStub.TakeLog());
            string text = log.ToString();
            if(wait.Elapsed.TotalSeconds > 2 || Array.TrueForAll(expected, e => text.Contains(e))) return text;
            Thread.Sleep(10);
        }
    }

    public void Dispose() {
        Manager.OnDestroy();
        MacStub.Reset();
    }
}
