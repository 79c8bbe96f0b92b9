/*
 * Checks device ID parsing and USB printer enumeration. Parsing needs no open device, so a device
 * built on any path will do. Both the short keys (MFG, MDL) and the long ones (MANUFACTURER,
 * MODEL) are read, values come back lowercase, and a missing key gives an empty string.
 */
using System.Collections.Generic;
using Xunit;
using Zebra.Sdk.Comm.Usb.Direct;

namespace Zebra.Sdk.Comm.Usb.Tests
{
    public class UsbDeviceTests
    {
        [Theory]
        [InlineData("MFG:Acme;CMD:ZPL;MDL:LP 2844;", "acme", "lp 2844")]
        [InlineData("MANUFACTURER:Acme;COMMAND SET:ZPL;MODEL:Label 100;", "acme", "label 100")]
        [InlineData("CLASS:PRINTER;DES:Label printer;", "", "")]
        public void ReadsManufacturerAndModelFromDeviceId(string deviceId, string manufacturer, string model)
        {
            // The path is never opened; only the parsing of the passed string is tested.
            UsbDevice device = new UsbDevice("unused");

            Assert.Equal(manufacturer, device.GetManufacturer(deviceId));
            Assert.Equal(model, device.GetModel(deviceId));
        }

        [Fact]
        public void EnumeratesTheAttachedPrintersOfTheVendorOnly()
        {
            // The stand-in machine of stubs/usb-devices.txt has two devices of vendor 0x0A5F and
            // one of another vendor.
            Assert.Equal(new List<string>
            {
                @"\\?\usb#vid_0a5f&pid_0100#50J151600123#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}",
                @"\\?\usb#vid_0a5f&pid_00d1#D2J163401877#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}"
            }, UsbDevice.EnumeratePrinters());
        }
    }
}
