// Stand-in for the host input system's hardware joystick maps: the map the
// host hands an input manager for a controller, the per-platform element sources it holds, and
// their enums.
using System;

namespace Rewired.Data.Mapping {

    public enum InputPlatform {
        OSX,
        InternalDriver,
    }

    /// <summary>
    /// The kind of hardware element a mapped element reads. The values match the int source types
    /// of the custom platform elements: 0 button, 1 axis, 2 hat.
    /// </summary>
    public enum HardwareElementSourceTypeWithHat {
        Button = 0,
        Axis = 1,
        PovHat = 2,
    }

    /// <summary>
    /// An axis of a stick: X, Y, or Z for one of the stick's other axes.
    /// </summary>
    public enum OSXAxis {
        None,
        X,
        Y,
        Z,
    }

    public enum Pole {
        Positive,
        Negative,
    }

    public enum AxisDirection {
        Horizontal,
        Vertical,
    }

    public enum AxisRange {
        Full,
        Positive,
        Negative,
    }

    /// <summary>
    /// Hat directions, Up first and clockwise.
    /// </summary>
    public enum HatDirection {
        Up,
        UpRight,
        Right,
        DownRight,
        Down,
        DownLeft,
        Left,
        UpLeft,
    }

    /// <summary>
    /// How a hat direction is read: EightWay counts the neighbouring diagonals too, Emulate4Way
    /// counts only the exact angle of the direction.
    /// </summary>
    public enum HatType {
        EightWay,
        Emulate4Way,
    }

    /// <summary>
    /// Identifies a hardware map; an empty guid means an unknown controller.
    /// </summary>
    public struct HardwareControllerMapIdentifier {
        public Guid guid;

        public HardwareControllerMapIdentifier(Guid guid) {
            this.guid = guid;
        }
    }

    /// <summary>
    /// The hardware map the host gives an input manager for one controller: how many axes and
    /// buttons the controller has after mapping, and where each comes from on this platform.
    /// </summary>
    public class HardwareJoystickMap_InputManager {
        public HardwareControllerMapIdentifier hardwareMapIdentifier;
        public string controllerName;
        public bool isUnknownController;
        public int axisCount;
        public int buttonCount;
        public HardwareJoystickMap.Platform map;

        /// <summary>
        /// The part of this map the host's controller object keeps.
        /// </summary>
        public HardwareControllerMap_Game ToGameHardwareControllerMap() {
            return new HardwareControllerMap_Game(hardwareMapIdentifier, controllerName, isUnknownController, axisCount, buttonCount);
        }

        /// <summary>
        /// The host's default map for a controller it has no map for, built from its counts: each
        /// hardware axis, then each button, then four buttons per hat (Up, Right, Down, Left). A
        /// device the host reads through one of its HID drivers gets driver element sources; any
        /// other gets the axes of stick 0 (X, Y, then its other axes).
        /// </summary>
        public static HardwareJoystickMap_InputManager CreateDefault(BridgedControllerHWInfo info) {
            HardwareJoystickMap_InputManager map = new HardwareJoystickMap_InputManager();
            map.controllerName = "Unknown Controller";
            map.isUnknownController = true;
            map.axisCount = info.hardwareAxisCount;
            map.buttonCount = info.hardwareButtonCount + info.hardwareHatCount * 4;
            HatDirection[] directions = { HatDirection.Up, HatDirection.Right, HatDirection.Down, HatDirection.Left };
            bool driverDevice = ReInput.configVars.GetPlatformVar_useEnhancedDeviceSupport() &&
                Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(info.hw_vendorId, info.hw_productId) >= 0;
            if(driverDevice) {
                HardwareJoystickMap.Platform_InternalDriver_Base platform = new HardwareJoystickMap.Platform_InternalDriver_Base();
                platform.Axes_orig = new HardwareJoystickMap.Platform_Custom.Axis[map.axisCount];
                for(int i = 0; i < map.axisCount; i++) {
                    platform.Axes_orig[i] = new HardwareJoystickMap.Platform_Custom.Axis { sourceType = 1, sourceAxis = i };
                }
                platform.Buttons_orig = new HardwareJoystickMap.Platform_Custom.Button[map.buttonCount];
                for(int i = 0; i < info.hardwareButtonCount; i++) {
                    platform.Buttons_orig[i] = new HardwareJoystickMap.Platform_Custom.Button { sourceType = 0, sourceButton = i };
                }
                for(int i = info.hardwareButtonCount; i < map.buttonCount; i++) {
                    int hat = (i - info.hardwareButtonCount) / 4;
                    platform.Buttons_orig[i] = new HardwareJoystickMap.Platform_Custom.Button { sourceType = 2, sourceHat = hat, sourceHatDirection = directions[(i - info.hardwareButtonCount) % 4] };
                }
                map.map = platform;
            } else {
                HardwareJoystickMap.Platform_OSX_Base platform = new HardwareJoystickMap.Platform_OSX_Base();
                platform.Axes_orig = new HardwareJoystickMap.Platform_OSX_Base.Axis[map.axisCount];
                for(int i = 0; i < map.axisCount; i++) {
                    OSXAxis axis = i == 0 ? OSXAxis.X : i == 1 ? OSXAxis.Y : OSXAxis.Z;
                    platform.Axes_orig[i] = new HardwareJoystickMap.Platform_OSX_Base.Axis { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = axis, sourceOtherAxis = i - 2 };
                }
                platform.Buttons_orig = new HardwareJoystickMap.Platform_OSX_Base.Button[map.buttonCount];
                for(int i = 0; i < info.hardwareButtonCount; i++) {
                    platform.Buttons_orig[i] = new HardwareJoystickMap.Platform_OSX_Base.Button { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = i };
                }
                for(int i = info.hardwareButtonCount; i < map.buttonCount; i++) {
                    int hat = (i - info.hardwareButtonCount) / 4;
                    platform.Buttons_orig[i] = new HardwareJoystickMap.Platform_OSX_Base.Button { sourceType = HardwareElementSourceTypeWithHat.PovHat, sourceHat = hat, sourceHatDirection = directions[(i - info.hardwareButtonCount) % 4] };
                }
                map.map = platform;
            }
            return map;
        }
    }

