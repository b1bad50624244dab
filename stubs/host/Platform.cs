// Stand-in for the host input system's platform layer: the platform input manager base class and
// its connection events, the controller data it fills, the bridged controller descriptions, the
// joystick interfaces, the element identifier tool interface, GUIText, and the shared enums.
using System;
using Rewired.Data.Mapping;
using Rewired.Interfaces;

namespace Rewired {

    /// <summary>
    /// The update loops the host runs. Flags: a set of loops can be configured at once.
    /// </summary>
    [Flags]
    public enum UpdateLoopType {
        Update = 1,
        FixedUpdate = 2,
        OnGUI = 4,
    }

    public enum ControllerType {
        Joystick,
    }

    public enum ControlDeviceType {
        Joystick,
    }

    /// <summary>
    /// Where a controller's input comes from.
    /// </summary>
    public enum InputSource {
        HardwareInputManager,
    }

    /// <summary>
    /// A controller as the host knows it.
    /// </summary>
    public class Controller {

        /// <summary>
        /// Device-specific features of a controller, supplied by a HID driver.
        /// </summary>
        public abstract class Extension {
        }
    }

    /// <summary>
    /// Element values of one controller, filled by the input manager for the host. The host creates
    /// it with the controller's mapped axis and button counts.
    /// </summary>
    public class ControllerDataUpdater {
        public readonly int axisCount;
        public readonly int buttonCount;
        public readonly float[] axisValues;
        public readonly bool[] axisHasBeenPressedOSXLinux;
        public readonly bool[] buttonValues;
        public readonly float[] buttonPressureValues;
        public bool hasReceivedInput;

        public ControllerDataUpdater(int axisCount, int buttonCount) {
            if(axisCount < 0) throw new ArgumentOutOfRangeException("axisCount");
            if(buttonCount < 0) throw new ArgumentOutOfRangeException("buttonCount");
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
            axisValues = new float[axisCount];
            axisHasBeenPressedOSXLinux = new bool[axisCount];
            buttonValues = new bool[buttonCount];
            buttonPressureValues = new float[buttonCount];
        }
    }

    /// <summary>
    /// Hardware description of a controller, handed to the host to pick a hardware map.
    /// </summary>
    public class BridgedControllerHWInfo {
        public InputSource inputManagerSource;
        public InputSource inputSource;
        public ControlDeviceType deviceType;
        public string hardwareIdentifier;
        public string hw_productName;
        public string hw_manufacturer;
        public string hw_serialNumber;
        public int hw_vendorId;
        public int hw_productId;
        public int hw_version;
        public bool hw_supportsVibration;
        public int hw_localVibrationMotorCount;
        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int hardwareHatCount;
    }

    /// <summary>
    /// A connected controller as reported to the host by the connected event.
    /// </summary>
    public class BridgedController : BridgedControllerHWInfo {
        public UnknownControllerHat[] unknownControllerHats;
        public Guid controllerTypeGuid;
        public Controller.Extension controllerExtension;
        public string productName;
        public bool isXInputDevice;
        public int axisCount;
        public int buttonCount;
        public bool[] isButtonPressureSensitive;
        public IInputManagerJoystick sourceJoystick;
        public HardwareControllerMap_Game gameHardwareMap;
        public string instanceName;
    }

    /// <summary>
    /// Sent with the disconnected event: which controller went away.
    /// </summary>
    public class ControllerDisconnectedEventArgs : EventArgs {
        public readonly int joystickId;

        public ControllerDisconnectedEventArgs(int joystickId) {
            this.joystickId = joystickId;
        }
    }

    /// <summary>
    /// Sent with the info event: a controller whose ids or description may have changed.
    /// </summary>
    public class UpdateControllerInfoEventArgs : EventArgs {
        public readonly IInputManagerJoystick joystick;

        public UpdateControllerInfoEventArgs(IInputManagerJoystick joystick) {
            this.joystick = joystick;
        }
    }

    /// <summary>
    /// A hat of an unknown controller, read as eight buttons (one per direction, Up first,
    /// clockwise).
    /// </summary>
    public class UnknownControllerHat {
        public readonly HatButtons buttons;

        public UnknownControllerHat(HatButtons buttons) {
            this.buttons = buttons;
        }

        public class HatButtons {
            public readonly int[] buttonIndices;

            public HatButtons(int[] buttonIndices) {
                this.buttonIndices = buttonIndices ?? new int[0];
            }
        }
    }
}

namespace Rewired.Platforms {

    /// <summary>
    /// Base of a platform input manager: the host creates it, drives it each frame and listens to
    /// its events. Subclasses raise the events through the protected delegate fields; the host
    /// subscribes through the public events.
    /// </summary>
    public abstract class PlatformInputManager {

