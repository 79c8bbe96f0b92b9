using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Text;
using System.Globalization;
using Zebra.Sdk.Comm.Usb.Direct.Internal;
using System.IO.Ports;

namespace Zebra.Sdk.Comm.Usb.Direct
{
    /// <summary>
    /// Internal representation of a Zebra Usb printer device.
    /// </summary>
    internal class UsbDevice: IDisposable
    {
        /// <summary>
        /// Vendor Id to enumerate Zebra Usb Printer Devices.
        /// </summary>
        private const int ZEBRA_VENDOR_ID = 0x0A5F;

        /// <summary>
        /// ZMotif unique identification in Usb printer device vendor string.
        /// </summary>
        private const string ZMOTIF_MANF_ID = "zebra digital card printer";

        /// <summary>
        /// ZXP Series unique identification in Usb printer device vendor string.
        /// </summary>
        private const string ZXP_MANF_ID = "zebra card printer";

        /// <summary>
        /// The Usb printer device interface class used to enumerate Zebra Usb printer devices.
        /// </summary>
        private static Guid GUID_DEVINTERFACE_USB_PRINT = new Guid("28D78FAD-5A12-11D1-AE5B-0000F803A8C2");

        ///Read handle to the usb device.
        private BinaryReader br = null;

        private BinaryWriter bw = null;

        // IOCTL method that request the peripheral device unique identification information.
        private static uint IOCTL_PAR_QUERY_DEVICE_ID = GetCTLCode(NativeMethods.FILE_DEVICE_PARALLEL_PORT, 0x0003, NativeMethods.METHOD_BUFFERED, NativeMethods.FILE_ANY_ACCESS);

        /// Internal data stream, that implements UsbDataStream.
        private UsbDataStream dataStream = null;

        private SafeHandle safeHandle = null;
        private IntPtr deviceHandle = IntPtr.Zero;
        private string symbolicName = string.Empty;
        private Dictionary<string, string> connectionAttributes;
        private DeviceType deviceType = DeviceType.Unknown;

        private enum DeviceType
        {
            ZXP,
            ZMotif,
            Other,
            Unknown
        }


        /// <summary>
        /// Creates a new instance of the UsbDevice class.
        /// </summary>
        /// <param name="symbolicName"> the symbolic Name to represent the usb printer device.</param>
        public UsbDevice(string symbolicName)
        {
            this.symbolicName = symbolicName;
            // Timeouts live in static fields of UsbDataStream, so constructing any UsbDevice
            // resets them for every device in the process.
            MaxReadTimeout = 10000;
            MaxWriteTimeout = 5000;
            deviceType = DeviceType.Unknown;
        }

        /// <summary>
        /// Checks if whether the usb device is open.
        /// </summary>
        internal bool IsOpen
        {
            get { return deviceHandle != IntPtr.Zero; }
        }

        /// <summary>
        /// Gets or sets the Usb data read timeout.
        /// </summary>
        internal int MaxReadTimeout
        {
            // The value is in milliseconds and is shared by all instances, because the property
            // reads a static on UsbDataStream.
            get { return UsbDataStream.MaxReadTimeout; }
            set { UsbDataStream.MaxReadTimeout = value; }
        }

        /// <summary>
        /// Gets or sets the Usb data write timeout.
        /// </summary>
        internal int MaxWriteTimeout
        {
            get { return UsbDataStream.MaxWriteTimeout; }
            set { UsbDataStream.MaxWriteTimeout = value; }
        }

        /// <summary>
        /// Gets or sets the symbolic that represents the usb printer device.
        /// </summary>
        protected string SymbolicName
        {
            get { return symbolicName; }
            set { symbolicName = value; }
        }


        internal Dictionary<string, string> ConnectionAttributes
        {
            get { return connectionAttributes; }
            set { connectionAttributes = value; }
        }

        /// <summary>
        /// Enumerated list of symbolic names for the Zebra USB printers found on the host.
        /// </summary>
        /// <returns>List of symbolic names to represent Zebra Usb printer devices</returns>
        internal static List<string> EnumeratePrinters()
        {
            return EnumerateDevices();
        }

