/*
 * Wraps one IOKit HID device service. The constructor retains the service, creates an IOHIDDevice
 * reference, reads its properties and element tree, and derives the connection type and the two
 * GUIDs. If any of that fails, the object is disposed and Create returns null. StartListening
 * opens the device and then, depending on Mode, either schedules an HID queue that raises
 * InputValueReceived or starts an HidInputReader whose reports go to the driver and raise
 * StateChanged. Mode must be chosen before opening, and output reports need polling mode. Dispose
 * tears down the driver, the output handler, listening and the native references, in that order.
 */
using System;
using System.Collections.Generic;

internal sealed class HidDevice : IDisposable, IHidDevice {

    /// <summary>
    /// Callback delivers element values through an HID queue scheduled on the current thread.
    /// Polling reads whole input reports through HidInputReader and is the only mode that allows
    /// writing output reports.
    /// </summary>
    public enum DeviceMode
    {
        Callback,
        Polling
    }

    /// <summary>
    /// Depth passed to CreateQueue when callback mode builds its input queue.
    /// </summary>
    private const uint QueueDepth = 10u;


    /// <summary>
    /// Fallback for MaxInputReportSize when the property is missing or not positive; that size is
    /// what StartPollingMode passes to the HidInputReader.
    /// </summary>
    private const int DefaultMaxInputReportSize = 512;

    private const int DefaultMaxOutputReportSize = 512;

    /// <summary>
    /// Service handle released in Dispose only when serviceRetained is true, then set to 0.
    /// </summary>
    private uint deviceService;


    /// <summary>
    /// Set only after IOObjectRetain returns, so a failure before that point never releases a
    /// service this object did not retain.
    /// </summary>
    private bool serviceRetained;

    /// <summary>
    /// Created with IOHIDDeviceCreate and released with CFRelease in Dispose, which also resets it
    /// to zero.
    /// </summary>
    private IntPtr deviceRef;

    /// <summary>
    /// Filled by HidDeviceReader.AddDeviceInfo; the identity getters read it on every call, so the
    /// constructor's rewrite of keys changes what they return.
    /// </summary>
    private Dictionary<string, object> properties;

    /// <summary>
    /// Released with CFRelease in Dispose when non-zero.
    /// </summary>
    private IntPtr releasableRef;

    private HidUsage primaryUsage;

    /// <summary>
    /// Top-level elements only; nested elements hang off each element's Children.
    /// </summary>
    private List<HidElement> elements;

    /// <summary>
    /// Covers the whole element tree, nested children included, and is filled by IndexElements.
    /// </summary>
    private Dictionary<uint, HidElement> elementsByCookie;


    /// <summary>
    /// When true, StartListening opens with option 1 (the IOKit seize-device option) instead of 0.
    /// </summary>
    private bool isBlocked;

    /// <summary>
    /// Non-null only between StartCallbackMode and StopCallbackMode with async updates on.
    /// </summary>
    private HidQueue inputQueue;

    private int pendingReportCount;

    private readonly int logicalDeviceIndex;


    /// <summary>
    /// -1 means no number was parsed from a product name suffix.
    /// </summary>
    private int steamIndex = -1;

    private int elementCount;

    /// <summary>
    /// Optional subset that QueueElements enqueues instead of all elements.
    /// </summary>
    private List<HidElement> queuedElements;


    /// <summary>
    /// Starts as Callback, the enum's first value.
    /// </summary>
    private DeviceMode mode;

    /// <summary>
    /// True only between a successful IOHIDDeviceOpen and CloseDevice; both methods use it to make
    /// repeated calls no-ops.
    /// </summary>
    private bool isOpen;

    private bool isListening;

    private Rewired.HID.DeviceConnectionType connectionType;

    /// <summary>
    /// Derived from vendor and product IDs only, so identical models share it; instanceGuid hashes
    /// more fields to tell units apart.
    /// </summary>
    private readonly Guid productGuid;

    private readonly Guid instanceGuid;

    private Rewired.HID.Drivers.HIDDeviceDriver driver;

    private Rewired.Controller.Extension controllerExtension;

    private HidInputReader inputReader;

    private Rewired.HID.HidOutputReportHandler outputReportHandler;

    private DeviceKind deviceKind;

    /// <summary>
    /// Raised from the queue's value callback in callback mode.
    /// </summary>
    public event Action<HidQueue> InputValueReceived;

