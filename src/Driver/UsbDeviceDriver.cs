/*
 * Finds installed printers through WMI and opens, writes to, reads from and closes them by name. A
 * printer must first be opened with OpenPrinter; the send and read methods look the name up in
 * this instance's map and return 0, false, an empty string or null when it is missing. Dispose
 * closes every printer still in the map, while the finalizer releases nothing. Discovery is static
 * and checks each driver's private DEVMODE data for a magic string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Management;
using Zebra.Sdk.Comm.Usb.Driver.Internal;

namespace Zebra.Sdk.Comm.Usb.Driver
{
    /// <summary>
    /// This class encapsulates the device specific the Usb driver layer for Zebra printers.
    /// </summary>
    internal class UsbDeviceDriver : IDisposable
    {
        /// <summary>
        /// Both magic strings are 9 characters, so this is also the number of bytes read from the
        /// end of the driver-extra block.
        /// </summary>
        const int MAGIC_SIZE = 9;

        /// <summary>
        /// Size of the buffer for one read; a count above it is discarded as invalid.
        /// </summary>
        const int READ_BUFFER_SIZE = 4096;

        const string MAGIC_STRING = "NICELabel";

        const string MAGIC_STRING_64 = "NICELbl64";

        const int PRINTER_ALL_ACCESS = 0xF000C;

        /// <summary>
        /// Each instance keeps its own map of the printers it opened, keyed by name.
        /// </summary>
        private OpenPrinters openPrinters = new OpenPrinters();

        /// <summary>
        /// Get the list of Zebra printer installed.
        /// </summary>
        /// <returns>List of Zebra Printers.</returns>
        internal static List<string> GetZebraPrinters()
        {
            return GetZebraPrinterNames(true);
        }

        /// <summary>
        /// Get the list of Zebra printers installed.
        /// </summary>
        /// <returns>List of Zebra printers with their driver and port names.</returns>
        internal static List<string> GetZebraPrintersWithDriverAndPortNames()
        {
            return GetZebraPrinterNames(false);
        }

        /// <summary>
        /// Open printer
        /// </summary>
        /// <returns>true - if printer is already open or been opened now else false.</returns>
        internal bool OpenPrinter(string printerName)
        {
            // An existing entry counts as success without reopening or checking the connection.
            ZebraPrinter printer = openPrinters.Get(printerName);
            if (printer != null)
                return true;

            printer = new ZebraEuroPlusDriverWrapper(printerName);
            if (printer != null)
            {
                if (printer.Open())
                {
                    // Only a successfully opened printer is stored, so a failed open can be
                    // retried with the same name. When another thread stored the name first, this
                    // printer's handle is closed again.
                    openPrinters.Add(printerName, printer);
                    if (openPrinters.Get(printerName) != printer)
                        printer.Close();
                    return true;
                }
                else { printer = null; }
            }

            return false;
        }

        /// <summary>
        /// Close the printer.
        /// </summary>
        internal bool ClosePrinter(string printerName)
        {
            // Returns false for an empty name or one not opened through this instance; otherwise
            // the printer is closed before its entry is removed.
            bool result = false;
            if (!String.IsNullOrEmpty(printerName))
            {
                ZebraPrinter printer = openPrinters.Get(printerName);
                if (printer != null)
                {
                    printer.Close();
                    openPrinters.Remove(printerName);
                    result = true;
                }
            }

            return result;
        }


	    /// <summary>
	    /// Send ASCII data to printer
	    /// </summary>
	    internal int SendToPrinter(string printerName, string dataToWrite)
        {
            int bytesWritten = 0;

            if (!String.IsNullOrEmpty(printerName) && !String.IsNullOrEmpty(dataToWrite))
            {
                ZebraPrinter printer = openPrinters.Get(printerName);
                if (printer != null)
                {
                    // The string is sent as UTF-8, so a non-ASCII character takes more than one
                    // byte, and the count returned is whatever WriteDataToPrinter reports.
                    byte[] bufferToSend = Encoding.UTF8.GetBytes(dataToWrite);
                    if (bufferToSend != null)
                        bytesWritten = printer.WriteDataToPrinter(bufferToSend, bufferToSend.Length);
                }
            }

            return bytesWritten;
        }

	    /// <summary>
	    /// Send binary data to printer
	    /// </summary>
	    internal int SendBinaryDataToPrinter(string printerName, byte[] dataToWrite)
        {
            int bytesWritten = 0;
            if (!String.IsNullOrEmpty(printerName) && dataToWrite != null && dataToWrite.Length > 0)
            {
                ZebraPrinter printer = openPrinters.Get(printerName);
                // dataToWrite is handed on as is, and WriteDataToPrinter uses the same array for
                // the reply.
                if (printer != null)
                    bytesWritten = printer.WriteDataToPrinter(dataToWrite, dataToWrite.Length);
            }

            return bytesWritten;
        }

	    /// <summary>
	    /// Send file to printer
	    /// </summary>
	    internal bool SendFileToPrinter(string printerName, string fileName)
        {
            bool success = false;

            if (!String.IsNullOrEmpty(printerName) && !String.IsNullOrEmpty(fileName))
            {
                ZebraPrinter printer = openPrinters.Get(printerName);
                if (printer != null)
                {
                    success = printer.SendFileToPrinter(fileName);
                }
            }

            return success;
        }

	    /// <summary>
	    /// Get ASCII data from printer
	    /// </summary>
	    internal string GetFromPrinter(string printerName)
        {
            string retVal = String.Empty;
            if (!String.IsNullOrEmpty(printerName))
            {
                ZebraPrinter printer = openPrinters.Get(printerName);
                if (printer != null)
                {
                    byte[] buffer = new byte[READ_BUFFER_SIZE];
                    int bytesRead = printer.ReadDataFromPrinter(ref buffer, READ_BUFFER_SIZE);
                    // A count outside 0 to 4096 is treated as nothing read, giving an empty
                    // string. Example: 12 bytes read decode only the first 12 buffer bytes.
                    if (bytesRead < 0 || bytesRead > READ_BUFFER_SIZE)
                        bytesRead = 0;
                    else
                        retVal = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                }
            }

            return retVal;
        }

	    /// <summary>
	    /// Get binary data from printer
	    /// </summary>
	    internal byte[] GetBinaryDataFromPrinter(string printerName)
        {
            byte[] retVal = null;
            if (!String.IsNullOrEmpty(printerName))
            {
                ZebraPrinter printer = openPrinters.Get(printerName);
                if (printer != null)
                {
                    byte[] buffer = new byte[READ_BUFFER_SIZE];
                    int bytesRead = printer.ReadDataFromPrinter(ref buffer, READ_BUFFER_SIZE);
                    // Returns null when the printer is not open here or the count is out of range,
                    // but a zero-length array when the read returned 0.
                    if (bytesRead < 0 || bytesRead > READ_BUFFER_SIZE)
                        bytesRead = 0;
                    else
                    {
                        retVal = new byte[bytesRead];
                        Array.Copy(buffer, 0, retVal, 0, bytesRead);
                    }
                }
            }

            return retVal;
        }

        private static List<string> GetZebraPrinterNames (bool printerNamesOnly)
        {
            List<string> zebraPrinters = new List<string>();

                // Queries WMI for every installed printer's driver, port and name, read back by
                // those three property names.
                ManagementObjectSearcher objQuery = new ManagementObjectSearcher("SELECT DriverName, PortName, Name FROM Win32_Printer");

                using (objQuery)
                {
                    foreach (System.Management.ManagementObject mgmtObj in objQuery.Get())
                    {
                        string driverName = (string)mgmtObj.GetPropertyValue("DriverName");
                        string portName = (string)mgmtObj.GetPropertyValue("PortName");
                        string printerName = (string)mgmtObj.GetPropertyValue("Name");

                        // A patcher context is created and released for each printer found,
                        // whether or not it passes the driver check.
                        using (DriverSettings patcher = new EPPatcherWrapper(printerName))
                        {
                            if (patcher != null && IsZebraDesignerDriver(printerName))
                            {
                                if (printerNamesOnly)
                                    zebraPrinters.Add(printerName);
                                else
                                {
                                    // Example: driver D, port USB001 and name P give
                                    // &&&DRIVERNAME:D&&&PORTNAMES:USB001&&&PRINTERNAME:P.
                                    string printerInfo = String.Format("&&&DRIVERNAME:{0}&&&PORTNAMES:{1}&&&PRINTERNAME:{2}",
                                        driverName, portName, printerName);
                                    zebraPrinters.Add(printerInfo);
                                }
                            }
                        }
                    }
                }

            return zebraPrinters;
        }

        /// <summary>
        /// Returns true only when the last 9 bytes of the DEVMODE driver-extra data match one of
        /// the magic strings; a failed OpenPrinter or any exception gives false.
        /// </summary>
        private static bool IsZebraDesignerDriver(string printerName)
        {
            bool isZebraDriver = false;
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr pPrinterInfo = IntPtr.Zero;

            try
            {
                NativeMethods.PRINTER_DEFAULTS printerDefaults = new NativeMethods.PRINTER_DEFAULTS {DesiredAccess = PRINTER_ALL_ACCESS};
                hPrinter = new IntPtr();
                if (NativeMethods.OpenPrinter(printerName, out hPrinter, ref printerDefaults))
                {
                    uint dwNeeded;
                    // The first GetPrinter call only asks for the required size in dwNeeded; the
                    // second fills a buffer of that size.
                    NativeMethods.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out dwNeeded);
                    pPrinterInfo = System.Runtime.InteropServices.Marshal.AllocCoTaskMem((int)dwNeeded);
                    NativeMethods.GetPrinter(hPrinter, 2, pPrinterInfo, dwNeeded, out dwNeeded);

                    //Check DriverExtra for NICELABEL magic string
                    NativeMethods.PRINTER_INFO_2 printerInfo = (NativeMethods.PRINTER_INFO_2)System.Runtime.InteropServices.Marshal.PtrToStructure(pPrinterInfo, typeof(NativeMethods.PRINTER_INFO_2));
                    IntPtr pDevMode = printerInfo.pDevMode;
                    NativeMethods.DEVMODE devMode = new NativeMethods.DEVMODE();
                    devMode = (NativeMethods.DEVMODE)System.Runtime.InteropServices.Marshal.PtrToStructure(pDevMode, typeof(NativeMethods.DEVMODE));
                    // The whole info buffer is copied so the magic bytes can be taken by offset
                    // from its start.
                    byte[] printerInfoBytes = new byte[dwNeeded];
                    System.Runtime.InteropServices.Marshal.Copy(pPrinterInfo, printerInfoBytes, 0, (int)dwNeeded);
                    int magicStringOffset = GetMagicStringOffset(pPrinterInfo, pDevMode, devMode);

                    // Both pattern alternatives are exactly 9 characters, the length of the
                    // decoded window, so the match succeeds only when the window equals one of
                    // them, ignoring case; bytes that are not valid UTF-8 decode to replacement
                    // characters and fail.
                    if (System.Text.RegularExpressions.Regex.IsMatch(Encoding.UTF8.GetString(printerInfoBytes, magicStringOffset, MAGIC_SIZE),
                        String.Format("({0}|{1})", MAGIC_STRING, MAGIC_STRING_64), RegexOptions.IgnoreCase))
                    {
                        isZebraDriver = true;
                    }
                }
            }
            catch (Exception ) {}
            finally
            {
                // FreeCoTaskMem ignores IntPtr.Zero, so this also runs when OpenPrinter failed
                // before any allocation.
                Marshal.FreeCoTaskMem(pPrinterInfo);
                NativeMethods.ClosePrinter(hPrinter);
            }

            return isZebraDriver;
        }
        private static int GetMagicStringOffset(IntPtr pInfoPtr, IntPtr pDevModePtr, NativeMethods.DEVMODE devMode)
        {
            long infoPtr = pInfoPtr.ToInt64();
            long devModePtr = pDevModePtr.ToInt64();
            // The offset counts from the start of the info buffer: distance to the DEVMODE, plus
            // its fixed and driver-extra sizes, minus 9. Example: DEVMODE 256 bytes in, dmSize
            // 220, dmDriverExtra 100 gives 256 + 220 + 100 - 9 = 567, the last 9 bytes before 576.
            // If pDevMode lies outside the buffer the range is invalid, GetString throws and the
            // caller's catch returns false.
            return (int)(devModePtr - infoPtr + devMode.dmSize + devMode.dmDriverExtra - MAGIC_SIZE);
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (openPrinters != null)
                    {
                        // Closes every printer opened through this instance.
                        openPrinters.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// The finalizer path closes nothing; printers are closed only through Dispose.
        /// </summary>
        ~UsbDeviceDriver()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
