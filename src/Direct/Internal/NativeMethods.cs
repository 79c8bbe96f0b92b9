/*
 * Declares the Win32 constants, structures and entry points needed to find USB printer-class
 * device interfaces and do overlapped I/O on them. SetupAPI builds a device list for an interface
 * class and enumerates it by index, and a two-call pattern yields each device path. CreateFile
 * opens that path with the overlapped flag, and ReadFile, WriteFile and DeviceIoControl then run
 * against it. The structures carry size fields that must be set before the calls that fill them.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Zebra.Sdk.Comm.Usb.Direct.Internal
{
    /// <summary>
    /// Win32 declarations for finding USB printer-class devices through SetupAPI and driving them
    /// with overlapped I/O.
    /// </summary>
    internal class NativeMethods
    {
        /// <summary>
        /// These are the device type, transfer method and access parts of a Win32 I/O control code,
        /// as combined by CTL_CODE.
        /// </summary>
        internal const uint FILE_DEVICE_PARALLEL_PORT = 0x00000016;
        internal const uint METHOD_BUFFERED = 0;
        internal const uint FILE_ANY_ACCESS = 0;

        /// <summary>
        /// PRESENT limits the list to devices attached now; DEVICEINTERFACE makes the class GUID an
        /// interface class rather than a setup class.
        /// </summary>
        internal const uint DIGCF_PRESENT = 0x00000002;
        internal const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// Property codes for SetupDiGetDeviceRegistryProperty; the hardware ID comes back as a
        /// multi-string, a series of zero-terminated strings ending with an extra zero.
        /// </summary>
        internal const uint SPDRP_DEVICEDESC = 0x00000000;
        internal const uint SPDRP_HARDWAREID = 0x00000001;
        internal const uint SPDRP_LOCATION_INFORMATION = 0x0000000D;

        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint OPEN_EXISTING = 3;
        /// <summary>
        /// It has the same value as GENERIC_WRITE, but the two go in different CreateFile arguments
        /// (access versus flags), so they never combine.
        /// </summary>
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        /// <summary>
        /// SetupDiGetClassDevs and CreateFile report failure with this value rather than zero.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// An overlapped ReadFile, WriteFile or DeviceIoControl that returns false with this error
        /// has been queued, not failed; the result comes later through the overlapped structure.
        /// </summary>
        internal const int ERROR_IO_PENDING = 997;
        internal const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// A pending operation that CancelIo stops finishes with this error.
        /// </summary>
        internal const uint ERROR_OPERATION_ABORTED = 995;

        /// <summary>
        /// SP_DEVICE_INTERFACE_DATA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DeviceInterfaceData
        {
            /// <summary>
            /// Must be set to the marshaled size of this struct before SetupDiEnumDeviceInterfaces,
            /// or the call fails.
            /// </summary>
            internal int Size;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            internal IntPtr Reserved;
        }

        /// <summary>
        /// SP_DEVICE_INTERFACE_DETAIL_DATA_A with room for a 256-character path. Size holds the
        /// fixed header size, not the size of this structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct DeviceInterfaceDetailData
        {
            internal int Size;
            /// <summary>
            /// The 256 inline bytes are read back as a zero-terminated ANSI string, so the path
            /// stops at the first zero byte.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string DevicePath;
        }

        /// <summary>
        /// cbSize must hold the marshaled size of this struct before SetupDiEnumDeviceInfo fills
        /// it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVINFO_DATA
        {
            internal uint cbSize;
            internal Guid ClassGuid;
            internal uint DevInst;
            internal IntPtr Reserved;
        }

        /// <summary>
        /// All values are milliseconds. A total timeout is multiplier times bytes plus constant, so
        /// a 50-byte read with multiplier 10 and constant 100 may take up to 600 ms; zero for both
        /// means no total timeout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct COMMTIMEOUTS
        {
            internal int ReadIntervalTimeout;
            internal int ReadTotalTimeoutMultiplier;
            internal int ReadTotalTimeoutConstant;
            internal int WriteTotalTimeoutMultiplier;
            internal int WriteTotalTimeoutConstant;
        }

        /// <summary>
        /// A failed open returns a handle whose IsInvalid is true; disposing the SafeFileHandle
        /// closes the handle.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// With an overlapped call the buffer must stay pinned until the operation completes, and
        /// the byte count is only final once it has.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern unsafe bool ReadFile(SafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern unsafe bool WriteFile(SafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern unsafe bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
            byte* lpOutBuffer, uint nOutBufferSize, ref uint lpBytesReturned, NativeOverlapped* lpOverlapped);

        /// <summary>
        /// Takes a raw handle rather than a SafeFileHandle, and cancels only the I/O that the
        /// calling thread issued on that handle.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool CancelIo(IntPtr hFile);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool FlushFileBuffers(SafeFileHandle hFile);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool SetCommTimeouts(SafeFileHandle hFile, ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern void SetLastError(uint dwErrCode);

        /// <summary>
        /// The Ansi forms of SetupAPI are used, matching the header size the callers put in
        /// DeviceInterfaceDetailData.Size.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, [MarshalAs(UnmanagedType.LPStr)]string Enumerator, IntPtr hwndParent, uint Flags);

        /// <summary>
        /// Enumeration runs MemberIndex up from 0 until the call returns false; the Size field of
        /// the passed struct must already be set.
        /// </summary>
        [DllImport("setupapi.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex,
            ref DeviceInterfaceData DeviceInterfaceData);

        /// <summary>
        /// Calling this form with IntPtr.Zero and size 0 fails but puts the needed byte count in
        /// RequiredSize.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref DeviceInterfaceData DeviceInterfaceData, IntPtr DeviceInterfaceDetailData,
            uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, IntPtr DeviceInfoData);

        /// <summary>
        /// This form fills the fixed-size struct directly; the size passed must not exceed that
        /// struct's marshaled size.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref DeviceInterfaceData DeviceInterfaceData, ref DeviceInterfaceDetailData DeviceInterfaceDetailData,
            uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, IntPtr DeviceInfoData);

        [DllImport("setupapi.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Called with a zero buffer it reports the needed size in RequiredSize; the second call
        /// passes a buffer of that size.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property,
            out uint PropertyRegDataType, IntPtr PropertyBuffer, uint PropertyBufferSize, ref uint RequiredSize);

        /// <summary>
        /// Releases the list that SetupDiGetClassDevs returned, once enumeration and property reads
        /// on it are done.
        /// </summary>
        [DllImport("setupapi.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
    }
}
