// Stand-in for the host input system's HID driver layer and its drivers: the
// driver base class and its registry, the driver's elements, output reports and the output report
// handler.
using System;

namespace Rewired.HID {

    public enum DeviceConnectionType {
        Unknown,
        USB,
        Bluetooth,
    }

    /// <summary>
    /// One output report to send to a device: reportLength bytes of buffer, for report reportId.
    /// </summary>
    public struct OutputReport {
        public byte reportId;
        public byte[] buffer;
        public int reportLength;

        public OutputReport(byte reportId, byte[] buffer, int reportLength) {
            this.reportId = reportId;
            this.buffer = buffer;
            this.reportLength = reportLength;
        }

        /// <summary>
        /// True if there is something to send: a buffer holding at least reportLength (> 0) bytes.
        /// </summary>
        public bool IsValid {
            get { return buffer != null && reportLength > 0 && reportLength <= buffer.Length; }
        }
    }

    /// <summary>
    /// Sends a driver's output reports to its device through the device's write function, one at a
    /// time whatever thread they come from. After Dispose nothing more is sent.
    /// </summary>
    public class HidOutputReportHandler : IDisposable {
        private readonly object sync = new object();
        private readonly Func<OutputReport, bool> writeReport;
        private bool disposed;

        /// <param name="writeReport">The device's write function: sends one report, true on success.</param>
        public HidOutputReportHandler(Func<OutputReport, bool> writeReport) {
            if(writeReport == null) throw new ArgumentNullException("writeReport");
            this.writeReport = writeReport;
        }

        /// <summary>
        /// Sends a report. False if it is not valid, the handler is disposed, or the device failed.
        /// </summary>
        public bool WriteReport(OutputReport report) {
            if(!report.IsValid) return false;
            lock(sync) {
                if(disposed) return false;
                return writeReport(report);
            }
        }

        public void Dispose() {
            lock(sync) {
                disposed = true;
            }
        }
    }

    /// <summary>
    /// An element a HID driver reads from its device's input reports.
    /// </summary>
    public abstract class HIDControllerElement {
        public readonly byte reportId;
        public readonly HIDInfo hidInfo;

        /// <summary>
        /// Real time (ReInput.realTime scale) of the report the value was read from.
        /// </summary>
        public double timestamp;

        protected HIDControllerElement(byte reportId, HIDInfo hidInfo) {
            this.reportId = reportId;
            this.hidInfo = hidInfo;
        }

        /// <summary>
        /// Where an element sits in a report and what its values mean, as the HID report
        /// descriptor gives it.
        /// </summary>
        public struct HIDInfo {
            public ushort usagePage;
            public ushort usage;
            public int dataIndex;
            public int bitSize;
            public int logicalMin;
            public int logicalMax;
            public int physicalMin;
            public int physicalMax;
            public uint units;
            public uint unitsExp;

            public HIDInfo(ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp) {
                this.usagePage = usagePage;
                this.usage = usage;
                this.dataIndex = dataIndex;
                this.bitSize = bitSize;
                this.logicalMin = logicalMin;
                this.logicalMax = logicalMax;
                this.physicalMin = physicalMin;
                this.physicalMax = physicalMax;
                this.units = units;
                this.unitsExp = unitsExp;
            }
        }
    }

    /// <summary>
    /// An axis; rawValue holds the raw bits of its report field.
    /// </summary>
    public class HIDAxis : HIDControllerElement {
        public int rawValue;

        public HIDAxis(byte reportId, HIDInfo hidInfo) : base(reportId, hidInfo) { }
    }

    /// <summary>
    /// A hat switch; rawValue holds the raw bits of its report field.
    /// </summary>
    public class HIDHat : HIDControllerElement {
        public int rawValue;

        public HIDHat(byte reportId, HIDInfo hidInfo) : base(reportId, hidInfo) { }
    }

    /// <summary>
    /// A button; rawValue is true while it is pressed.
    /// </summary>
    public class HIDButton : HIDControllerElement {
        public bool rawValue;

        public HIDButton(byte reportId, HIDInfo hidInfo) : base(reportId, hidInfo) { }
    }

    /// <summary>
    /// An accelerometer of a device.
    /// </summary>
    public class HIDAccelerometer {
    }