        /// <summary>
        /// Request for Usb device's unique Identifier information.
        /// </summary>
        /// <returns>A string representing all available information on attached usb device.</returns>
        internal string GetDeviceIdString()
        {
            // Returns the raw "KEY:value;" device ID text with NULs removed; the Get* parsers
            // below read fields out of it.
            string retString = string.Empty;

            // Any failure, including an I/O timeout from the stream, yields whatever text was last
            // read, or an empty string.
            try
            {
                // Some security drivers (like Encase actually) uses a faked reply
                // for IOCTL_PAR_QUERY_DEVICE_ID sent to their filesystem filter driver
                // via DeviceIOControl(). This fake reply gives a device id string with only 
                // 3 first bytes filled and others zeroed. 
                // The original encrypted response can be gotten after stopping
                // the filter driver with fltmc.exe utility and repeating
                // IOCTL_PAR_QUERY_DEVICE_ID. 
                // So here retry the DeviceIOControl IOCTL_PAR_QUERY_DEVICE_ID several times.

                int retries = 0;
                int totalRetries = 5;
                byte[] data;

                while (true)
                {
                    // start with some small buffer size
                    data = new byte[1024];

                    // IOCTL to query device ID
                    int readSize = dataStream.DeviceIOControl(IOCTL_PAR_QUERY_DEVICE_ID, data, (uint)data.Length);

                    // A zero-length reply goes round again with a fresh buffer, and counts as a
                    // retry too, so a device that never answers ends the loop.
                    if (readSize > 0)
                    {
                        // resize according to data size as returned by DeviceIoCallback()

                        Array.Resize(ref data, readSize);
                        // Embedded NUL bytes are stripped so the reply compares and parses as
                        // ordinary text.
                        retString = Regex.Replace(System.Text.Encoding.UTF8.GetString(data), "\x0", "");

                        string str = retString.ToLower();

                        // Stop when the device is not a card printer, when the reply
                        // ends with a valid ';' terminated field, or when the retries are used up.
                        if (((deviceType != DeviceType.ZXP) && (!str.Contains(ZXP_MANF_ID))) 
                            || (data[data.Length - 2] == ';') || (retries >= totalRetries))
                        {
                            break;
                        }
                        else
                        {
                            retries++;
                            Thread.Sleep(100);
                        }
                    }
                    else if (retries++ >= totalRetries)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return retString;
        }

        /// <summary>
        /// Opens a usb device connection.
        /// </summary>
        /// <returns>true for successful opens, false otherwise</returns>
        internal bool Open()
        {
            bool retval = true;
            try
            {
                // Calling Open on an already open device does nothing and returns true.
                if (deviceHandle == IntPtr.Zero)
                {
                    // UsbDataStream opens the device and hands back its handle through safeHandle,
                    // so safeHandle and dataStream share one OS handle; the readers and writers
                    // below must wrap this stream rather than the handle.
                    dataStream = new UsbDataStream(this.symbolicName, ref safeHandle);
                    br = new BinaryReader(dataStream);
                    bw = new BinaryWriter(dataStream);


                    // Assign SafeHandle's underlying handle to your deviceHandle (IntPtr)
                    deviceHandle = safeHandle.DangerousGetHandle();

                    // Sets 50 ms for ReadIntervalTimeout and WriteTotalTimeoutMultiplier and zero
                    // for the rest. It is the same call UsbDataStream.Open already made, so the
                    // values here win if the two ever differ.
                    dataStream.SetTimeouts(50, 0, 0, 50, 0);


                    // zMotif doesn't implement the USB standard. So the only way to discover a Motif
                    // is to look at the vendor defined part of the device ID. XPS doesn't
                    // implement MFG:, so all XPS-like devices must implement CMD:ZMOTIF to indicate
                    // Motif.
                    string cmdStr = "";
                    string mfgStr = "";
                    
                    // Attributes supplied by the caller take precedence, and the device is not
                    // queried at all. If the caller's dictionary has neither "CMD" nor "MFG", both
                    // strings stay empty and the device is classed as Other.
                    if (connectionAttributes != null)
                    {
                        if (connectionAttributes.ContainsKey("CMD"))
                            cmdStr = connectionAttributes["CMD"];

                        if(connectionAttributes.ContainsKey("MFG") )
                            mfgStr = connectionAttributes["MFG"];
                    }                    
                    else
                    {
                        string deviceId = GetDeviceIdString();
                        mfgStr = GetManufacturer(deviceId);
                        cmdStr = GetCommandId(deviceId);
                    }

                    // A CMD field of exactly "zmotif" (any case) overrides whatever MFG said, so a
                    // ZMotif device is recognised even when its manufacturer field is missing or
                    // generic.
                    if (IsZmotifCmdId(cmdStr)) mfgStr = ZMOTIF_MANF_ID;

                    // Determine the printer type based on manufacturer information.
                    // ZMotif printers are treated as same as ZXP series, but added interms of enumeration.
                    switch (mfgStr.ToLower())
                    {
                        case ZMOTIF_MANF_ID:
                            deviceType = DeviceType.ZMotif;
                            break;
                        case ZXP_MANF_ID:
                            deviceType = DeviceType.ZXP;
                            break;
                        default:
                            // MaxReadTimeout is static on UsbDataStream, so this 300 ms read
                            // timeout applies to every open device in the process, not just this
                            // one, until something sets it again.
                            MaxReadTimeout = 300;


                            deviceType = DeviceType.Other;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Closes an open usb device connection.
        /// </summary>
        internal void Close()
        {
            try
            {
                if (bw != null)
                {
                    // The writer is flushed before the stream under it is closed, so buffered
                    // bytes are sent first.
                    bw.Flush();
                    bw.Close();
                    bw = null;
                }
                if (br != null)
                {
                    br.Close();
                    br = null;
                }
                if (dataStream != null)
                {
                    dataStream.Close();
                    dataStream.Dispose();
                    dataStream = null;
                }


                // dataStream closes the same handle, so the IsClosed check keeps this from closing
                // it a second time.
                if (safeHandle != null)
                {
                    if (!safeHandle.IsClosed)
                    {
                        safeHandle.Close();
                    }
                    safeHandle.Dispose();
                    safeHandle = null;
                }

                // Clearing the handle is what makes IsOpen false and lets Open create a new
                // stream.
                deviceHandle = IntPtr.Zero;

                Thread.Sleep(10);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Read data from the Usb device.
        /// </summary>
        /// <param name="bytesToRead">number of bytes to read</param>
        /// <returns>data associated with the bytes to read</returns>
        internal byte[] Read(int bytesToRead)
        {
            // The loop ends differently per family. ZMotif keeps reading until a single read
            // returns at least bytesToRead bytes, or returns 0. ZXP and Other stop after the first
            // read that returns any data. Unknown stops only on a 0-byte read.
            int bytesRead = 0;
            byte[] readBuffer = null;
            bool doneReading = false;
            try
            {
                readBuffer = new byte[bytesToRead];
                do
                {
                    int readBufferOffset = 0 + bytesRead;
                    int readBufferCount = bytesToRead - bytesRead;
                    // Each pass fills the part of readBuffer not filled yet. For example, with
                    // bytesToRead 64 and 20 already read, the next read asks for 44 bytes at
                    // offset 20.
                    int readLength = br.Read(readBuffer, readBufferOffset, readBufferCount);
                    bytesRead += readLength;

                    if (readLength == 0)
                        doneReading = true;
                    else if (deviceType == DeviceType.ZMotif && readLength >= bytesToRead)
                        doneReading = true;
                    else if (deviceType == DeviceType.ZXP || deviceType == DeviceType.Other)
                    {
                        if (readLength > 0)
                            doneReading = true;
                    }

                } while (!doneReading);
            }
            catch (Exception)
            {
                // On failure the bytes received before it are kept, and the caller gets those.
            }

            // Trims the result to the bytes actually received; zero bytes gives an empty array.
            Array.Resize(ref readBuffer, bytesRead);
            
            return readBuffer;
        }

        /// <summary>
        /// Write data to a usb device.
        /// </summary>
        /// <param name="data">the data to be written</param>
        /// <param name="bytesToWrite">number of bytes to write</param>
        /// <returns>true if write was successful, false otherwise</returns>
        internal bool Write(byte[] data, int bytesToWrite)
        {
            bool retVal = true;
            try
            {
                // Writing and then flushing goes through UsbDataStream.Write, which blocks until
                // the overlapped write completes or MaxWriteTimeout expires. A timeout surfaces
                // here as a false return.
                bw.Write(data, 0, bytesToWrite);
                bw.Flush();
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the device model from Device ID String.
        /// </summary>
        /// <param name="deviceId">the device id string</param>
        /// <returns>string representing the device model.</returns>
        internal string GetModel(string deviceId)
        {
            string model = string.Empty;
            // With no ID string supplied, the device is queried, which needs an open stream;
            // without one the query fails quietly and the result is empty.
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = GetDeviceIdString();
            }

            if (!string.IsNullOrEmpty(deviceId))
            {
                // Lower-casing means the returned field is lower case, for example "MDL:ZXP Series
                // 3;" gives "zxp series 3".
                deviceId = deviceId.ToLower();
                string mdl = "mdl:";
                int indexStart = deviceId.IndexOf(mdl, StringComparison.OrdinalIgnoreCase);
                if (indexStart == -1)
                {
                    mdl = "model:";
                    indexStart = deviceId.IndexOf(mdl, StringComparison.OrdinalIgnoreCase);
                }
                if (indexStart >= 0)
                {
                    int indexEnd = deviceId.IndexOf(";", indexStart, StringComparison.OrdinalIgnoreCase);
                    if (indexEnd > indexStart)
                    {
                        // The value starts past the key that matched and runs up to the first
                        // ';' after it.
                        model = deviceId.Substring(indexStart + mdl.Length, indexEnd - (indexStart + mdl.Length));
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Gets the device manufacturer from Device ID String.
        /// </summary>
        /// <param name="deviceId">the device id string</param>
        /// <returns>string representing device manufacturer.</returns>
        internal string GetManufacturer(string deviceId)
        {
            string manufacturer = string.Empty;
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = GetDeviceIdString();
            }

            if (!string.IsNullOrEmpty(deviceId))
            {
                // The field is returned lower case. For example, "MFG:Zebra Card Printer;CMD:ZPL;"
                // gives "zebra card printer", the form the switch in Open compares against.
                deviceId = deviceId.ToLower();
                string mfg = "mfg:";
                int indexStart = deviceId.IndexOf(mfg, StringComparison.OrdinalIgnoreCase);
                if (indexStart == -1)
                {
                    mfg = "manufacturer:";
                    indexStart = deviceId.IndexOf(mfg, StringComparison.OrdinalIgnoreCase);
                }
                if (indexStart >= 0)
                {
                    int indexEnd = deviceId.IndexOf(";", indexStart, StringComparison.OrdinalIgnoreCase);
                    if (indexEnd > indexStart)
                    {
                        // Skips the key that actually matched, so both "mfg:" (4 characters) and
                        // "manufacturer:" (13 characters) are cut off cleanly.
                        manufacturer = deviceId.Substring(indexStart + mfg.Length, indexEnd - (indexStart + mfg.Length));
                    }
                }
            }
            return manufacturer;
        }

        /// <summary>
        /// Gets the device command set from Device ID String.
        /// </summary>
        /// <param name="deviceId">the device id string</param>
        /// <returns>string representing device command set.</returns>
        private string GetCommandId(string deviceId)
        {
            string cmdId = string.Empty;
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = GetDeviceIdString();
            }

            if (!string.IsNullOrEmpty(deviceId))
            {
                deviceId = deviceId.ToLower();

                // Same field rule as GetManufacturer. For example, "CMD:ZMOTIF;" gives "zmotif",
                // which IsZmotifCmdId accepts.
                string key = "cmd:";
                int indexStart = deviceId.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (indexStart == -1)
                {
                    key = "command set:";
                    indexStart = deviceId.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                }
                if (indexStart >= 0)
                {
                    int indexEnd = deviceId.IndexOf(";", indexStart, StringComparison.OrdinalIgnoreCase);
                    if (indexEnd > indexStart)
                    {
                        cmdId = deviceId.Substring(indexStart + key.Length, indexEnd - (indexStart + key.Length));
                    }
                }
            }
            return cmdId;
        }

        /// <summary>
        /// Enumerated list of symbolic names for the Zebra USB printers found on the host.
        /// </summary>
        /// <returns>List of symbolic names to represent Zebra Usb printer devices</returns>
        private static List<string> EnumerateDevices()
        {
            List<string> availableZebraUsbDevices = new List<string>();
            
            // Forms "vid_0a5f". Paths are matched on this substring without regard to case, so
            // only devices with this vendor ID are listed.
            string vendorIdString = string.Format(CultureInfo.InvariantCulture, @"vid_{0:x4}", ZEBRA_VENDOR_ID);

            // Only interfaces of the USB printer class that are currently present are returned.
            IntPtr deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref GUID_DEVINTERFACE_USB_PRINT, null, IntPtr.Zero, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
            NativeMethods.DeviceInterfaceData deviceInterfaceData = new NativeMethods.DeviceInterfaceData();
            deviceInterfaceData.Size = Marshal.SizeOf(deviceInterfaceData);

            // Enumeration ends when SetupDiEnumDeviceInterfaces returns false, which happens once
            // index passes the last interface.
            for (int index = 0; NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref GUID_DEVINTERFACE_USB_PRINT, (uint)index, ref deviceInterfaceData); index++)
            {
                string devicePath = string.Empty;

                if (GetDevicePath(deviceInfoSet, ref deviceInterfaceData).IndexOf(vendorIdString, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    uint index_specat = 0;

                    // The first call passes no buffer and is expected to fail, reporting the size
                    // it needs in index_specat; the detail is fetched only on that path.
                    if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(
                    deviceInfoSet,
                    ref deviceInterfaceData,
                    IntPtr.Zero,
                    0,
                    ref index_specat,
                    IntPtr.Zero))
                    {
                        NativeMethods.DeviceInterfaceDetailData deviceInterfaceDetail = new NativeMethods.DeviceInterfaceDetailData();
                        // The cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA is the fixed header size,
                        // which differs with pointer size because of structure packing, not the
                        // full buffer length.
                        if (IntPtr.Size == 8) // for 64 bit operating systems
                            deviceInterfaceDetail.Size = 8;
                        else // for 32 bit systems
                            deviceInterfaceDetail.Size = 5;

                        if (NativeMethods.SetupDiGetDeviceInterfaceDetail(
                            deviceInfoSet,
                            ref deviceInterfaceData,
                            ref deviceInterfaceDetail,
                            index_specat,
                            ref index_specat,
                            IntPtr.Zero))
                        {
                            devicePath = deviceInterfaceDetail.DevicePath;
                        }
                    }

                    NativeMethods.SP_DEVINFO_DATA _DeviceInfoData = new NativeMethods.SP_DEVINFO_DATA();
                    // The cbSize of SP_DEVINFO_DATA must match the native structure size for the
                    // process bitness: 32 bytes for 64-bit and 28 bytes for 32-bit.
                    if (IntPtr.Size == 8)
                        _DeviceInfoData.cbSize = 32;
                    else
                        _DeviceInfoData.cbSize = 28;

                    UInt32 _RegType = 0;
                    // Device info is looked up with the same index as the interface.
                    bool _bool = NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, (uint)index, ref _DeviceInfoData);
                    if (_bool)
                    {
                        IntPtr ptrBuf = Marshal.AllocHGlobal(512);
                        uint _Size = 0;
                        _bool = NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref _DeviceInfoData,
                            NativeMethods.SPDRP_HARDWAREID,
                            out _RegType, ptrBuf, 512, ref _Size);
                        Marshal.FreeHGlobal(ptrBuf);
                    }

                    // The description text built below stays local, so only devicePath reaches the
                    // result.
                    if (_bool)
                    {
                        // Read the USB location from the registry
                        string strUSBDesc = string.Empty;
                        IntPtr ptrBuf = Marshal.AllocHGlobal(512);
                        uint regLength = 0;
                        bool success = NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref _DeviceInfoData,
                            NativeMethods.SPDRP_LOCATION_INFORMATION,
                            out _RegType, ptrBuf, 512, ref regLength);
                        if (success)
                        {
                            //remove the null characters.
                            strUSBDesc = Regex.Replace(Marshal.PtrToStringAnsi(ptrBuf, (int)regLength), "\0", "");

                        }
                        Marshal.FreeHGlobal(ptrBuf);
                        if (!success)
                        {
                            ptrBuf = Marshal.AllocHGlobal(512);

                            // Get the “device description” registry property.
                            if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref _DeviceInfoData, NativeMethods.SPDRP_DEVICEDESC, out _RegType, ptrBuf, 512, ref regLength))
                            {
                                strUSBDesc = Regex.Replace(Marshal.PtrToStringAnsi(ptrBuf, (int)regLength), "\0", "");

                            }
                            Marshal.FreeHGlobal(ptrBuf);
                        }

                    }

                    // Interfaces whose path could not be read are left out, so the list holds only
                    // non-empty paths.
                    if (!string.IsNullOrEmpty(devicePath))
                        availableZebraUsbDevices.Add(devicePath);
                }
            }

            // The device info set is released only after every path string has been copied out of
            // it.
            NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            return availableZebraUsbDevices;
        }

        /// <summary>
        /// Gets the devices device path via enumeration through the Interface method in SetupDiGetDeviceInterfaceDetail.
        /// </summary>
        /// <param name="devInfoSet">the enumerated handle that set with all the available devices</param>
        /// <param name="devInterface">the enumerated interface to the device</param>
        /// <returns>the device path by enumeration interface</returns>
        private static string GetDevicePath(IntPtr devInfoSet, ref NativeMethods.DeviceInterfaceData devInterface)
        {
            string devicePath = string.Empty;

            uint requiredSize = 0;
            if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(
                devInfoSet,
                ref devInterface,
                IntPtr.Zero,
                0,
                ref requiredSize,
                IntPtr.Zero))
            {
                NativeMethods.DeviceInterfaceDetailData deviceInterfaceDetail = new NativeMethods.DeviceInterfaceDetailData();
                if (IntPtr.Size == 8) // for 64 bit operating systems
                    deviceInterfaceDetail.Size = 8;
                else // for 32 bit systems
                    deviceInterfaceDetail.Size = 5;

                if (NativeMethods.SetupDiGetDeviceInterfaceDetail(
                    devInfoSet,
                    ref devInterface,
                    ref deviceInterfaceDetail,
                    requiredSize,
                    ref requiredSize,
                    IntPtr.Zero))
                {
                    devicePath = deviceInterfaceDetail.DevicePath;
                }
            }
            return devicePath;
        }

        /// <summary>
        /// Calculates the control code for blocking addresses
        /// CTL_CODE( DeviceType, Function, Method, Access ) (                 \
        /// ((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method)      \
        ///  )
        /// </summary>
        /// <param name="deviceType">The device type, e.g. FILE_DEVICE_KEYBOARD</param>
        /// <param name="function">Function code by calculating address with 'Outbuff'.</param>
        /// <param name="method">Buffering method</param>
        /// <param name="access">For instance Specifying FILE_ANY_ACCESS</param>
        /// <returns>uint with control code.</returns>
        private static uint GetCTLCode(uint deviceType, uint function, uint method, uint access)
        {
            // Packs the fields per the Windows CTL_CODE layout. For example, device type 1, access
            // 0, function 3 and method 0 give 0x1000C.
            return ((deviceType) << 16) | ((access) << 14) | ((function) << 2) | ((method));
        }

        private bool IsZmotifCmdId(string cmd)
        {
            // Compares the whole string without regard to case; null or empty never matches.
            return "zmotif".Equals(cmd, StringComparison.OrdinalIgnoreCase);
        }

        #region IDisposable Support
        private bool disposedValue = false; 

        /// <summary>
        /// Only a real Dispose call closes the device; the flag makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Close();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
