/*
 * Receives HID input reports from a native device handle and raises them through the InputReport
 * event with a timestamp. Start runs three steps in order: it allocates the native report buffer
 * and callback delegate, registers that callback for the device with this object's tracker id as
 * context, and schedules the device on the calling thread's run loop. Stop undoes these steps in
 * reverse order. The static callback finds the instance again through the tracker id, because the
 * native side only carries an integer context.
 */
using System;
using System.Runtime.CompilerServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Interfaces;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Data;
using UnityEngine;
using UnityEngine.Scripting;

internal sealed class HidInputReader : IDisposable
{
	public delegate void InputReportHandler(uint reportId, IntPtr report, int reportLength, double timestamp);
	private readonly nint _deviceRef;
	private readonly int _maxInputReportSize;
	private readonly uint _instanceId;
	/// <summary>
	/// Retained run loop the device is scheduled on; it is released in UnscheduleFromRunLoop.
	/// </summary>
	private IntPtr _runLoop;
	private NativeBuffer _reportBuffer;
	/// <summary>
	/// Held in a field so the delegate handed to native code stays reachable while it is
	/// registered.
	/// </summary>
	private IOHidNative.NativeReportCallback _reportCallback;
	private bool _isRunning;
	private bool _disposed;
	public event InputReportHandler InputReport;
	public HidInputReader(IntPtr deviceRef, int maxInputReportSize)
	{
		_deviceRef = deviceRef;
		_maxInputReportSize = maxInputReportSize;
		// The returned id is the native callback context that OnInputReport uses to look this
		// instance up.
		_instanceId = ObjectInstanceTracker.Default.Register(this);
	}
	public void Update()
	{
	}
	public void Start()
	{
		if (_deviceRef == IntPtr.Zero)
		{
			return;
		}
		if (_isRunning)
		{
			return;
		}
		try
		{
			// Each step needs the previous one to have succeeded; any failure returns with
			// _isRunning still false.
			if (!CreateBuffers())
			{
				return;
			}
			if (!RegisterCallback())
			{
				return;
			}
			if (!ScheduleWithRunLoop())
			{
				return;
			}
		}
		catch (Exception ex)
		{
			return;
		}
		// Set only after all three steps succeed, so Stop tears down only a fully started reader.
		_isRunning = true;
	}
	public void Stop()
	{
		if (_deviceRef != IntPtr.Zero && _isRunning)
		{
			try
			{
				// The run loop is unscheduled first, so it stops delivering reports before the
				// callback and buffer are released.
				UnscheduleFromRunLoop();
				UnregisterCallback();
				ReleaseBuffers();
			}
			catch (Exception ex)
			{
			}
			_isRunning = false;
		}
	}
	private bool CreateBuffers()
	{
		try
		{
			if (_reportBuffer == null)
			{
				_reportBuffer = new NativeBuffer(_maxInputReportSize);
			}
			if (_reportCallback == null)
			{
				_reportCallback = OnInputReport;
			}
			return true;
		}
		catch (Exception ex)
		{
			return false;
		}
	}
	private bool ReleaseBuffers()
	{
		try
		{
			if (_reportBuffer != null)
			{
				_reportBuffer.Dispose();
				_reportBuffer = null;
			}
			if (_reportCallback != null)
			{
				_reportCallback = null;
			}
			return true;
		}
		catch (Exception ex)
		{
			return false;
		}
	}
	private bool RegisterCallback()
	{
		try
		{
			// The native side writes each report into _reportBuffer, up to its length, and passes
			// the instance id back as the context pointer.
			IOHidNative.IOHIDDeviceRegisterInputReportCallback(_deviceRef, (IntPtr)_reportBuffer, (NativeIntValue)_reportBuffer.Length, _reportCallback, new IntPtr((int)_instanceId));
			return true;
		}
		catch
		{
			return false;
		}
	}
	private bool UnregisterCallback()
	{
		try
		{
			// Registering a null callback with an empty buffer clears the earlier registration.
			IOHidNative.IOHIDDeviceRegisterInputReportCallback(_deviceRef, IntPtr.Zero, (NativeIntValue)0, null, IntPtr.Zero);
			return true;
		}
		catch
		{
			return false;
		}
	}
	private bool ScheduleWithRunLoop()
	{
		if (_deviceRef == IntPtr.Zero)
		{
			return false;
		}
		IntPtr runLoop;
		try
		{
			runLoop = CoreFoundationNative.CFRunLoopGetCurrent();
		}
		catch
		{
			return false;
		}
		try
		{
			// Retained so the run loop reference stays valid until UnscheduleFromRunLoop releases
			// it.
			_runLoop = CoreFoundationNative.CFRetain(runLoop);
		}
		catch
		{
			return false;
		}
		try
		{
			// Reports are then delivered on the thread that owns this run loop, which is the
			// thread that called Start.
			IOHidNative.IOHIDDeviceScheduleWithRunLoop(_deviceRef, _runLoop, CoreFoundationNative.IOHIDRunLoopMode);
		}
		catch
		{
			if (_runLoop != IntPtr.Zero)
			{
				CoreFoundationNative.CFRelease(_runLoop);
			}
			return false;
		}
		return true;
	}
	private bool UnscheduleFromRunLoop()
	{
		if (_deviceRef == IntPtr.Zero)
		{
			return false;
		}
		if (_runLoop == IntPtr.Zero)
		{
			return false;
		}
		try
		{
			IOHidNative.IOHIDDeviceUnscheduleFromRunLoop(_deviceRef, _runLoop, CoreFoundationNative.IOHIDRunLoopMode);
		}
		catch
		{
			return false;
		}
		try
		{
			// Balances the CFRetain taken in ScheduleWithRunLoop.
			CoreFoundationNative.CFRelease(_runLoop);
			return true;
		}
		catch
		{
			return false;
		}
	}

	[MonoPInvokeCallback(typeof(IOHidNative.NativeReportCallback))]
	private static void OnInputReport(IntPtr context, int result, nint sender, HidPropertyKeys.IOHIDReportType type, uint reportId, nint report, NativeIntValue reportLength)
	{
		HidInputReader reader = null;
		// A nonzero result is an error status, so the report is dropped.
		if (result != 0)
		{
			return;
		}
		if ((int)reportLength <= 0)
		{
			return;
		}
		if (report == IntPtr.Zero)
		{
			return;
		}
		// Only input reports are accepted; any other report type is ignored.
		if (type != HidPropertyKeys.IOHIDReportType.Input)
		{
			return;
		}
		// The lookup fails once the reader has been unregistered in Dispose, and the report is
		// then discarded.
		if (!ObjectInstanceTracker.Default.TryGetInstance<HidInputReader>((uint)context.ToInt32(), out reader))
		{
			return;
		}
		// Copied to a local so that an unsubscribe between the null check and the call cannot
		// leave it null.
		InputReportHandler handler = reader.InputReport;
		if (handler == null)
		{
			return;
		}
		handler(reportId, report, (int)reportLength, ReInput.realTime);
	}
	~HidInputReader()
	{
		Dispose(disposing: false);
	}
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
	private void Dispose(bool disposing)
	{
		if (_disposed)
		{
			return;
		}
		// Stop and tracker removal run only on an explicit Dispose; the finalizer path just marks
		// the object disposed.
		if (disposing)
		{
			Stop();
			ObjectInstanceTracker.Default.Unregister(_instanceId);
		}
		_disposed = true;
	}
}
