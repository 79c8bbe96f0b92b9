/*
 * Checks the driver-layer API against installed printers: listing by driver marker, opening and
 * closing, sending text, bytes and files, reading replies, and per-instance cleanup. xUnit builds
 * a new instance for each test, so the constructor deletes the ZPL printer's .out and .in files,
 * and every test starts with nothing received and no reply waiting. Each test opens the printer
 * itself because the driver field is fresh too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zebra.Sdk.Comm.Usb.Driver;
using Zebra.Sdk.Comm.Usb.Driver.Internal;

namespace Zebra.Sdk.Comm.Usb.Tests
{
    /// <summary>
    /// Runs the spooler-side jobs on the stand-in machine of stubs/printers.txt. What a printer
    /// receives lands in its .out file beside the tests; its reply is taken from its .in file there.
    /// </summary>
    public class UsbDeviceDriverTests : IDisposable
    {
        private const string ZPL_PRINTER = "Tessel TL-42 203dpi ZPL";
        private const string EPL_PRINTER = "Tessel TL-20 203dpi EPL";
        /// <summary>
        /// This printer's driver lacks the marker, so it appears in no listing and reports no
        /// language.
        /// </summary>
        private const string UNMARKED_PRINTER = "Brightwork Office Laser 500";

        private readonly UsbDeviceDriver driver = new UsbDeviceDriver();

        public UsbDeviceDriverTests()
        {
            File.Delete(PrinterFile(ZPL_PRINTER, ".out"));
            File.Delete(PrinterFile(ZPL_PRINTER, ".in"));
        }

        public void Dispose()
        {
            driver.Dispose();
        }

        private static string PrinterFile(string printerName, string extension)
        {
            return Path.Combine(AppContext.BaseDirectory, printerName + extension);
        }

        private static string Received(string printerName)
        {
            return File.ReadAllText(PrinterFile(printerName, ".out"));
        }

        [Fact]
        public void ListsOnlyPrintersWhoseDriverCarriesTheMarker()
        {
            // Order follows the installed printer list, and the unmarked printer is left out.
            Assert.Equal(new List<string> { ZPL_PRINTER, EPL_PRINTER }, UsbDeviceDriver.GetZebraPrinters());
        }

        [Fact]
        public void ListsMarkedPrintersWithDriverAndPortNames()
        {
            Assert.Equal(new List<string>
            {
                "&&&DRIVERNAME:Tessel TL Series ZPL&&&PORTNAMES:USB001&&&PRINTERNAME:" + ZPL_PRINTER,
                "&&&DRIVERNAME:Tessel TL Series EPL&&&PORTNAMES:USB002&&&PRINTERNAME:" + EPL_PRINTER
            }, UsbDeviceDriver.GetZebraPrintersWithDriverAndPortNames());
        }

        [Fact]
        public void OpensAndClosesAnInstalledPrinterOnly()
        {
            Assert.True(driver.OpenPrinter(ZPL_PRINTER));
            // Opening an already opened printer still succeeds.
            Assert.True(driver.OpenPrinter(ZPL_PRINTER));
            Assert.False(driver.OpenPrinter("No Such Printer"));
            Assert.False(driver.OpenPrinter(""));

            Assert.True(driver.ClosePrinter(ZPL_PRINTER));
            // A second close fails because the printer is no longer open, and after that close a
            // send takes 0 bytes.
            Assert.False(driver.ClosePrinter(ZPL_PRINTER));
            Assert.False(driver.ClosePrinter(""));
            Assert.Equal(0, driver.SendToPrinter(ZPL_PRINTER, "^XA^XZ"));
        }

        [Fact]
        public void SendsTextAndCountsTheBytesTaken()
        {
            driver.OpenPrinter(ZPL_PRINTER);

            // The count is in UTF-8 bytes, not characters: ten characters, with "é" taking two
            // bytes, give 11.
            Assert.Equal(11, driver.SendToPrinter(ZPL_PRINTER, "^XA^FDé^XZ"));
            Assert.Equal("^XA^FDé^XZ", Received(ZPL_PRINTER));
        }

        [Fact]
        public void SendsBytes()
        {
            driver.OpenPrinter(ZPL_PRINTER);

            Assert.Equal(4, driver.SendBinaryDataToPrinter(ZPL_PRINTER, new byte[] { 0x7E, 0x48, 0x53, 0x0D }));
            // The four bytes 0x7E 0x48 0x53 0x0D read back as "~HS\r".
            Assert.Equal("~HS\r", Received(ZPL_PRINTER));

            // Bytes that are not UTF-8 text, such as "°C" in code page 1252, reach it unchanged.
            Assert.Equal(2, driver.SendBinaryDataToPrinter(ZPL_PRINTER, new byte[] { 0xB0, 0x43 }));
            // Sends append, so the file holds both writes in order: 4 bytes then 2.
            Assert.Equal(new byte[] { 0x7E, 0x48, 0x53, 0x0D, 0xB0, 0x43 }, File.ReadAllBytes(PrinterFile(ZPL_PRINTER, ".out")));
        }

        [Fact]
        public void SendsAFileAndFailsOnOneThatCannotBeRead()
        {
            string label = Path.GetTempFileName();
            File.WriteAllText(label, "^XA^FO50,50^FDfile^FS^XZ");
            driver.OpenPrinter(ZPL_PRINTER);

            Assert.True(driver.SendFileToPrinter(ZPL_PRINTER, label));
            // A missing file gives false and leaves what was already received untouched.
            Assert.False(driver.SendFileToPrinter(ZPL_PRINTER, label + ".missing"));
            Assert.Equal("^XA^FO50,50^FDfile^FS^XZ", Received(ZPL_PRINTER));
            File.Delete(label);
        }

        [Fact]
        public void ReadsTheTextReplyOnce()
        {
            File.WriteAllText(PrinterFile(ZPL_PRINTER, ".in"), "PRINTER STATUS OK");
            driver.OpenPrinter(ZPL_PRINTER);

            Assert.Equal("PRINTER STATUS OK", driver.GetFromPrinter(ZPL_PRINTER));
            // The reply is consumed by the first read, so a second read gets an empty string.
            Assert.Equal("", driver.GetFromPrinter(ZPL_PRINTER));
        }

        [Fact]
        public void ReadsABinaryReply()
        {
            File.WriteAllBytes(PrinterFile(ZPL_PRINTER, ".in"), new byte[] { 0x02, 0x30, 0x31, 0x03 });
            driver.OpenPrinter(ZPL_PRINTER);

            Assert.Equal(new byte[] { 0x02, 0x30, 0x31, 0x03 }, driver.GetBinaryDataFromPrinter(ZPL_PRINTER));
        }

        [Fact]
        public void APrinterNotOpenedTakesAndGivesNothing()
        {
            File.WriteAllText(PrinterFile(ZPL_PRINTER, ".in"), "reply");

            Assert.Equal(0, driver.SendToPrinter(ZPL_PRINTER, "^XA^XZ"));
            Assert.Equal(0, driver.SendBinaryDataToPrinter(ZPL_PRINTER, new byte[] { 0x41 }));
            // Even a readable file is refused when the printer is not open.
            Assert.False(driver.SendFileToPrinter(ZPL_PRINTER, PrinterFile(ZPL_PRINTER, ".in")));
            Assert.Equal("", driver.GetFromPrinter(ZPL_PRINTER));
            // The text read gives "" but the binary read gives null for an unopened printer.
            Assert.Null(driver.GetBinaryDataFromPrinter(ZPL_PRINTER));
            // Nothing was written, so the .out file was never created.
            Assert.False(File.Exists(PrinterFile(ZPL_PRINTER, ".out")));
        }

        [Fact]
        public void DisposeClosesOnlyWhatThatInstanceOpened()
        {
            UsbDeviceDriver other = new UsbDeviceDriver();
            other.OpenPrinter(ZPL_PRINTER);
            driver.OpenPrinter(ZPL_PRINTER);

            // Disposing one instance closes only its own handle; the other instance's open printer
            // keeps working.
            other.Dispose();

            Assert.Equal(0, other.SendToPrinter(ZPL_PRINTER, "A1"));
            Assert.Equal(2, driver.SendToPrinter(ZPL_PRINTER, "B2"));
            // Only "B2" arrived, so the send from the disposed instance never reached the printer.
            Assert.Equal("B2", Received(ZPL_PRINTER));
        }

        [Fact]
        public void TellsThePrinterLanguage()
        {
            Assert.Equal("ZPL", new ZebraEuroPlusDriverWrapper(ZPL_PRINTER).GetPrinterLanguageType());
            // Both an unmarked printer and an unknown name give "N/A" rather than failing.
            Assert.Equal("N/A", new ZebraEuroPlusDriverWrapper(UNMARKED_PRINTER).GetPrinterLanguageType());
            Assert.Equal("N/A", new ZebraEuroPlusDriverWrapper("No Such Printer").GetPrinterLanguageType());
        }

        [Fact]
        public void TellsTheDriverVersion()
        {
            string version = null;
            using (EPPatcherWrapper patcher = new EPPatcherWrapper(ZPL_PRINTER))
            {
                // 0 means success and sets the version through the ref argument.
                Assert.Equal(0, patcher.GetDriverVersion(ref version));
            }
            Assert.Equal("5.1.07.4310", version);

            using (EPPatcherWrapper patcher = new EPPatcherWrapper("No Such Printer"))
            {
                // An unknown printer name gives -1.
                Assert.Equal(-1, patcher.GetDriverVersion(ref version));
            }
        }
    }
}