    /// <summary>
    /// A gyroscope of a device. Update tells it which update loop is running.
    /// </summary>
    public class HIDGyroscope {
        private UpdateLoopType currentUpdateLoop = UpdateLoopType.Update;

        public void Update(UpdateLoopType updateLoop) {
            currentUpdateLoop = updateLoop;
        }
    }

    /// <summary>
    /// A touchpad of a device.
    /// </summary>
    public class HIDTouchpad {
    }
}

namespace Rewired.HID.Drivers {

    /// <summary>
    /// A driver for one kind of HID device: it parses the device's input reports into its
    /// elements and may write output reports. The host knows its drivers by vendor and product id:
    /// FindDriverId looks a device up, GetDriver creates the driver.
    /// </summary>
    public abstract class HIDDeviceDriver : IDisposable {

        /// <summary>
        /// The drivers the host knows. None yet.
        /// </summary>
        private static readonly DriverRecord[] drivers = {
            new DriverRecord(ReportPadDriver.VendorId, ReportPadDriver.ProductId, args => new ReportPadDriver(args)),
        };

        protected readonly InitArgs initArgs;
        public HIDButton[] buttons = new HIDButton[0];
        public HIDAxis[] axes = new HIDAxis[0];
        public HIDHat[] hats = new HIDHat[0];
        public HIDAccelerometer[] accelerometers = new HIDAccelerometer[0];
        public HIDGyroscope[] gyroscopes = new HIDGyroscope[0];
        public HIDTouchpad[] touchpads = new HIDTouchpad[0];
        private bool disposed;

        protected HIDDeviceDriver(InitArgs initArgs) {
            if(initArgs == null) throw new ArgumentNullException("initArgs");
            this.initArgs = initArgs;
        }

        public int ButtonCount { get { return buttons != null ? buttons.Length : 0; } }
        public int AxisCount { get { return axes != null ? axes.Length : 0; } }
        public int HatCount { get { return hats != null ? hats.Length : 0; } }
        public int AccelerometerCount { get { return accelerometers != null ? accelerometers.Length : 0; } }
        public int GyroscopeCount { get { return gyroscopes != null ? gyroscopes.Length : 0; } }
        public int TouchpadCount { get { return touchpads != null ? touchpads.Length : 0; } }

        /// <summary>
        /// Number of vibration motors the device has.
        /// </summary>
        public virtual int VibrationMotorCount { get { return 0; } }

        /// <summary>
        /// Called every frame before the device's input is read.
        /// </summary>
        public virtual void Update(UpdateLoopType updateLoop) {
        }

        /// <summary>
        /// Reads one input report of reportLength bytes at report, received at timestamp, into the
        /// elements.
        /// </summary>
        public abstract void ParseInputReport(IntPtr report, int reportLength, double timestamp);

        /// <summary>
        /// The controller extension for the device's extra features, or null if it has none.
        /// </summary>
        public virtual Controller.Extension CreateControllerExtension() {
            return null;
        }

        public void Dispose() {
            if(disposed) return;
            disposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
        }

        /// <summary>
        /// The id of the driver for a device, or -1 if the host has none.
        /// </summary>
        public static int FindDriverId(int vendorId, int productId) {
            for(int i = 0; i < drivers.Length; i++) {
                if(drivers[i].vendorId == vendorId && drivers[i].productId == productId) return i;
            }
            return -1;
        }

        /// <summary>
        /// A new driver of the given id for one device, or null if there is no such driver.
        /// </summary>
        public static HIDDeviceDriver GetDriver(int driverId, InitArgs args) {
            if(driverId < 0 || driverId >= drivers.Length) return null;
            return drivers[driverId].create(args);
        }

        private struct DriverRecord {
            public readonly int vendorId;
            public readonly int productId;
            public readonly Func<InitArgs, HIDDeviceDriver> create;

            public DriverRecord(int vendorId, int productId, Func<InitArgs, HIDDeviceDriver> create) {
                this.vendorId = vendorId;
                this.productId = productId;
                this.create = create;
            }
        }

