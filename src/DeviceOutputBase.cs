using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

// Base class for force feedback device output
internal abstract class DeviceOutputBase : IDisposable, ForceFeedbackBase
{
    protected IntPtr NativeDevice = IntPtr.Zero;
    protected DeviceCapabilities Capabilities;
    // Device information
    protected IntPtr NativeBuffer = IntPtr.Zero;
    /// <summary>
    /// Matches the length of Values, since the constructor sizes that array from ElementCount.
    /// </summary>
    public int Capacity { get { return (int)Capabilities.ElementCount; } } // number of elements
    // other data
    protected bool HasDevice { get { return NativeDevice != IntPtr.Zero; } }
    protected bool HasBuffer { get { return NativeBuffer != IntPtr.Zero; } }

    protected float[] Values = new float[0];

    protected bool IsDirty;

    public DeviceOutputBase(IntPtr deviceRef, DeviceCapabilities capabilities)
    {
        this.NativeDevice = deviceRef;
        this.Capabilities = capabilities;
        // NOTE: This affects methods expecting a specific array size so don't change them
        this.Values = new float[(int)capabilities.ElementCount];
    }

    /// <summary>
    /// Updates the force feedback state.
    /// </summary>
    public virtual void Update()
    {
        // Unchanged state is not committed on every update.
        if (this.IsDirty)
        {
            // Commit to the device
            Commit();
        }
    }

    // This must be called after the command values are set to send them to the effect
    protected virtual void Commit()
    {
        // Do not commit if the values have not been updated
        if (!IsDirty)
            return;

        // Clearing the flag means Update skips Commit until new values mark the object dirty
        // again.
        IsDirty = false;
    }

    protected virtual bool ReleaseFFDevice()
    {
        try
        {
            // Only an Ok result counts; any other result, or an exception, makes this return
            // false.
            if (ForceFeedbackNative.FFReleaseDevice(this.NativeDevice) == FFResult.Ok)
                return true;
        }
        catch { /* Ignore error here and fail safely */ }
        finally
        {
            // Runs even when the release call fails or throws, so a later release never gets the
            // old handle and HasDevice becomes false.
            this.NativeDevice = IntPtr.Zero;
        }
        return false;
    }

    // Implement IDisposable.
    // Do not make this method virtual.
    // A derived class should not be able to override this method.
    public void Dispose()
    {
        Dispose(true);
        // This object will be cleaned up by the Dispose method.
        // Therefore, you should call GC.SupressFinalize to
        // take this object off the finalization queue
        // and prevent finalization code for this object
        // from executing a second time.
        GC.SuppressFinalize(this);
    }

    // Destructor
    ~DeviceOutputBase()
    {
        // Do not re-create Dispose clean-up code here.
        // Calling Dispose(false) is optimal in terms of
        // readability and maintainability.
        Dispose(false);
    }

    /// <summary>
    /// Set after the first release, so repeated Dispose calls or the finalizer do not release
    /// again.
    /// </summary>
    bool disposed;
    // Dispose(bool disposing) executes in two distinct scenarios.
    // If disposing equals true, the method has been called directly
    // or indirectly by a user's code. Managed and unmanaged resources
    // can be disposed.
    // If disposing equals false, the method has been called by the 
    // runtime from inside the finalizer and you should not reference 
    // other objects. Only unmanaged resources can be disposed.
    protected virtual void Dispose(bool disposing)
    {
        // Do nothing if already disposed
        if (this.disposed)
            return;
        // Cleanup
        // Release the device
        ReleaseFFDevice();
        // Note disposing has been done.
        this.disposed = true;
    }
}
