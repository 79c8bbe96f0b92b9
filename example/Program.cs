/*
 * Runs the library from the command line in two passes. The first pass prints the marked printers
 * with their driver and port names, picks one printer and opens it through the driver layer. It
 * then sends a fixed label and, if a second argument is given, a file, reads back a reply, asks
 * for the printer language and driver version, and closes the printer. The second pass walks the
 * USB printer device paths, opens each one and prints the model parsed from its device ID.
 */
using System;
using System.Collections.Generic;
using Zebra.Sdk.Comm.Usb.Direct;
using Zebra.Sdk.Comm.Usb.Driver;
using Zebra.Sdk.Comm.Usb.Driver.Internal;

namespace Zebra.Sdk.Comm.Usb.Example
{
    /// <summary>
    /// Uses the library as its callers do: lists the printers, talks to one through its driver,
    /// then lists the USB printers and asks each for its model.
    /// Arguments: [printer name] [file to send]
    /// </summary>
    internal class Program
    {
        private const string LABEL = "^XA^FO50,50^A0N,40,40^FDHello^FS^XZ";

        private static void Main(string[] args)
        {
            Console.WriteLine("Printers with the printer's own driver:");
            foreach (string printer in UsbDeviceDriver.GetZebraPrintersWithDriverAndPortNames())
            {
                Console.WriteLine("  " + printer);
            }

            List<string> printers = UsbDeviceDriver.GetZebraPrinters();
            // The first argument wins; otherwise the first printer listed is used. With no
            // arguments and no printers listed this is null, and the whole driver pass is skipped.
            string printerName = args.Length > 0 ? args[0] : (printers.Count > 0 ? printers[0] : null);
            if (printerName != null)
            {
                using (UsbDeviceDriver driver = new UsbDeviceDriver())
                {
                    // Sends and reads only reach a printer this instance has opened; the tests
                    // show that an unopened printer takes 0 bytes and gives an empty reply.
                    if (driver.OpenPrinter(printerName))
                    {
                        Console.WriteLine("{0}: sent a label of {1} bytes", printerName, driver.SendToPrinter(printerName, LABEL));
                        if (args.Length > 1)
                        {
                            Console.WriteLine("{0}: sent {1}: {2}", printerName, args[1], driver.SendFileToPrinter(printerName, args[1]));
                        }
                        Console.WriteLine("{0}: replied \"{1}\"", printerName, driver.GetFromPrinter(printerName));
                        Console.WriteLine("{0}: language {1}", printerName, new ZebraEuroPlusDriverWrapper(printerName).GetPrinterLanguageType());

                        string version = null;
                        using (EPPatcherWrapper patcher = new EPPatcherWrapper(printerName))
                        {
                            patcher.GetDriverVersion(ref version);
                        }
                        Console.WriteLine("{0}: driver version {1}", printerName, version);
                        // Disposing the driver would also close printers this instance opened, as
                        // the tests check, so this explicit close is not the only one.
                        driver.ClosePrinter(printerName);
                    }
                    else
                    {
                        Console.WriteLine("{0}: could not be opened", printerName);
                    }
                }
            }

            Console.WriteLine("USB printers:");
            foreach (string path in UsbDevice.EnumeratePrinters())
            {
                using (UsbDevice device = new UsbDevice(path))
                {
                    if (device.Open())
                    {
                        // GetModel parses the device ID string and returns lowercase text, or an
                        // empty string when the ID has neither an MDL nor a MODEL key.
                        Console.WriteLine("  {0}: model {1}", path, device.GetModel(device.GetDeviceIdString()));
                    }
                    else
                    {
                        Console.WriteLine("  {0}: could not be opened", path);
                    }
                }
            }
        }
    }
}