        /// <summary>
        /// What a driver is told about its device when it is created.
        /// </summary>
        public class InitArgs {
            public readonly UpdateLoopType updateLoop;
            public readonly DeviceConnectionType connectionType;
            public readonly int axisMaxValue;
            public readonly int axisMinValue;
            public readonly int hatCenteredValue;
            public readonly int hatStepValue;
            public readonly int maxInputReportSize;
            public readonly int maxOutputReportSize;
            /// <summary>Sends an output report to the device at once.</summary>
            public readonly Func<OutputReport, bool> writeOutputReport;
            /// <summary>Sends an output report through the device's output report handler.</summary>
            public readonly Func<OutputReport, bool> writeOutputReportThroughHandler;

            /// <param name="updateLoop">The update loops the host runs.</param>
            /// <param name="axisMaxValue">Axis value at full positive deflection.</param>
            /// <param name="axisMinValue">Axis value at full negative deflection.</param>
            /// <param name="hatCenteredValue">Hat value when centered.</param>
            /// <param name="hatStepValue">Hat value step between neighbouring directions (centidegrees).</param>
            public InitArgs(UpdateLoopType updateLoop, DeviceConnectionType connectionType, int axisMaxValue, int axisMinValue, int hatCenteredValue, int hatStepValue, int maxInputReportSize, int maxOutputReportSize, Func<OutputReport, bool> writeOutputReport, Func<OutputReport, bool> writeOutputReportThroughHandler) {
                this.updateLoop = updateLoop;
                this.connectionType = connectionType;
                this.axisMaxValue = axisMaxValue;
                this.axisMinValue = axisMinValue;
                this.hatCenteredValue = hatCenteredValue;
                this.hatStepValue = hatStepValue;
                this.maxInputReportSize = maxInputReportSize;
                this.maxOutputReportSize = maxOutputReportSize;
                this.writeOutputReport = writeOutputReport;
                this.writeOutputReportThroughHandler = writeOutputReportThroughHandler;
            }
        }
    }

    /// <summary>
    /// The host's driver for the stand-in report pad (stubs/macos/devices/reportpad.dev). Input
    /// report 1 holds the report id, X and Y (0..255), the hat (0..7 clockwise from up, 8 centred)
    /// and eight button bits. The pad sends reports only after its start command, output report 1
    /// holding 0x01, which the driver writes when it is created.
    /// </summary>
    public sealed class ReportPadDriver : HIDDeviceDriver {
        public const int VendorId = 0x1209;
        public const int ProductId = 0x0001;
        private const byte ReportId = 1;
        private const int ReportLength = 5;

        public ReportPadDriver(InitArgs initArgs) : base(initArgs) {
            axes = new HIDAxis[] {
                new HIDAxis(ReportId, new HIDControllerElement.HIDInfo(1, 0x30, 1, 8, 0, 255, 0, 255, 0, 0)),
                new HIDAxis(ReportId, new HIDControllerElement.HIDInfo(1, 0x31, 2, 8, 0, 255, 0, 255, 0, 0)),
            };
            hats = new HIDHat[] { new HIDHat(ReportId, new HIDControllerElement.HIDInfo(1, 0x39, 3, 4, 0, 7, 0, 315, 0x14, 0)) };
            buttons = new HIDButton[8];
            for(int i = 0; i < buttons.Length; i++) {
                buttons[i] = new HIDButton(ReportId, new HIDControllerElement.HIDInfo(9, (ushort)(i + 1), 4, 1, 0, 1, 0, 1, 0, 0));
            }
            initArgs.writeOutputReportThroughHandler(new OutputReport(ReportId, new byte[] { ReportId, 0x01 }, 2));
        }

        public override void ParseInputReport(IntPtr report, int reportLength, double timestamp) {
            if(report == IntPtr.Zero || reportLength < ReportLength) return;
            byte[] data = new byte[ReportLength];
            System.Runtime.InteropServices.Marshal.Copy(report, data, 0, ReportLength);
            if(data[0] != ReportId) return;
            for(int i = 0; i < axes.Length; i++) {
                axes[i].rawValue = data[axes[i].hidInfo.dataIndex];
                axes[i].timestamp = timestamp;
            }
            hats[0].rawValue = data[3] & 0x0F;
            hats[0].timestamp = timestamp;
            for(int i = 0; i < buttons.Length; i++) {
                buttons[i].rawValue = (data[4] & (1 << i)) != 0;
                buttons[i].timestamp = timestamp;
            }
        }
    }
}
