/*
 * Declares P/Invoke entry points into patcher.dll. Every call after Init takes the context pointer
 * that Init returned as its first argument, and Cleanup releases that context.
 */
using System;
using System.Runtime.InteropServices;

namespace Zebra.Sdk.Comm.Usb.Driver.Internal
{
    internal class EpPatcher
    {
        /// <summary>
        /// CharSet.Ansi with BestFitMapping off and ThrowOnUnmappableChar on makes a printer name
        /// with characters outside the ANSI code page throw during marshalling instead of being
        /// replaced by look-alikes.
        /// </summary>
        [DllImport("patcher.dll", EntryPoint = "Init", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr Init([MarshalAs(UnmanagedType.LPStr)]string printerName);

        [DllImport("patcher.dll", EntryPoint = "Cleanup", ExactSpelling = true, SetLastError = true)]
        internal static extern Int32 Cleanup(IntPtr data);

        [DllImport("patcher.dll", EntryPoint = "GetAvailableValuesForSetting", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern Int32 GetAvailableValuesForSetting(IntPtr data, Int32 setting, [MarshalAs(UnmanagedType.LPStr)]string value, Int32 bufferSize);

        /// <summary>
        /// The byte array is the reply buffer, and bufferSize passes by reference so callers read
        /// it back after the call; the Int32 result is cast to EP_RET_CODE by the wrapper.
        /// </summary>
        [DllImport("patcher.dll", EntryPoint = "GetCurrentValueForSetting", ExactSpelling = true, SetLastError = true)]
        internal static extern Int32 GetCurrentValueForSetting(IntPtr data, Int32 setting, byte[] value, ref Int32 bufferSize);

        [DllImport("patcher.dll", EntryPoint = "SetValueForSetting", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern Int32 SetValueForSetting(IntPtr data, Int32 setting, [MarshalAs(UnmanagedType.LPStr)]string value);

        [DllImport("patcher.dll", EntryPoint = "GetDriverVersion", ExactSpelling = true, SetLastError = true)]
        internal static extern Int32 GetDriverVersion(IntPtr data, ref string version);
    }
}