    /// <summary>
    /// Raised after every polling-mode input report, after the driver has parsed it.
    /// </summary>
    public event Action StateChanged;

    private bool disposed;

    /// <summary>
    /// Private; callers go through Create. The catch disposes the partly built object before
    /// rethrowing, so the retained service and the device reference are released.
    /// </summary>
    private HidDevice(uint deviceService, int logicalDeviceIndex)
	{
		this.deviceService = deviceService;
		this.logicalDeviceIndex = logicalDeviceIndex;
		try
		{
            IoKitNative.IOObjectRetain(deviceService);
			this.serviceRetained = true;
			this.deviceRef = IOHidNative.IOHIDDeviceCreate(CoreFoundationNative.kCFAllocatorDefault, deviceService);
			if (this.deviceRef == IntPtr.Zero)
			{
				throw new Exception();
			}

			// LoadDeviceInfo logs and returns false rather than throwing, so this check turns that
			// failure into the exception that triggers cleanup.
			if (!this.LoadDeviceInfo())
			{
				throw new Exception();
			}

			// Runs after LoadDeviceInfo because it reads Transport from the freshly filled
			// properties.
			this.DetermineConnectionType();
		}
		catch
		{
            Rewired.Logger.LogWarning("Error creating HID device!");
			this.Dispose();
			throw;
		}
		this.isBlocked = false;
		this.inputQueue = null;
		this.pendingReportCount = 0;
		// A device with LocationId 0, vendor 0x45E, product 0x28E and this manufacturer name is
		// checked for a known product-name prefix. On a match with a numeric suffix, its product
		// name, vendor ID, product ID and manufacturer are replaced, so every getter and both
		// GUIDs below report the new identity.
		if (this.LocationId == 0L && this.VendorId == 0x45E && this.ProductId == 0x28E && string.Equals(this.ManufacturerName, "Microsoft", StringComparison.OrdinalIgnoreCase))
		{
			DeviceKind kind = DeviceKind.None;
			if (this.ProductName.StartsWith("GamePad-", StringComparison.OrdinalIgnoreCase))
			{
				kind = DeviceKind.GamePad;
			}
			else if (this.ProductName.StartsWith("StreamingGamePad-", StringComparison.OrdinalIgnoreCase))
			{
				kind = DeviceKind.StreamingGamePad;
			}
			if (kind != DeviceKind.None)
			{
				int num;
				// The number follows the prefix ("GamePad-" is 8 long, "StreamingGamePad-" 17), so
				// "GamePad-3" parses to 3. When parsing fails, steamIndex stays -1 and deviceKind
				// stays None.
				if (int.TryParse(this.ProductName.Substring(kind == DeviceKind.GamePad ? 8 : 17), out num))
				{
					this.steamIndex = num;
					this.deviceKind = kind;
					// Each key is removed before Add because Add throws on an existing key; the
					// IDs are stored as long since the getters read them with
					// GetDictionaryValueSafe<long>.
					if (this.properties.ContainsKey("Product"))
					{
						this.properties.Remove("Product");
					}
					this.properties.Add("Product", "Steam Controller " + num);
					if (this.properties.ContainsKey("VendorID"))
					{
						this.properties.Remove("VendorID");
					}
					this.properties.Add("VendorID", 0x28DEL);
					if (this.properties.ContainsKey("ProductID"))
					{
						this.properties.Remove("ProductID");
					}
					this.properties.Add("ProductID", 0x11FCL);
					if (this.properties.ContainsKey("Manufacturer"))
					{
						this.properties.Remove("Manufacturer");
					}
					this.properties.Add("Manufacturer", "Valve Corporation");
				}
			}
		}
		// Computed after the relabelling above, so rewritten IDs feed both GUIDs.
		this.productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(this.VendorId, this.ProductId);
		// Null strings become empty so the concatenated hash input stays stable.
		string manufacturer = this.ManufacturerName ?? string.Empty;
		string product = this.ProductName ?? string.Empty;
		string serialNumber = this.SerialNumber ?? string.Empty;
		string transport = this.Transport ?? string.Empty;
		// Fields are joined without separators; logicalDeviceIndex is included so two logical
		// devices on one service get different instance GUIDs.
		this.instanceGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(string.Concat(new object[]
		{
			manufacturer,
			product,
			this.VendorId,
			this.ProductId,
			serialNumber,
			this.VersionNumber.ToString(),
			transport,
			logicalDeviceIndex
		}));
    }

