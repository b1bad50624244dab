// The start: does the host's part for the joystick back end. It plugs the stand-in devices an
// input file names, creates JoystickInputManager (or, with --inspector, OsxJoystickInspector),
// runs the file's frames and prints what the host would see each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using UnityEngine;

/// <summary>
/// Replays an input file against the joystick back end and prints a text trace. Main reads the file
/// into per-frame action lists, sets the config vars and applies the setup actions, then hands the
/// frames to RunManager or RunInspector. Both loops apply a frame's actions, advance the ReInput
/// clock with NextFrame, update the back end and print its output, then the MacStub log. Apply and
/// the event handlers share three statics: devices maps names from the file to MacStub device
/// handles, controllers maps rewired ids to connected BridgedControllers, and baseDirectory
/// resolves device files.
/// </summary>
internal static class Program {
    private static readonly Dictionary<string, int> devices = new Dictionary<string, int>();
    private static readonly SortedDictionary<int, BridgedController> controllers = new SortedDictionary<int, BridgedController>();
    private static string baseDirectory;

    private static int Main(string[] args) {
        // The input file is the last argument not starting with "--", so flags may come before or
        // after it; with none, the usage line is printed and 2 is returned.
        string path = args.LastOrDefault(a => !a.StartsWith("--"));
        if(path == null) {
            Console.Error.WriteLine("usage: Example [--enhanced] [--inspector] INPUT_FILE");
            return 2;
        }
        // Kept so plug actions name device files relative to the input file rather than to the
        // working directory.
        baseDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
        List<List<string[]>> frames = ReadFrames(path);
        // Set before any device is plugged or the manager is created, so both see the --enhanced
        // choice; frames[0] always exists because ReadFrames starts with the setup list.
        ReInput.configVars = new Rewired.Data.ConfigVars { useEnhancedDeviceSupport = args.Contains("--enhanced") };
        // Actions before the first frame set up the machine before the host starts.
        foreach(string[] action in frames[0]) Apply(action, null);
        if(args.Contains("--inspector")) RunInspector(frames);
        else RunManager(frames);
        Console.WriteLine("end");
        Print(MacStub.TakeLog());
        return 0;
    }

