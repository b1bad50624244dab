// Stand-in for the host input system's global state: ReInput (time, frame, update loop, focus,
// input permission, keyboard) and its configuration (the config vars). The host program
// sets this state; src/ reads it.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Rewired {

    /// <summary>
    /// Global state of the host input system. Every value is plain settable state: the host
    /// program sets it each frame and src/ reads it, some of it on HID threads.
    /// </summary>
    public static class ReInput {

        private static readonly object stateLock = new object();
        private static readonly HashSet<ControllerType> disallowedControllerTypes = new HashSet<ControllerType>();
        private static Rewired.Data.ConfigVars _configVars = new Rewired.Data.ConfigVars();
        private static long _realTimeBits;
        private static long _unscaledTimeBits;
        private static int _currentUpdateLoop = (int)UpdateLoopType.Update;
        private static int _absFrame;
        private static int _applicationRunInBackground;
        private static readonly ControllerHelper _controllers = new ControllerHelper();

        /// <summary>
        /// Raised by the host when the application gains (true) or loses (false) input focus.
        /// </summary>
        public static event Action<bool> ApplicationFocusChangedEvent;

        /// <summary>
        /// The host's configuration. Never null: setting null restores the defaults.
        /// </summary>
        public static Rewired.Data.ConfigVars configVars {
            get { return Volatile.Read(ref _configVars); }
            set { Volatile.Write(ref _configVars, value ?? new Rewired.Data.ConfigVars()); }
        }

        /// <summary>
        /// The update loop the host is running now.
        /// </summary>
        public static UpdateLoopType currentUpdateLoop {
            get { return (UpdateLoopType)Volatile.Read(ref _currentUpdateLoop); }
            set { Volatile.Write(ref _currentUpdateLoop, (int)value); }
        }

        /// <summary>
        /// Real time in seconds since the host started. Read on HID threads to timestamp input.
        /// </summary>
        public static double realTime {
            get { return BitConverter.Int64BitsToDouble(Interlocked.Read(ref _realTimeBits)); }
            set { Interlocked.Exchange(ref _realTimeBits, BitConverter.DoubleToInt64Bits(value)); }
        }

        /// <summary>
        /// Frame time in seconds, not affected by time scaling.
        /// </summary>
        public static double unscaledTime {
            get { return BitConverter.Int64BitsToDouble(Interlocked.Read(ref _unscaledTimeBits)); }
            set { Interlocked.Exchange(ref _unscaledTimeBits, BitConverter.DoubleToInt64Bits(value)); }
        }

        /// <summary>
        /// Absolute frame number, counted by the host.
        /// </summary>
        public static uint absFrame {
            get { return (uint)Volatile.Read(ref _absFrame); }
            set { Volatile.Write(ref _absFrame, (int)value); }
        }

        /// <summary>
        /// Whether the application keeps reading input while it has no focus.
        /// </summary>
        public static bool applicationRunInBackground {
            get { return Volatile.Read(ref _applicationRunInBackground) != 0; }
            set { Volatile.Write(ref _applicationRunInBackground, value ? 1 : 0); }
        }

        /// <summary>
        /// The host's controllers (the keyboard).
        /// </summary>
        public static ControllerHelper controllers { get { return _controllers; } }

        /// <summary>
        /// Whether input of the given controller type may be read now. All types are allowed until
        /// the host forbids one with SetInputAllowed.
        /// </summary>
        public static bool IsInputAllowed(ControllerType controllerType) {
            lock(stateLock) {
                return !disallowedControllerTypes.Contains(controllerType);
            }
        }

        /// <summary>
        /// Allows or forbids reading input of one controller type.
        /// </summary>
        public static void SetInputAllowed(ControllerType controllerType, bool allowed) {
            lock(stateLock) {
                if(allowed) disallowedControllerTypes.Remove(controllerType);
                else disallowedControllerTypes.Add(controllerType);
            }
        }

        /// <summary>
        /// Tells every ApplicationFocusChangedEvent listener that the application gained or lost
        /// focus.
        /// </summary>
        public static void SetApplicationFocus(bool hasFocus) {
            Action<bool> handler = ApplicationFocusChangedEvent;
            if(handler != null) handler(hasFocus);
        }

        /// <summary>
        /// The host's controllers.
        /// </summary>
        public sealed class ControllerHelper {
            private readonly Keyboard keyboard = new Keyboard();

            internal ControllerHelper() { }

            public Keyboard Keyboard { get { return keyboard; } }
        }
    }

    /// <summary>
    /// The keyboard as the host sees it this frame.
    /// </summary>
    public sealed class Keyboard {
        private readonly object keysLock = new object();
        private readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        internal Keyboard() { }

        /// <summary>
        /// True if the key went down this frame.
        /// </summary>
        public bool GetKeyDown(KeyCode key) {
            lock(keysLock) {
                return keysDown.Contains(key);
            }
        }

        /// <summary>
        /// Sets the keys that went down this frame, replacing the previous frame's keys. Call with
        /// no keys to clear them.
        /// </summary>
        public void SetKeysDown(params KeyCode[] keys) {
            lock(keysLock) {
                keysDown.Clear();
                if(keys == null) return;
                for(int i = 0; i < keys.Length; i++) {
                    keysDown.Add(keys[i]);
                }
            }
        }
    }
}

namespace Rewired.Data {

    /// <summary>
    /// The host's configuration values. Public fields: the host program sets them before it
    /// creates an input manager.
    /// </summary>
    public class ConfigVars {

        /// <summary>
        /// The update loops the host runs (flags). Per-loop input values are kept for each.
        /// </summary>
        public UpdateLoopType updateLoop = UpdateLoopType.Update;

        /// <summary>
        /// Whether devices the host has a HID driver for are read through that driver.
        /// </summary>
        public bool useEnhancedDeviceSupport;

        /// <summary>
        /// Whether hats of unknown controllers are read as 4-way hats (diagonals dropped).
        /// </summary>
        public bool force4WayHats;

        public bool GetPlatformVar_useEnhancedDeviceSupport() {
            return useEnhancedDeviceSupport;
        }
    }
}