    public DeviceMode Mode
	{
        get
		{
			return this.mode;
		}
        // Setting the current value is ignored; a change while open or listening only logs a
        // warning and keeps the old mode, so set Mode before StartListening.
        set
		{
			if (this.mode == value)
			{
				return;
			}
			if (this.isListening || this.isOpen)
			{
                Rewired.Logger.LogWarning("Mode cannot be changed while device is open!");
				return;
			}
			this.mode = value;
		}
    }

    public int ElementCount
	{
        get
		{
			return this.elementCount;
		}
    }

    public int LogicalDeviceIndex
	{
        get
		{
			return this.logicalDeviceIndex;
		}
    }

    public Dictionary<string, object> DeviceProperties
	{
        get
		{
			return this.properties;
		}
    }

    public int MaxInputReportSize
    {
        get
        {
            // The stored long is cast to int; a missing key or a value ≤ 0 yields 512, e.g. 64
            // returns 64 and 0 returns 512.
            int num = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "MaxInputReportSize");
            if (num <= 0)
            {
                num = DefaultMaxInputReportSize;
            }
            return num;
        }
    }

    public int MaxOutputReportSize
	{
        get
		{
			int num = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "MaxOutputReportSize");
			if (num <= 0)
			{
				num = DefaultMaxOutputReportSize;
			}
			return num;
		}
    }

    public List<HidElement> Elements
	{
        get
		{
			return this.elements;
		}
    }

    /// <summary>
    /// Looks up the map built by IndexElements, so nested elements are found as well as top-level
    /// ones.
    /// </summary>
    public HidElement GetElementByCookie(uint cookie)
	{
		return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint, HidElement>(this.elementsByCookie, cookie);
    }

    public HidUsage PrimaryUsage
	{
        get
		{
			return this.primaryUsage;
		}
    }

    public HidQueue InputQueue
	{
        get
		{
			return this.inputQueue;
		}
    }

    public bool HasElements
	{
        get
		{
			// Reports false after disposal even though elements itself is not cleared.
			return !this.disposed && this.elements != null && this.elements.Count != 0;
		}
    }

    public IntPtr DeviceRef
	{
        get
		{
			return this.deviceRef;
		}
    }

    public bool IsBlocked
	{
        get
		{
			return this.isBlocked;
		}
        set
		{
			this.isBlocked = value;
		}
    }

    public bool IsListening
	{
        get
		{
			return this.isListening;
		}
    }

    public int PendingReportCount
	{
        get
		{
			return this.pendingReportCount;
		}
        set
		{
			this.pendingReportCount = value;
		}
    }

    public DeviceKind DeviceKind
	{
        get
		{
			return this.deviceKind;
		}
    }

    public int SteamIndex
	{
        get
		{
			return this.steamIndex;
		}
    }

    /// <summary>
    /// A null element, or any exception from the native calls, returns 0, so 0 cannot be told apart
    /// from a failure. The 64-bit integer value is cast to int.
    /// </summary>
    public int GetElementValue(HidElement element)
	{
		if (element == null)
		{
			return 0;
		}
		int result;
		try
		{
			IntPtr value;
            IOHidNative.IOHIDDeviceGetValue(this.deviceRef, element.ElementRef, out value);
			result = (int)IOHidNative.IOHIDValueGetIntegerValue(value);
		}
		catch
		{
			result = 0;
		}
		return result;
	}

    public void SetQueuedElements(List<HidElement> elements)
	{
		this.queuedElements = elements;
    }

    /// <summary>
    /// Does nothing when async updates are off or no queue exists. With a subset set, only the
    /// subset is enqueued; otherwise all top-level elements go in with a second argument of true.
    /// </summary>
    public void QueueElements()
	{
        if (!HidJoystickMonitor.UpdateAsync)
        {
            return;
        }
		if (this.inputQueue != null)
		{
			if (this.queuedElements != null)
			{
				this.inputQueue.EnqueueElements(this.queuedElements);
				return;
			}
			this.inputQueue.EnqueueElements(this.Elements, true);
		}
    }

    /// <summary>
    /// The driver must not be null, since CreateControllerExtension is called on it directly.
    /// </summary>
    public void SetDriver(Rewired.HID.HidOutputReportHandler outputReportHandler, Rewired.HID.Drivers.HIDDeviceDriver driver)
	{
		this.outputReportHandler = outputReportHandler;
		this.driver = driver;
		this.controllerExtension = driver.CreateControllerExtension();
    }

    /// <summary>
    /// Works only in polling mode. A closed device is opened with options 0 for this one report and
    /// closed again afterwards; an already open device stays open.
    /// </summary>
    public bool WriteOutputReport(Rewired.HID.OutputReport report)
	{
		if (this.mode != DeviceMode.Polling)
		{
            Rewired.Logger.LogWarning("Cannot write output report in the current device mode.");
			return false;
		}
		bool openedForWrite = false;
		if (!this.isOpen)
		{
			if (!this.OpenDevice())
			{
				return false;
			}
			openedForWrite = true;
		}
		bool result = this.SendOutputReport(ref report);
		if (openedForWrite)
		{
			this.CloseDevice();
		}
		return result;
    }

    /// <summary>
    /// Usage page and usage ID appear in decimal and hex, e.g. a page of 1 prints as "1 (0x1)".
    /// </summary>
    public string GetInfoString()
	{
		string text = "";
		text += "Device Primary Usage Page = " + this.PrimaryUsage.UsagePage + " (0x" + this.PrimaryUsage.UsagePage.ToString("x") + ")\n";
		text += "Device Primary Usage = " + this.PrimaryUsage.UsageId + " (0x" + this.PrimaryUsage.UsageId.ToString("x") + ")\n";
		text += "Device Ref = " + this.deviceRef + "\n";
		text += "Device Service = " + this.deviceService + "\n";
		text += "Logical Device Number = " + this.logicalDeviceIndex + "\n";
		return text;
    }

    public uint DeviceService
	{
        get
		{
			return this.deviceService;
		}
    }

    public Rewired.HID.DeviceConnectionType ConnectionType
	{
        get
		{
			return this.connectionType;
		}
    }

    public string ProductName
	{
        get
		{
			// Reads the rewritten name after relabelling, since it goes through properties each
			// time.
			string dictionaryValueSafe = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(this.properties, "Product");
			return Rewired.Utils.StringTools.SanitizeDeviceString(dictionaryValueSafe);
		}
    }

    public string ManufacturerName
	{
        get
		{
			return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(this.properties, "Manufacturer"));
		}
    }

    public int VendorId
    {
        get
        {
            // Missing key yields the default long; the cast to int keeps the low 32 bits.
            return (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "VendorID");
        }
    }

    public int ProductId
    {
        get
        {
            return (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "ProductID");
        }
    }

    public Guid ProductGuid
	{
        get
		{
			return this.productGuid;
		}
    }

    public Guid InstanceGuid
	{
        get
		{
			return this.instanceGuid;
		}
    }

    public Rewired.HID.Drivers.HIDDeviceDriver Driver
	{
        get
		{
			return this.driver;
		}
        set
		{
			this.driver = value;
		}
    }

    public Rewired.Controller.Extension ControllerExtension
	{
        get
		{
			return this.controllerExtension;
		}
        set
		{
			this.controllerExtension = value;
		}
    }

    public long LocationId
	{
        get
		{
			return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "LocationID");
		}
    }

    public string SerialNumber
	{
        get
		{
			return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(this.properties, "SerialNumber"));
		}
    }

    public string Transport
	{
        get
		{
			return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(this.properties, "Transport"));
		}
    }

    public long VersionNumber
	{
        get
		{
			return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "VersionNumber");
		}
    }

    public ushort PrimaryUsagePage
	{
        get
		{
			// The ushort cast keeps only the low 16 bits of the stored long.
			return (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "PrimaryUsagePage");
		}
    }

    public ushort PrimaryUsageId
	{
        get
		{
			return (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(this.properties, "PrimaryUsage");
		}
    }

    public void Update()
	{
		this.Update(Rewired.ReInput.currentUpdateLoop);
    }

    /// <summary>
    /// The driver updates before the input reader.
    /// </summary>
    public void Update(Rewired.UpdateLoopType updateLoop)
	{
		if (this.driver != null)
		{
			this.driver.Update(updateLoop);
        }
		if (this.inputReader != null)
		{
			this.inputReader.Update();
        }
    }

    public void UpdateFinished()
	{
    }

    /// <summary>
    /// The device is opened first, with isBlocked choosing option 1 or 0. If opening fails, an
    /// error is logged and isListening stays false. isListening is set only after the mode start,
    /// because both start methods return early when it is already true.
    /// </summary>
    public void StartListening()
	{
		if (this.isListening)
		{
			return;
		}
        uint openOptions;
		if (this.isBlocked)
		{
			openOptions = 1u;
		}
		else
		{
			openOptions = 0u;
		}
		if (!this.OpenDevice(openOptions))
		{
            Rewired.Logger.LogError("Error opening HID device! This device will not function.");
			return;
		}
		switch (this.mode)
		{
		case DeviceMode.Callback:
		    this.StartCallbackMode();
            break;
		case DeviceMode.Polling:
		    this.StartPollingMode();
            break;
		}
		this.isListening = true;
    }

    /// <summary>
    /// Mode teardown runs before isListening is cleared, since both stop methods return early when
    /// it is false; only then is the device closed.
    /// </summary>
    public void StopListening()
	{
		if (!this.isListening)
		{
			return;
		}
		switch (this.mode)
		{
		case DeviceMode.Callback:
            this.StopCallbackMode();
            break;
		case DeviceMode.Polling:
			this.StopPollingMode();
            break;
		}
        this.CloseDevice();
		this.isListening = false;
    }

    /// <summary>
    /// Properties are filled first, then the matching elements are turned into HidElement objects.
    /// Any exception is logged with an entitlement hint and yields false. The primary usage keys
    /// are read with the indexer and unboxed as long, so a missing key or a non-long value also
    /// fails the load.
    /// </summary>
    private bool LoadDeviceInfo()
	{
        bool result = false;
		try
        {
			this.properties = new Dictionary<string, object>();
            HidDeviceReader.AddDeviceInfo(this.deviceRef, this.properties);
			IntPtr[] array = null;
            IntPtr intPtr = IOHidNative.IOHIDDeviceCopyMatchingElements(this.deviceRef, IntPtr.Zero, 0u);
			if (intPtr == IntPtr.Zero)
            {
				throw new Exception("Error creating all device elements array!");
			}
			if ((int)CoreFoundationNative.CFGetTypeID(intPtr) != CfArrayNative.CFArrayGetTypeID())
            {
				throw new Exception("Error creating all device elements array!");
            }
			// Element pointers are read into a managed array before the CFArray is released; only
			// that array reaches CollectElements.
			int num = (int)CoreFoundationNative.CFArrayGetCount(intPtr);
			array = new IntPtr[num];
			for (int i = 0; i < num; i++)
			{
                array[i] = CoreFoundationNative.CFArrayGetValueAtIndex(intPtr, (NativeIntValue)i);
			}
			CoreFoundationNative.CFRelease(intPtr);

			List<object> list = HidDeviceReader.CollectElements(array, true);
			if (list == null)
            {
                throw new Exception("No elements found in device.");
            }
			this.elements = HidElement.CreateElements(list);
			// Counts top-level elements only, not their children.
			this.elementCount = this.elements.Count;
			ushort usagePage = (ushort)((long)this.properties["PrimaryUsagePage"]);
			ushort usageId = (ushort)((long)this.properties["PrimaryUsage"]);
			this.primaryUsage = new HidUsage(usagePage, usageId);
			this.elementsByCookie = new Dictionary<uint, HidElement>();
			this.IndexElements(this.elements);
            result = true;
		}
        catch (Exception ex)
		{
			string text = "An exception was thrown while trying to communicate with HID devices.\n";
            text += "If this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. See Troubleshooting in the documentation for more information.\n\n";
			text += ex;
            Rewired.Logger.LogError(text);
		}
        return result;
    }

    /// <summary>
    /// Recursive and depth-first; if two elements share a cookie, the one visited last stays in the
    /// map.
    /// </summary>
    private void IndexElements(List<HidElement> elements)
	{
		int i = 0;
        while (i < elements.Count)
        {
			HidElement element = elements[i];
			this.elementsByCookie[element.Cookie] = element;
			List<HidElement> children = element.Children;
			if (children != null)
            {
				this.IndexElements(children);
            }
			i++;
        }
    }

    /// <summary>
    /// Acts only when async updates are on; otherwise no queue exists and nothing reaches
    /// InputValueReceived. If queue creation fails, the device is closed. The callback is set and
    /// elements enqueued before the queue is scheduled on the current thread.
    /// </summary>
    private void StartCallbackMode()
	{
		if (this.isListening)
		{
			return;
		}
        if (HidJoystickMonitor.UpdateAsync)
        {
			this.inputQueue = this.CreateQueue(QueueDepth);
            if (this.inputQueue == null)
            {
                this.CloseDevice();
                return;
            }
            this.inputQueue.SetValueCallback(new Action<HidQueue>(this.OnQueueValue));
            this.QueueElements();
            this.inputQueue.ScheduleOnCurrentThread();
        }
    }

    private void StopCallbackMode()
	{
		if (!this.isListening)
		{
			return;
		}
        // The queue is disposed if it was created, and the field is cleared either way.
        if (HidJoystickMonitor.UpdateAsync)
        {
			if (this.inputQueue != null)
			{
				this.inputQueue.Dispose();
			}
			this.inputQueue = null;
        }
    }

    /// <summary>
    /// The reader is created once, sized by MaxInputReportSize. Failures in creating or starting it
    /// return silently. The report handler is attached only after Start succeeds.
    /// </summary>
    private void StartPollingMode()
	{
		if (this.isListening)
		{
			return;
		}
		if (this.inputReader == null)
		{
			try
			{
				this.inputReader = new HidInputReader(this.deviceRef, this.MaxInputReportSize);
			}
			catch
			{
				return;
			}
		}
		try
		{
			this.inputReader.Start();
		}
		catch
		{
			return;
		}
		this.inputReader.InputReport += new HidInputReader.InputReportHandler(this.OnInputReport);
        this.isListening = true;
    }

    /// <summary>
    /// Exceptions from Stop and Dispose are swallowed so the handler is still detached and the
    /// reader still cleared.
    /// </summary>
    private void StopPollingMode()
	{
		if (!this.isListening)
		{
			return;
		}
		if (this.inputReader == null)
		{
			return;
		}
		try
		{
			this.inputReader.Stop();
		}
		catch
		{
        }
		this.inputReader.InputReport -= new HidInputReader.InputReportHandler(this.OnInputReport);
		try
		{
			this.inputReader.Dispose();
		}
		catch
		{
        }
		this.inputReader = null;
		this.isListening = false;
    }

    /// <summary>
    /// Needs a valid report, polling mode and an open device. An IOHIDDeviceSetReport status of 0
    /// gives true; any other status, or an exception, gives false.
    /// </summary>
    private bool SendOutputReport(ref Rewired.HID.OutputReport report)
	{
		if (!report.IsValid)
		{
			return false;
		}
		if (this.mode != DeviceMode.Polling)
		{
			return false;
		}
		if (!this.isOpen)
		{
			return false;
		}
		try
		{
            int num = IOHidNative.IOHIDDeviceSetReport(this.deviceRef, HidPropertyKeys.IOHIDReportType.Output, (NativeIntValue)report.reportId, report.buffer, (NativeIntValue)report.reportLength);
			if (num == 0)
			{
				return true;
			}
		}
		catch
		{
			return false;
		}
		return false;
    }

    /// <summary>
    /// Case-insensitive: "usb" maps to USB, both Bluetooth transport strings map to Bluetooth, and
    /// anything else to Unknown.
    /// </summary>
    private void DetermineConnectionType()
	{
		string transport = this.Transport;
		if (transport.Equals("USB", StringComparison.OrdinalIgnoreCase))
		{
			this.connectionType = Rewired.HID.DeviceConnectionType.USB;
			return;
		}
		if (transport.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) || transport.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase))
		{
			this.connectionType = Rewired.HID.DeviceConnectionType.Bluetooth;
			return;
		}
		this.connectionType = Rewired.HID.DeviceConnectionType.Unknown;
    }

    private bool OpenDevice()
	{
        return this.OpenDevice(0u);
    }

    /// <summary>
    /// Returns true at once if already open; a non-zero IOReturn or an exception leaves isOpen
    /// false.
    /// </summary>
    private bool OpenDevice(uint options)
	{
		if (this.isOpen)
		{
			return true;
		}
		try
		{
            int num = IOHidNative.IOHIDDeviceOpen(this.deviceRef, options);
            if (num != 0)
            {
				return false;
            }
			this.isOpen = true;
			return true;
		}
		catch
		{
			return false;
		}
    }

    private void CloseDevice()
	{
        if (!this.isOpen)
        {
            return;
        }
        try
        {
            // The type-ID check closes only when deviceRef really is an IOHIDDevice; exceptions
            // are swallowed, and isOpen is cleared in every case.
            if ((int)IOHidNative.IOHIDDeviceGetTypeID() == (int)CoreFoundationNative.CFGetTypeID(this.deviceRef))
            {
                IOHidNative.IOHIDDeviceClose(this.deviceRef, 0u);
            }
        }
        catch
        {
        }
		this.isOpen = false;
    }

    private HidQueue CreateQueue(uint depth)
	{
		return HidQueue.Create(this.deviceRef, depth);
    }

    private void OnQueueValue(HidQueue queue)
	{
		if (this.InputValueReceived != null)
		{
			this.InputValueReceived(queue);
		}
    }

    private void OnInputReport(uint reportId, IntPtr report, int reportLength, double timestamp)
	{
		if (this.driver != null)
		{
			this.driver.ParseInputReport(report, reportLength, timestamp);
		}
		if (this.StateChanged != null)
		{
			this.StateChanged();
		}
    }

    /// <summary>
    /// The finalizer passes false, which only sets disposed; native handles are not released on
    /// that path.
    /// </summary>
    ~HidDevice()
	{
		this.Dispose(false);
    }

    public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
    }

    /// <summary>
    /// disposed guards against a second run. StopListening runs before CFRelease so the device is
    /// still valid when it is closed. Each handle is zeroed after release.
    /// </summary>
    private void Dispose(bool disposing)
	{
		if (this.disposed)
		{
			return;
		}
		if (disposing)
		{
			if (this.driver != null)
			{
				this.driver.Dispose();
			}
			if (this.outputReportHandler != null)
			{
				this.outputReportHandler.Dispose();
			}
			this.StopListening();
			if (this.deviceRef != IntPtr.Zero)
			{
	            CoreFoundationNative.CFRelease(this.deviceRef);
				this.deviceRef = IntPtr.Zero;
			}
			if (this.deviceService != 0u && this.serviceRetained)
			{
				IoKitNative.IOObjectRelease(this.deviceService);
				this.deviceService = 0u;
			}
			if (this.releasableRef != IntPtr.Zero)
			{
				CoreFoundationNative.CFRelease(this.releasableRef);
				this.releasableRef = IntPtr.Zero;
			}
			this.properties = null;
		}
		this.disposed = true;
    }

    /// <summary>
    /// Any constructor exception becomes a null result, after the constructor has already disposed
    /// its partial state.
    /// </summary>
    public static HidDevice Create(uint deviceService, int logicalDeviceIndex)
	{
		HidDevice result;
		try
		{
			result = new HidDevice(deviceService, logicalDeviceIndex);
		}
		catch
		{
			result = null;
		}
		return result;
    }

	/// <summary>
	/// Ordering is by location ID, then by logical index, then by kind between Steam pads of two
	/// kinds, then by Steam index within the same kind. A device with a Steam index sorts before
	/// one without.
	/// </summary>
	public static int Compare(HidDevice a, HidDevice b)
	{
		if (a.LocationId > b.LocationId)
		{
			return 1;
		}
		if (a.LocationId < b.LocationId)
		{
			return -1;
		}
		if (a.LogicalDeviceIndex > b.LogicalDeviceIndex)
        {
			return 1;
		}
		if (a.LogicalDeviceIndex < b.LogicalDeviceIndex)
        {
			return -1;
        }
		// Two devices without a kind at the same location and index compare equal.
		if (a.DeviceKind == DeviceKind.None && b.DeviceKind == DeviceKind.None)
		{
			return 0;
		}
		if (a.DeviceKind != b.DeviceKind && a.DeviceKind != DeviceKind.None && b.DeviceKind != DeviceKind.None)
		{
			return a.DeviceKind.CompareTo(b.DeviceKind);
		}
		// Reached when the kinds match or exactly one is None; e.g. same kind with Steam indices 2
		// and 5 gives -1.
		if (a.SteamIndex >= 0 && b.SteamIndex < 0)
		{
			return -1;
		}
		if (b.SteamIndex >= 0 && a.SteamIndex < 0)
		{
			return 1;
		}
		return a.SteamIndex.CompareTo(b.SteamIndex);
	}
}