        protected Action _SystemDeviceConnectedEvent;
        protected Action _SystemDeviceDisconnectedEvent;
        protected Action<BridgedController> _DeviceConnectedEvent;
        protected Action<ControllerDisconnectedEventArgs> _DeviceDisconnectedEvent;
        protected Action<UpdateControllerInfoEventArgs> _UpdateControllerInfoEvent;

        /// <summary>
        /// Raised when a system device connection was handled.
        /// </summary>
        public event Action SystemDeviceConnectedEvent {
            add { _SystemDeviceConnectedEvent += value; }
            remove { _SystemDeviceConnectedEvent -= value; }
        }

        /// <summary>
        /// Raised when a system device disconnection was handled.
        /// </summary>
        public event Action SystemDeviceDisconnectedEvent {
            add { _SystemDeviceDisconnectedEvent += value; }
            remove { _SystemDeviceDisconnectedEvent -= value; }
        }

        /// <summary>
        /// Raised once for each controller that connected.
        /// </summary>
        public event Action<BridgedController> DeviceConnectedEvent {
            add { _DeviceConnectedEvent += value; }
            remove { _DeviceConnectedEvent -= value; }
        }

        /// <summary>
        /// Raised once for each controller that disconnected.
        /// </summary>
        public event Action<ControllerDisconnectedEventArgs> DeviceDisconnectedEvent {
            add { _DeviceDisconnectedEvent += value; }
            remove { _DeviceDisconnectedEvent -= value; }
        }

        /// <summary>
        /// Raised for each listed controller when the controller list is rebuilt.
        /// </summary>
        public event Action<UpdateControllerInfoEventArgs> UpdateControllerInfoEvent {
            add { _UpdateControllerInfoEvent += value; }
            remove { _UpdateControllerInfoEvent -= value; }
        }

        public abstract int deviceCount { get; }
        public abstract PlatformInputManager primaryInputManager { get; }
        public abstract IInputSource inputSource { get; }
        public abstract InputSource inputSourceType { get; }

        public abstract void Initialize();
        public abstract void Update(UpdateLoopType currentUpdateLoop);
        public abstract void OnDestroy();
        public abstract Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate();
        public abstract void UpdateControllerData(int inputManagerId, ControllerDataUpdater data);
        public abstract void SystemDeviceConnected();
        public abstract void SystemDeviceDisconnected();
        public abstract void SetUnityJoystickId(int joystickId, int unityJoystickId);
        public abstract IUnifiedMouseSource GetUnifiedMouseSource();
        public abstract IUnifiedKeyboardSource GetUnifiedKeyboardSource();
    }
}

namespace Rewired.Interfaces {

    /// <summary>
    /// A source of input other than a hardware input manager.
    /// </summary>
    public interface IInputSource {
    }

    /// <summary>
    /// A mouse fed by a platform input manager.
    /// </summary>
    public interface IUnifiedMouseSource {
    }

    /// <summary>
    /// A keyboard fed by a platform input manager.
    /// </summary>
    public interface IUnifiedKeyboardSource {
    }

    /// <summary>
    /// What the host's joystick objects may read and do on a platform joystick.
    /// </summary>
    public interface IInputManagerJoystickPublic {
        string name { get; }
        long? systemId { get; }
        int unityId { get; }
        Guid instanceGuid { get; }
        Guid persistentGuid { get; }
        Controller.Extension extension { get; }
        void SetVibration(float amount, int motorIndex);
        void StopVibration();
    }

    /// <summary>
    /// A joystick of a platform input manager as the host drives it: its ids, its per-frame update
    /// and the data it fills.
    /// </summary>
    public interface IInputManagerJoystick : IInputManagerJoystickPublic {
        int rewiredId { get; set; }
        int inputManagerId { get; set; }
        void Update();
        void FillData(ControllerDataUpdater dataUpdater);
        BridgedController ToBridgedController();
        ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs();
    }

    /// <summary>
    /// A tool that shows the elements of the connected controllers as text. The host calls
    /// Initialize once, then Update every frame, and OnDestroy at the end.
    /// </summary>
    public interface IElementIdentifierTool {
        void Initialize(Rewired.Internal.GUIText guiText);
        void Start();
        void Update();
        void OnDestroy();
        void RequestRescan();
        void RequestRefresh();
    }
}

namespace Rewired.Internal {

    /// <summary>
    /// A text display; the host shows what is written to text.
    /// </summary>
    public class GUIText {
        public string text { get; set; }
    }
}
