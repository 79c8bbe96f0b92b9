using System;
using System.Runtime.InteropServices;

namespace Zebra.Sdk.Comm.Usb.Driver.Internal
{
    /// <summary>
    /// The spooler and loader entry points the driver layer calls. Strings are sent as ANSI, as in
    /// EpPatcher.
    /// </summary>
    internal class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct PRINTER_DEFAULTS
        {
            [MarshalAs(UnmanagedType.LPStr)]
            internal string pDatatype;
            internal IntPtr pDevMode;
            internal int DesiredAccess;
        }

        /// <summary>
        /// PRINTER_INFO_2A. pDevMode points into the same buffer that GetPrinter filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPStr)] internal string pServerName;
            [MarshalAs(UnmanagedType.LPStr)] internal string pPrinterName;
            [MarshalAs(UnmanagedType.LPStr)] internal string pShareName;
            [MarshalAs(UnmanagedType.LPStr)] internal string pPortName;
            [MarshalAs(UnmanagedType.LPStr)] internal string pDriverName;
            [MarshalAs(UnmanagedType.LPStr)] internal string pComment;
            [MarshalAs(UnmanagedType.LPStr)] internal string pLocation;
            internal IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPStr)] internal string pSepFile;
            [MarshalAs(UnmanagedType.LPStr)] internal string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPStr)] internal string pDatatype;
            [MarshalAs(UnmanagedType.LPStr)] internal string pParameters;
            internal IntPtr pSecurityDescriptor;
            internal uint Attributes;
            internal uint Priority;
            internal uint DefaultPriority;
            internal uint StartTime;
            internal uint UntilTime;
            internal uint Status;
            internal uint cJobs;
            internal uint AveragePPM;
        }

        /// <summary>
        /// DEVMODEA, printer form. dmSize counts these public fields; dmDriverExtra counts the
        /// driver's private bytes that follow them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            internal string dmDeviceName;
            internal ushort dmSpecVersion;
            internal ushort dmDriverVersion;
            internal ushort dmSize;
            internal ushort dmDriverExtra;
            internal uint dmFields;
            internal short dmOrientation;
            internal short dmPaperSize;
            internal short dmPaperLength;
            internal short dmPaperWidth;
            internal short dmScale;
            internal short dmCopies;
            internal short dmDefaultSource;
            internal short dmPrintQuality;
            internal short dmColor;
            internal short dmDuplex;
            internal short dmYResolution;
            internal short dmTTOption;
            internal short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            internal string dmFormName;
            internal ushort dmLogPixels;
            internal uint dmBitsPerPel;
            internal uint dmPelsWidth;
            internal uint dmPelsHeight;
            internal uint dmDisplayFlags;
            internal uint dmDisplayFrequency;
            internal uint dmICMMethod;
            internal uint dmICMIntent;
            internal uint dmMediaType;
            internal uint dmDitherType;
            internal uint dmReserved1;
            internal uint dmReserved2;
            internal uint dmPanningWidth;
            internal uint dmPanningHeight;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)]string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Called first with no buffer to learn the size in pcbNeeded, then with a buffer of that
        /// size.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        internal static extern bool GetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// Returns a Win32 error code, 0 on success. The driver takes its commands as the value
        /// name and answers in pData.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterDataA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern UInt32 GetPrinterData(IntPtr hPrinter, [MarshalAs(UnmanagedType.LPStr)]string pValueName, out UInt32 pType, byte[] pData, Int32 nSize, out UInt32 pcbNeeded);

        /// <summary>
        /// The same call with the value name as bytes, ending with a zero byte, so a command that
        /// carries the caller's data reaches the driver byte for byte.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterDataA", ExactSpelling = true, SetLastError = true)]
        internal static extern UInt32 GetPrinterData(IntPtr hPrinter, byte[] pValueName, out UInt32 pType, byte[] pData, Int32 nSize, out UInt32 pcbNeeded);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpLibFileName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", ExactSpelling = true, SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr hLibModule);
    }
}