    private static void RunManager(List<List<string[]>> frames) {
        int nextJoystickId = 0;
        // The id factory hands out 0, 1, 2 and so on in call order; nextJoystickId lives on in the
        // closure for the whole run.
        JoystickInputManager manager = new JoystickInputManager(ReInput.configVars, HardwareJoystickMap_InputManager.CreateDefault, () => nextJoystickId++);
        manager.UpdateControllerInfoEvent += e => {
            BridgedController controller;
            // Only a controller already announced by DeviceConnectedEvent gets the new joystick;
            // info for an unknown id is dropped.
            if(controllers.TryGetValue(e.joystick.rewiredId, out controller)) controller.sourceJoystick = e.joystick;
        };
        manager.DeviceConnectedEvent += c => {
            // Keyed by rewired id in a SortedDictionary, so each frame prints joysticks in
            // ascending id order and a later connect under the same id replaces the entry.
            controllers[c.sourceJoystick.rewiredId] = c;
            Console.WriteLine("  connected: joystick {0} \"{1}\" vendor 0x{2:x4} product 0x{3:x4} axes {4} buttons {5} hats {6} (mapped: axes {7}, buttons {8}) instance {9} product {10}",
                c.sourceJoystick.rewiredId, c.sourceJoystick.name, c.hw_vendorId, c.hw_productId, c.hardwareAxisCount, c.hardwareButtonCount,
                c.hardwareHatCount, c.axisCount, c.buttonCount, c.sourceJoystick.instanceGuid, c.hardwareIdentifier);
        };
        manager.DeviceDisconnectedEvent += e => {
            controllers.Remove(e.joystickId);
            Console.WriteLine("  disconnected: joystick {0}", e.joystickId);
        };
        manager.Initialize();
        // Fetched once; it fills a ControllerDataUpdater for the joystick with the given input
        // manager id.
        Action<int, ControllerDataUpdater> fillData = manager.GetInputDataUpdateDelegate();
        // Frame 0 holds the setup actions already applied in Main, so the loop starts at 1.
        for(int frame = 1; frame < frames.Count; frame++) {
            foreach(string[] action in frames[frame]) Apply(action, manager);
            Console.WriteLine("frame {0}", frame);
            // The clock moves before Update so the back end reads this frame's time and frame
            // count.
            NextFrame();
            manager.Update(UpdateLoopType.Update);
            foreach(BridgedController c in controllers.Values) {
                // Sized by the mapped axis and button counts, not the hardware counts printed on
                // connect.
                ControllerDataUpdater data = new ControllerDataUpdater(c.axisCount, c.buttonCount);
                fillData(c.sourceJoystick.inputManagerId, data);
                // Axes print with two decimals in the invariant culture and buttons as a run of
                // digits, e.g. "axes 0.00 -1.00 | buttons 0100".
                Console.WriteLine("  joystick {0}: axes {1} | buttons {2}", c.sourceJoystick.rewiredId,
                    string.Join(" ", data.axisValues.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture))),
                    string.Concat(data.buttonValues.Select(b => b ? "1" : "0")));
            }
            Print(MacStub.TakeLog());
        }
        manager.OnDestroy();
    }

    private static void RunInspector(List<List<string[]>> frames) {
        OsxJoystickInspector tool = new OsxJoystickInspector();
        Rewired.Internal.GUIText display = new Rewired.Internal.GUIText();
        tool.Initialize(display);
        for(int frame = 1; frame < frames.Count; frame++) {
            // Called with no keys before this frame's actions run; a key action in the frame then
            // sets its own key before tool.Update.
            ReInput.controllers.Keyboard.SetKeysDown();
            // The inspector has no manager, so actions get null, as in setup.
            foreach(string[] action in frames[frame]) Apply(action, null);
            Console.WriteLine("frame {0}", frame);
            NextFrame();
            tool.Update();
            Print(display.text);
            Print(MacStub.TakeLog());
        }
        tool.OnDestroy();
    }

    private static void NextFrame() {
        // One step per loop pass; both times come from the same global stopwatch, so realTime and
        // unscaledTime stay equal.
        ReInput.absFrame++;
        ReInput.realTime = Rewired.Utils.Classes.Utility.Stopwatch.Global.elapsedSeconds;
        ReInput.unscaledTime = ReInput.realTime;
    }

    /// <summary>
    /// One action of the input file: what a person does to the machine before a frame.
    /// </summary>
    private static void Apply(string[] a, JoystickInputManager manager) {
        // a[0] is the verb and the rest its arguments; a missing argument throws
        // IndexOutOfRangeException and a device name never plugged throws KeyNotFoundException
        // from devices.
        switch(a[0]) {
            case "plug":
                // Plugging the same name again rebinds it to the new handle.
                devices[a[1]] = MacStub.PlugDevice(Path.Combine(baseDirectory, a[2]));
                break;
            case "unplug":
                MacStub.UnplugDevice(devices[a[1]]);
                break;
            case "set":
                // set NAME ELEMENT VALUE, e.g. "set pad 7 255" gives element 7 of pad the value
                // 255.
                MacStub.SetElementValue(devices[a[1]], uint.Parse(a[2]), long.Parse(a[3]));
                break;
            case "report":
                // Bytes are hex: "report pad 1 0a ff" sends report id 1 with the bytes 0x0A 0xFF
                // and length 2.
                byte[] bytes = a.Skip(3).Select(b => Convert.ToByte(b, 16)).ToArray();
                MacStub.SendInputReport(devices[a[1]], uint.Parse(a[2]), bytes, bytes.Length);
                break;
            case "key":
                // Any sign other than "+" presses Minus.
                ReInput.controllers.Keyboard.SetKeysDown(a[1] == "+" ? KeyCode.Plus : KeyCode.Minus);
                break;
            case "focus":
                // An application that may not run in the background reads no input without focus.
                bool hasFocus = a[1] == "gained";
                // Any word but "gained" counts as focus lost.
                ReInput.SetInputAllowed(ControllerType.Joystick, hasFocus);
                ReInput.SetApplicationFocus(hasFocus);
                break;
            case "vibrate":
                // vibrate ID MOTOR LEVEL: the level comes from a[3] and the motor from a[2], in
                // SetVibration's argument order; ID is a rewired id that must be connected.
                controllers[int.Parse(a[1])].sourceJoystick.SetVibration(float.Parse(a[3], CultureInfo.InvariantCulture), int.Parse(a[2]));
                break;
            case "stop":
                controllers[int.Parse(a[1])].sourceJoystick.StopVibration();
                break;
            case "wait":
                // Sleeps real time, e.g. "wait 0.25" blocks 250 ms, so the stopwatch read by
                // NextFrame moves on.
                Thread.Sleep((int)(double.Parse(a[1], CultureInfo.InvariantCulture) * 1000));
                break;
            default:
                throw new InvalidDataException("Unknown action: " + string.Join(" ", a));
        }
    }

    /// <summary>
    /// Splits the input file into frames: first the actions that set up the machine before the
    /// host starts (those before the first "frame" line), then the actions done before each frame.
    /// "frame N" runs N frames.
    /// </summary>
    private static List<List<string[]>> ReadFrames(string path) {
        List<List<string[]>> frames = new List<List<string[]>> { new List<string[]>() };
        List<string[]> pending = frames[0];
        foreach(string line in File.ReadAllLines(path)) {
            // Everything after '#' is a comment; blank lines are skipped and words are split on
            // any whitespace.
            string text = line.Split('#')[0].Trim();
            if(text.Length == 0) continue;
            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if(words[0] != "frame") {
                pending.Add(words);
                continue;
            }
            // A bare "frame" counts as 1.
            int count = words.Length > 1 ? int.Parse(words[1]) : 1;
            for(int i = 0; i < count; i++) {
                // The actions collected since the previous frame line go to the first of these
                // frames; at the first frame line they are the setup list, which stays in
                // frames[0]. E.g. "plug a f / frame / set a 1 5 / frame 2" gives setup [plug],
                // frame 1 [], frame 2 [set], frame 3 [].
                frames.Add(i == 0 && frames.Count > 1 ? pending : new List<string[]>());
            }
            // Actions after the last frame line stay in this list and are not returned; "frame 0"
            // adds no frame, so its pending actions are not run either.
            pending = new List<string[]>();
        }
        return frames;
    }

    private static void Print(string text) {
        // Empty lines are dropped and the rest indented two spaces to sit under the frame header.
        foreach(string line in text.Split('\n')) {
            if(line.Length > 0) Console.WriteLine("  " + line);
        }
    }
}
