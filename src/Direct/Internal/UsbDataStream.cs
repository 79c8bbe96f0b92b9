/*
 * Wraps a Windows device handle opened for overlapped I/O as a Stream and tracks each transfer
 * with a UsbAsyncResult. BeginRead, BeginWrite and BeginDeviceIOControl pin the caller's buffer
 * with Overlapped.Pack. They then pass its address to ReadFile, WriteFile or DeviceIoControl, with
 * the result's event as the OVERLAPPED event. The thread-pool completion port then calls
 * AsyncFSCallback, which stores the byte count and error code, marks the result complete, runs any
 * user callback and frees the overlapped. All End methods share EndOperation, which waits with the
 * static read or write timeout, cancels pending I/O on expiry and returns the count. Open must run
 * first, since it creates the handle, binds it to the thread pool and sets comm timeouts.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Threading;
using Zebra.Sdk.Comm.Usb.Direct.Internal;
using System.IO;


namespace Zebra.Sdk.Comm.Usb.Direct.Internal
{
    /// <summary>
    /// This class keeps track of an asynchronous operation while it proceeds.
    /// It is passed as an argument to the callback.
    /// It also implements the IAsyncResult interface, because this is required.
    /// </summary>
    internal class UsbAsyncResult : IAsyncResult, IDisposable
    {
        /// <summary>
        /// Manual-reset and initially unsignaled; its handle becomes the OVERLAPPED event, so the
        /// OS signals it when the transfer finishes and it stays signaled for every later wait.
        /// </summary>
        private readonly ManualResetEvent m_WaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Set by EndOperation on the first End call, so a second End on the same result throws
        /// instead of waiting again.
        /// </summary>
        internal bool m_bEndOperationCalled;

        /// <summary>
        /// Fixed at construction; EndOperation compares it with the End method's kind, so a result
        /// from BeginDeviceIOControl (false) passes EndWrite and EndDeviceIOControl but not
        /// EndRead.
        /// </summary>
        internal readonly bool m_bIsRead;
        /// <summary>
        /// Byte count reported by the completion callback; EndOperation returns it.
        /// </summary>
        internal int m_nReadWritten;
        /// <summary>
        /// Set only by AsyncFSCallback, after the count and error code are stored, so a waiter that
        /// sees true also sees both values.
        /// </summary>
        internal bool m_bCompleted;
        /// <summary>
        /// Set when the native call returns true at once; EndOperation ignores it and still waits
        /// for m_bCompleted, which only AsyncFSCallback sets.
        /// </summary>
        internal bool m_bCompletedSynchronously;
        /// <summary>
        /// Win32 code passed to the completion callback; zero means success.
        /// </summary>
        internal uint m_nErrorCode;

        internal bool EndOperationCalled
        { get { return m_bEndOperationCalled; } }

        //IAsyncResult interface
        public bool IsCompleted
        { get { return m_bCompleted; } }
        private readonly object m_StateObject;
        public bool CompletedSynchronously
        { get { return m_bCompletedSynchronously; } }
        public object AsyncState
        { get { return m_StateObject; } }
        public System.Threading.WaitHandle AsyncWaitHandle
        { get { return m_WaitHandle; } }

        /// <summary>
        /// Optional user callback, invoked by AsyncFSCallback with this result before the
        /// overlapped is freed; null on the Read, Write and DeviceIOControl paths.
        /// </summary>
        private readonly AsyncCallback m_Callback;
        public AsyncCallback Callback
        { get { return m_Callback; } }

        private readonly System.Runtime.InteropServices.GCHandle m_gchBuffer;

        public UsbAsyncResult(object stateObject, AsyncCallback callback, bool bIsRead, System.Runtime.InteropServices.GCHandle gchBuffer)
        {
            m_StateObject = stateObject;
            m_Callback = callback;
            m_bIsRead = bIsRead;
            m_gchBuffer = gchBuffer;
        }

        /// <summary>
        /// Closes the wait handle; EndOperation's using block calls this on every exit, so the
        /// result cannot be waited on afterwards.
        /// </summary>
        public void Dispose()
        {
            m_WaitHandle.Close();
        }
    }

    /// <summary>
    /// This class allows raw overlapped IO communication with usb printer devices.
    /// 
    /// A timeout is used while waiting for the completion of overlapped
    /// operations; when it expires the pending IO is cancelled and an
    /// IOException is thrown. The timeouts are changeable by the user.
    /// </summary>
    internal class UsbDataStream : Stream, IDisposable
    {
        /// <summary>
        /// Created once in the constructor so every Pack call receives the same delegate, which the
        /// thread pool invokes on completion.
        /// </summary>
        private readonly System.Threading.IOCompletionCallback m_IOCompletionCallback;

        private SafeFileHandle m_hFile;
        private readonly bool m_bRead;
        private readonly bool m_bWrite;
        /// <summary>
        /// Static, in milliseconds, and shared by all streams: how long EndOperation waits before
        /// cancelling a write or control request.
        /// </summary>
        private static int MAX_WRITE_TIMEOUT = 5000;
        /// <summary>
        /// Read counterpart; at the default of 20000, a read that gets no data blocks EndRead for
        /// 20 seconds, then CancelIo runs and an IOException is thrown.
        /// </summary>
        private static int MAX_READ_TIMEOUT = 20000;

        public override bool CanRead
        {
            get
            {
                return m_bRead;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return m_bWrite;
            }
        }

        /// <summary>
        /// Always false, so callers know that Length, Position, Seek and SetLength throw
        /// NotSupportedException.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException("Length isn't supported on usb ports.");
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("Seek isn't supported on usb ports.");
            }

            set
            {
                throw new NotSupportedException("Seek isn't supported on usb ports.");
            }
        }

        /// <summary>
        /// Changing this affects every open stream, since the backing field is static.
        /// </summary>
        public static int MaxReadTimeout
        {
            get { return MAX_READ_TIMEOUT; }
            set { MAX_READ_TIMEOUT = value; }
        }

        public static int MaxWriteTimeout
        {
            get { return MAX_WRITE_TIMEOUT; }
            set { MAX_WRITE_TIMEOUT = value; }
        }
        /// <summary>
        /// Can be used to create an instance of a UsbDataStream from a name.
        /// </summary>
        public UsbDataStream(string symbolicName, ref SafeHandle deviceHandle)
            : this(System.IO.FileAccess.ReadWrite)
        {
            Open(symbolicName, ref deviceHandle);
        }

        /// <summary>
        /// Only the Read and Write bits of access are kept; Open turns them into GENERIC_READ and
        /// GENERIC_WRITE, so a stream built with Write alone opens the device without read access.
        /// </summary>
        protected unsafe UsbDataStream(FileAccess access)
        {
            m_bRead = (access & FileAccess.Read) != 0;
            m_bWrite = (access & FileAccess.Write) != 0;

            m_IOCompletionCallback = AsyncFSCallback;
        }

        /// <summary>
        /// Opens the usb device.
        /// </summary>
        /// <exception cref="IOException"></exception>
        public void Open(string symbolicName, ref SafeHandle deviceHandle)
        {
            // Close sets m_hFile back to null, so a closed stream can be opened again while an
            // open one cannot.
            if (m_hFile != null)
                throw new System.IO.IOException("Stream already opened.");


            // Open the handle to the device.
            m_hFile = NativeMethods.CreateFile(
                    symbolicName,                                       // Device name
                    (uint)((m_bRead ? NativeMethods.GENERIC_READ : 0) | (m_bWrite ? NativeMethods.GENERIC_WRITE : 0)), // Access mode
                    0,                                  // Share mode
                    IntPtr.Zero,                 // No security attributes
                    NativeMethods.OPEN_EXISTING,        // Open existing device only
                    (uint)NativeMethods.FILE_FLAG_OVERLAPPED, // Overlapped I/O
                    IntPtr.Zero);

            // Read immediately after CreateFile, before any other call can overwrite the thread's
            // last error.
            int errValue = Marshal.GetLastWin32Error();

            // If the device couldn't be opened, throw an exception
            if (m_hFile.IsInvalid || m_hFile.DangerousGetHandle() == NativeMethods.INVALID_HANDLE_VALUE)
            {
                // Cleared so a failed open leaves the stream unopened and a retry does not hit the
                // already-opened check.
                m_hFile = null;
                throw new System.IO.IOException(string.Format("Unable to connect to USB device '{0}'", symbolicName));
            }

            // The caller gets the same SafeHandle object, so closing it there also closes this
            // stream's handle.
            deviceHandle = m_hFile;


            // Associate the device handle with the completion port.
            ThreadPool.BindHandle(m_hFile);
            // Interval timeout 50 and write multiplier 50 per byte, constants zero; under
            // COMMTIMEOUTS rules a 100-byte write is allowed 5000 ms in total. It needs m_hFile,
            // so it follows CreateFile.
            SetTimeouts(50, 0, 0, 50, 0);
        }

        public override void Close()
        {
            // Stream.Close runs Dispose(true) first, which disposes m_hFile without clearing it;
            // the block below closes it again and drops the reference.
            base.Close();

            if (m_hFile != null)
            {
                m_hFile.Close();
                m_hFile.Dispose();
                m_hFile = null;
            }
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // Clears the thread's last error so the code read after ReadFile belongs to this call.
            NativeMethods.SetLastError(0);

            //prepare native overlapped structure

            System.Runtime.InteropServices.GCHandle gchBuffer = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);

            // true marks a read result, so only EndRead accepts it.
            UsbAsyncResult ar = new UsbAsyncResult(state, callback, true, gchBuffer);
            //we need this so that we can wait for the call to finish
            Overlapped o = new Overlapped(0, 0, ar.AsyncWaitHandle.SafeWaitHandle.DangerousGetHandle(), ar);

            unsafe
            {
                try
                {
                    // Pack pins the caller's buffer until the overlapped is freed, so it stays put
                    // while the device fills it; gchBuffer only gives its address.
                    NativeOverlapped* nativeOverlapped = o.Pack(m_IOCompletionCallback, buffer);
                    byte* intPtr;

                    // Pinned address plus offset: with offset 16 the device fills buffer[16]
                    // onward. The address is taken before gchBuffer is freed just below; the pin
                    // from Pack keeps it valid after that.
                    intPtr = (byte*)(gchBuffer.AddrOfPinnedObject().ToInt64() + offset);

                    if (gchBuffer.IsAllocated)
                        gchBuffer.Free();
                    uint n;
                    // A true return means the read finished at once; the result is returned and
                    // EndRead still waits until AsyncFSCallback marks it complete.
                    if (NativeMethods.ReadFile(m_hFile, intPtr, (uint)count, out n, nativeOverlapped))
                    {
                        ar.m_bCompletedSynchronously = true;
                        return ar;
                    }

                    int err = Marshal.GetLastWin32Error();
                    // A pending result is returned for EndRead to wait on; any other error frees
                    // the overlapped and the result's wait handle, and throws with the Win32 code.
                    if (err == NativeMethods.ERROR_IO_PENDING)
                        return ar;

                    System.Threading.Overlapped.Free(nativeOverlapped);
                    ar.Dispose();
                    throw new System.IO.IOException(string.Format("Unable to initialize read. Error code: {0}", err.ToString()));
                }
                finally
                {
                    // Covers a throw before the early Free, such as from Pack, so the extra pin is
                    // released on that path too.
                    if (gchBuffer.IsAllocated)
                        gchBuffer.Free();
                }
            }
        }

        /// <summary>
        /// Public entry with no callback or state; the result goes to EndDeviceIOControl.
        /// </summary>
        public IAsyncResult BeginDeviceIOControl(uint ctlCode, byte[] outData, uint outBufferSize)
        {
            return BeginDeviceIOControl(ctlCode, outData, outBufferSize, null, null);
        }

        private IAsyncResult BeginDeviceIOControl(uint ctlCode, byte[] outData, uint outBufferSize, AsyncCallback callback, object state)
        {
            NativeMethods.SetLastError(0);

            //prepare native overlapped structure
            GCHandle gchBuffer = System.Runtime.InteropServices.GCHandle.Alloc(outData, GCHandleType.Pinned);

            // false lets EndWrite or EndDeviceIOControl accept the result, since both check for a
            // non-read result.
            UsbAsyncResult ar = new UsbAsyncResult(state, callback, false, gchBuffer);
            //we need this so that we can wait for the call to finish
            Overlapped o = new Overlapped(0, 0, ar.AsyncWaitHandle.SafeWaitHandle.DangerousGetHandle(), ar);
            unsafe
            {
                try
                {
                    // The reply always lands at the start of outData.
                    int offsetToBuffer = 0;
                    // Pack pins outData until the overlapped is freed, so the reply lands in it.
                    NativeOverlapped* nativeOverlapped = o.Pack(m_IOCompletionCallback, outData);

                    byte* intPtr;
                    intPtr = (byte*)(gchBuffer.AddrOfPinnedObject().ToInt64() + offsetToBuffer);

                    if (gchBuffer.IsAllocated)
                        gchBuffer.Free();

                    uint inbufferSize = 0;

                    // No input buffer is sent; up to outBufferSize reply bytes go to outData, and
                    // the count returned later comes from the completion callback, not from
                    // inbufferSize.
                    if (NativeMethods.DeviceIoControl(m_hFile, ctlCode, IntPtr.Zero, 0, intPtr, outBufferSize, ref inbufferSize, nativeOverlapped))
                    {
                        ar.m_bCompletedSynchronously = true;
                        return ar;
                    }

                    int err = Marshal.GetLastWin32Error();
                    if (err == NativeMethods.ERROR_IO_PENDING)
                        return ar;

                    System.Threading.Overlapped.Free(nativeOverlapped);
                    ar.Dispose();
                    throw new System.IO.IOException(string.Format("Unable to initialize write. Error code: {0}", err.ToString()));
                }
                finally
                {
                    if (gchBuffer.IsAllocated)
                        gchBuffer.Free();
                }
            }
        }

        public override unsafe IAsyncResult BeginWrite(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state)
        {
            NativeMethods.SetLastError(0);

            //prepare native overlapped structure

            System.Runtime.InteropServices.GCHandle gchBuffer = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);

            // false marks a write result for EndWrite.
            UsbAsyncResult ar = new UsbAsyncResult(state, callback, false, gchBuffer);
            //we need this so that we can wait for the call to finish
            Overlapped o = new Overlapped(0, 0, ar.AsyncWaitHandle.SafeWaitHandle.DangerousGetHandle(), ar);

            try
            {
                // Pack pins the caller's buffer until the overlapped is freed, so the device
                // reads the bytes given.
                NativeOverlapped* nativeOverlapped = o.Pack(m_IOCompletionCallback, buffer);
                byte* intPtr;

                intPtr = (byte*)(gchBuffer.AddrOfPinnedObject().ToInt64() + offset);

                if (gchBuffer.IsAllocated)
                    gchBuffer.Free();
                uint n;
                // Writes count bytes starting at buffer[offset]; even an immediate success still
                // goes through EndWrite, which waits for the callback.
                if (NativeMethods.WriteFile(m_hFile, intPtr, (uint)count, out n, nativeOverlapped))
                {
                    ar.m_bCompletedSynchronously = true;
                    return ar;
                }

                int err = Marshal.GetLastWin32Error();
                if (err == NativeMethods.ERROR_IO_PENDING)
                    return ar;

                System.Threading.Overlapped.Free(nativeOverlapped);
                ar.Dispose();
                throw new System.IO.IOException(string.Format("Unable to initialize write. Error code: {0}", err.ToString()));
            }
            finally
            {
                if (gchBuffer.IsAllocated)
                    gchBuffer.Free();
            }
        }

        /// <summary>
        /// Shared by all End methods. The cast throws for a result not made by this class; the
        /// using block disposes the result's wait handle on every exit, including the throws below.
        /// </summary>
        int EndOperation(IAsyncResult asyncResult, bool isRead)
        {
            using (UsbAsyncResult ar = (UsbAsyncResult)asyncResult)
            {
                if (ar.m_bIsRead != isRead)
                    throw new IOException("Invalid parameter: IAsyncResult is not from a " + (isRead ? "read" : "write"));
                if (ar.EndOperationCalled)
                    throw new IOException("End" + (isRead ? "Read" : "Write") + " called twice for the same operation.");

                // Marked before waiting, so even a timed-out operation cannot be ended a second
                // time.
                ar.m_bEndOperationCalled = true;

                // The event can be signaled before the callback sets m_bCompleted; as it is
                // manual-reset, WaitOne then returns at once and the loop rechecks until the flag
                // is true.
                while (!ar.m_bCompleted)
                {
                    // Each wait uses the full static timeout for the operation's kind;
                    // DeviceIoControl results use the write timeout.
                    if (!ar.AsyncWaitHandle.WaitOne(isRead ? MAX_READ_TIMEOUT : MAX_WRITE_TIMEOUT, false))
                    {
                        // CancelIo cancels the I/O this thread issued on the handle before the
                        // timeout is reported.
                        NativeMethods.CancelIo(m_hFile.DangerousGetHandle());
                        throw new IOException(string.Format("{0} operation timed-out: {1}", (isRead ? "Read" : "Write"), Marshal.GetLastWin32Error()));
                    }
                }

                // ERROR_OPERATION_ABORTED, as reported after a cancel, is not treated as an error;
                // the byte count received so far is returned.
                if (ar.m_nErrorCode != NativeMethods.ERROR_SUCCESS && ar.m_nErrorCode != NativeMethods.ERROR_OPERATION_ABORTED)
                {
                    NativeMethods.CancelIo(m_hFile.DangerousGetHandle());
                    throw new IOException((isRead ? "Read" : "Write") + " operation finished with errorcode: " + ar.m_nErrorCode);
                }


                // For a read this can be less than requested, and zero is a possible result.
                return ar.m_nReadWritten;
            }
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return EndOperation(asyncResult, true);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            EndOperation(asyncResult, false);
        }

        public int EndDeviceIOControl(IAsyncResult asyncResult)
        {
            return EndOperation(asyncResult, false);
        }

        /// <summary>
        /// Blocks until the read completes or MaxReadTimeout expires; returns the bytes actually
        /// received.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return EndRead(BeginRead(buffer, offset, count, null, null));

        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EndWrite(BeginWrite(buffer, offset, count, null, null));

        }

        /// <summary>
        /// Runs the control request synchronously and returns the reply length written into buffer.
        /// </summary>
        public int DeviceIOControl(uint ctlCode, byte[] buffer, uint bufferSize)
        {
            return EndDeviceIOControl(BeginDeviceIOControl(ctlCode, buffer, bufferSize));
        }

        public override void Flush()
        {

            NativeMethods.FlushFileBuffers(m_hFile);

        }

        public override void SetLength(long nLength)
        {
            throw new NotSupportedException("SetLength isn't supported on usb ports.");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Seek isn't supported on usb ports.");
        }

        /// <summary>
        /// Fills a COMMTIMEOUTS structure and applies it to the open handle; Open calls this, and
        /// m_hFile must already be set.
        /// </summary>
        public void SetTimeouts(int ReadIntervalTimeout, int ReadTotalTimeoutMultiplier, int ReadTotalTimeoutConstant, int WriteTotalTimeoutMultiplier, int WriteTotalTimeoutConstant)
        {
            NativeMethods.COMMTIMEOUTS ct = new NativeMethods.COMMTIMEOUTS();
            ct.ReadIntervalTimeout = ReadIntervalTimeout;
            ct.ReadTotalTimeoutConstant = ReadTotalTimeoutConstant;
            ct.ReadTotalTimeoutMultiplier = ReadTotalTimeoutMultiplier;
            ct.WriteTotalTimeoutConstant = WriteTotalTimeoutConstant;
            ct.WriteTotalTimeoutMultiplier = WriteTotalTimeoutMultiplier;
            NativeMethods.SetCommTimeouts(m_hFile, ref ct);
        }

        /// <summary>
        /// Runs on a thread-pool I/O thread when the OS completes a Begin call. Unpack returns the
        /// Overlapped built there, whose AsyncResult is the UsbAsyncResult; count and error code
        /// are stored before m_bCompleted so EndOperation reads final values.
        /// </summary>
        unsafe void AsyncFSCallback(uint errorCode, uint numBytes, System.Threading.NativeOverlapped* pOverlapped)
        {
            System.Threading.Overlapped o = System.Threading.Overlapped.Unpack(pOverlapped);
            UsbAsyncResult ar = (UsbAsyncResult)o.AsyncResult;

            ar.m_nErrorCode = errorCode;
            ar.m_nReadWritten = (int)numBytes;

            ar.m_bCompleted = true;

            // The user callback runs before the overlapped is freed, so the buffer is still pinned
            // while it executes.
            if (ar.Callback != null)
                ar.Callback(ar);

            // Frees the native overlapped and releases the pin Pack placed on the buffer.
            System.Threading.Overlapped.Free(pOverlapped);
        }


        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the handle but keeps the reference; Close clears it afterwards.
            if (!(this.m_hFile == null || m_hFile.IsInvalid))
                this.m_hFile.Dispose();

        }
        #endregion
    }
}
