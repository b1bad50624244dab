/*
 * Drives a force-feedback vibration device through native escape requests, turning motor levels in
 * the 0..1 range into bytes. The setters only write Values and mark them dirty, and Commit flushes
 * them. A normal flush queues a left/right byte pair for a single worker thread, whose callback
 * sends Refresh and resends Enable when its interval has passed. The stop paths skip the queue and
 * send at once. One request block points at a two-byte data buffer, and every send rewrites its
 * size and command fields while holding syncRoot.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;


internal class ControllerVibration : DeviceOutputBase, IVibrationDevice {
	private const int DataBufferSize = 2;

	private const uint EnableInBufferSize = 1u;

	private const uint RefreshInBufferSize = 2u;

	private const uint SendByteInBufferSize = 1u;

	private const uint DisableInBufferSize = 0u;

	private const float RefreshInterval = 1.5f;

	private const float EnableInterval = 5f;

	private const int QueueThreadCount = 1;

	private const int QueueStartDelay = 0;

	private const int QueueMaxLength = 60;

	private const bool QueueDropOldest = false;

	/// <summary>
	/// Measured on ReInput.unscaledTime, while nextEnableTime uses ReInput.realTime.
	/// </summary>
	private double nextRefreshTime;

	private double nextEnableTime;

	private object syncRoot;

	private NativeBuffer requestBuffer;

	private NativeBuffer dataBuffer;

	private ThreadedMessageQueue<MotorPair> messageQueue;

	private bool disposed;

	public unsafe ControllerVibration(IntPtr deviceRef, DeviceCapabilities capabilities) : base(deviceRef, capabilities)
	{
		try
		{
			syncRoot = new object();
			dataBuffer = new NativeBuffer(DataBufferSize);
			requestBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IoctlRequest)));
			// The request header is filled once here; because InBuffer points at dataBuffer, later
			// sends only fill the data bytes and set the size and command.
			ref IoctlRequest reference = ref *(IoctlRequest*)(void*)(IntPtr)requestBuffer.Pointer;
			reference.Size = (uint)Marshal.SizeOf(typeof(IoctlRequest));
			reference.InBuffer = (IntPtr)dataBuffer;
			// Enable goes out before the queue exists, and the callback waits 5 seconds of
			// realTime before resending it.
			SendEnable();
			nextEnableTime = ReInput.realTime + EnableInterval;
			messageQueue = new ThreadedMessageQueue<MotorPair>(QueueThreadCount, QueueMaxLength, QueueStartDelay, QueueDropOldest, OnMotorPairDequeued);
		}
		catch (Exception)
		{
			throw;
		}
	}

	public void SetMotorLevels(float leftLevel, float rightLevel)
	{
		if (!HasDevice || Capacity == 0)
		{
			return;
		}
		// The right motor is only written when Capacity is above 1.
		Values[0] = MathTools.Clamp01(leftLevel);
		if (Capacity > 1)
		{
			Values[1] = MathTools.Clamp01(rightLevel);
		}
		IsDirty = true;
	}

	public void SendRawByte(byte value)
	{
		if (!HasDevice)
		{
			return;
		}
		lock (syncRoot)
		{
			dataBuffer.Write(value, 0);
			SendCommand(ReportCommand.SendByte);
		}
	}

	public void RequestDisable()
	{
		if (!HasDevice)
		{
			return;
		}
		lock (syncRoot)
		{
			SendCommand(ReportCommand.Disable);
		}
	}

	public override void Update()
	{
		base.Update();
		RefreshIfActive();
	}

	protected override void Commit()
	{
		FlushValues();
		base.Commit();
	}

	public void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors)
	{
		if (!HasDevice || motorIndex < 0 || motorIndex >= Capacity)
		{
			return;
		}
		if (stopOtherMotors)
		{
			// Clearing before the assignment leaves only motorIndex running.
			Array.Clear(Values, 0, Values.Length);
		}
		Values[motorIndex] = MathTools.Clamp01(motorLevel);
		IsDirty = true;
	}

	public void StopVibration()
	{
		if (!HasDevice || Capacity == 0)
		{
			return;
		}
		Array.Clear(Values, 0, Values.Length);
		// Going through Commit queues the zeros like any other update.
		Commit();
	}

	public void StopAndCommit()
	{
		if (!HasDevice || Capacity == 0)
		{
			return;
		}
		Array.Clear(Values, 0, Values.Length);
		// This sends synchronously instead of through the queue, which Dispose has already shut
		// down when it calls this.
		lock (syncRoot)
		{
			base.Commit();
			FlushValues(false);
		}
	}

	private void FlushValues(bool useQueue = true)
	{
		if (!HasDevice || Capacity == 0)
		{
			return;
		}
		if (useQueue)
		{
			float left = Capacity > 0 ? Values[0] : 0f;
			float right = Capacity > 1 ? Values[1] : 0f;
			// Levels scale to bytes by truncation: 0.5 gives 127.5, which becomes 127.
			MotorPair item = new MotorPair((byte)MathTools.Clamp((int)(left * 255f), 0, 255), (byte)MathTools.Clamp((int)(right * 255f), 0, 255));
			messageQueue.Enqueue(item);
		}
		else
		{
			lock (syncRoot)
			{
				SendEnable();
				// The bound is the smaller of the two data bytes and Values; with one motor, byte
				// 1 keeps whatever it held before.
				for (int i = 0; i < dataBuffer.Length && i < Values.Length; i++)
				{
					dataBuffer.Write((byte)MathTools.Clamp((int)(Values[i] * 255f), 0, 255), i);
				}
				SendCommand(ReportCommand.Refresh);
			}
		}
		// Each flush pushes the periodic re-send 1.5 seconds out.
		nextRefreshTime = ReInput.unscaledTime + RefreshInterval;
	}

	private void SendEnable()
	{
		lock (syncRoot)
		{
			dataBuffer[0] = 1;
			SendCommand(ReportCommand.Enable);
		}
	}

	private void RefreshIfActive()
	{
		if (!HasDevice || Capacity == 0)
		{
			return;
		}
		if (ReInput.unscaledTime < nextRefreshTime)
		{
			return;
		}
		bool active = false;
		for (int i = 0; i < Values.Length; i++)
		{
			// Negative or near-zero levels count as idle, so an all-idle device is not re-sent.
			if (Values[i] < 0f || MathTools.Approximately(Values[i], 0f))
			{
				continue;
			}
			active = true;
			break;
		}
		if (active)
		{
			Commit();
		}
	}

	/// <summary>
	/// Gives how many bytes of dataBuffer each command carries: Enable 1, Refresh 2, SendByte 1,
	/// Disable 0.
	/// </summary>
	private uint GetInBufferSize(ReportCommand command)
	{
		switch (command)
		{
		case ReportCommand.Enable:
			return EnableInBufferSize;
		case ReportCommand.Refresh:
			return RefreshInBufferSize;
		case ReportCommand.SendByte:
			return SendByteInBufferSize;
		case ReportCommand.Disable:
			return DisableInBufferSize;
		default:
			throw new ArgumentOutOfRangeException("command");
		}
	}

	private void OnMotorPairDequeued(MotorPair pair)
	{
		lock (syncRoot)
		{
			double now = ReInput.realTime;
			// Enable is sent at most once per 5 seconds, and before the Refresh it accompanies.
			if (now >= nextEnableTime)
			{
				SendEnable();
				nextEnableTime = now + EnableInterval;
			}
			dataBuffer[0] = pair.LeftMotor;
			dataBuffer[1] = pair.RightMotor;
			SendCommand(ReportCommand.Refresh);
		}
	}

	private unsafe void SendCommand(ReportCommand command)
	{
		if (!HasDevice)
		{
			return;
		}
		// Monitor locks are reentrant, so callers that already hold syncRoot can call this.
		lock (syncRoot)
		{
			ref IoctlRequest reference = ref *(IoctlRequest*)(void*)(IntPtr)requestBuffer.Pointer;
			reference.InBufferSize = GetInBufferSize(command);
			reference.Command = (uint)command;
			try
			{
				// Exceptions from the native call stop here, so neither callers nor the queue
				// thread are interrupted.
				ForceFeedbackNative.FFDeviceEscape(NativeDevice, (IntPtr)requestBuffer);
			}
			catch (Exception)
			{
			}
		}
	}

	~ControllerVibration()
	{
		Dispose(false);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposed)
		{
			return;
		}
		if (disposing)
		{
			// Order matters: stop the queue thread, send zeros directly, then free the buffers it
			// used.
			if (messageQueue != null)
			{
				messageQueue.Dispose();
			}
			StopAndCommit();
			lock (syncRoot)
			{
				if (dataBuffer != null)
				{
					dataBuffer.Dispose();
				}
				if (requestBuffer != null)
				{
					requestBuffer.Dispose();
				}
			}
		}
		// On the finalizer path only the flag is set and the base is called.
		disposed = true;
		base.Dispose(disposing);
	}

	private struct MotorPair {
		public byte LeftMotor;

		public byte RightMotor;

		public MotorPair(byte left, byte right)
		{
			LeftMotor = left;
			RightMotor = right;
		}
	}

	private enum ReportCommand : uint {
		Enable = 0u,
		Refresh = 1u,
		SendByte = 2u,
		Disable = 3u
	}

	private enum PadButton : byte {
		Button1 = 0,
		Button2 = 1,
		Button3 = 2,
		Button4 = 3,
		Button5 = 4,
		Button6 = 5,
		Button7 = 6,
		Button8 = 7,
		Button9 = 8,
		Button10 = 9,
		Button11 = 10,
		Button12 = 11
	}
}
