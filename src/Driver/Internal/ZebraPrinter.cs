/*
 * Abstract printer connection: open and close a handle, read and write raw bytes, send a file and
 * report the printer language.
 */
using System;

namespace Zebra.Sdk.Comm.Usb.Driver.Internal
{
    internal abstract class ZebraPrinter
    {
        abstract internal bool Open();

        abstract internal void Close();
        
        abstract internal int ReadDataFromPrinter(ref byte[] data, int bytesToRead);
        
        abstract internal int WriteDataToPrinter(byte[] data, int bytesToWrite);

        abstract internal bool SendFileToPrinter(string fileName);

        abstract internal String GetPrinterLanguageType();
    }
}