    /// <summary>
    /// A controller's hardware map as the host's controller object keeps it.
    /// </summary>
    public class HardwareControllerMap_Game {
        public readonly HardwareControllerMapIdentifier hardwareMapIdentifier;
        public readonly string controllerName;
        public readonly bool isUnknownController;
        public readonly int axisCount;
        public readonly int buttonCount;

        public HardwareControllerMap_Game(HardwareControllerMapIdentifier hardwareMapIdentifier, string controllerName, bool isUnknownController, int axisCount, int buttonCount) {
            this.hardwareMapIdentifier = hardwareMapIdentifier;
            this.controllerName = controllerName;
            this.isUnknownController = isUnknownController;
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
        }
    }

    /// <summary>
    /// The per-platform parts of a hardware joystick map.
    /// </summary>
    public static class HardwareJoystickMap {

        /// <summary>
        /// The element sources of a map on one platform.
        /// </summary>
        public abstract class Platform {
            public readonly InputPlatform platform;

            protected Platform(InputPlatform platform) {
                this.platform = platform;
            }
        }

        /// <summary>
        /// Sources on macOS: each mapped axis and button reads a stick axis, a button or a hat
        /// direction of the HID device.
        /// </summary>
        public class Platform_OSX_Base : Platform {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;

            public Platform_OSX_Base() : base(InputPlatform.OSX) { }

            public abstract class Element {
                public HardwareElementSourceTypeWithHat sourceType;
                public int sourceStick;
                public OSXAxis sourceAxis;
                public int sourceOtherAxis;
                public int sourceButton;
                public int sourceHat;
            }

            public class Axis : Element {
                public bool invert;
                public Pole buttonAxisContribution;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
                public bool calibrateAxis;
                public float axisZero;
            }

            public class Button : Element {
                public float axisDeadZone;
                public Pole sourceAxisPole;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
                public bool requireMultipleButtons;
                public int[] requiredButtons;
                public bool ignoreIfButtonsActive;
                public int[] ignoreIfButtonsActiveButtons;
            }
        }

        /// <summary>
        /// Sources by raw element index: sourceType 0 reads button sourceButton, 1 axis sourceAxis,
        /// 2 hat sourceHat.
        /// </summary>
        public abstract class Platform_Custom : Platform {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;

            protected Platform_Custom(InputPlatform platform) : base(platform) { }

            public abstract class Element {
                public int sourceType;
                public int sourceAxis;
                public int sourceButton;
                public int sourceHat;
                public float axisDeadZone;
            }

            public class Axis : Element {
                public bool invert;
                public Pole buttonAxisContribution;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
            }

            public class Button : Element {
                public Pole sourceAxisPole;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }

        /// <summary>
        /// Sources of a device read through one of the host's HID drivers, by the driver's element
        /// indices. Its Axis and Button are the custom platform's.
        /// </summary>
        public class Platform_InternalDriver_Base : Platform_Custom {
            public Platform_InternalDriver_Base() : base(InputPlatform.InternalDriver) { }
        }
    }
}
