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
            UsbDevice device = new UsbDevice("unused");

            Assert.Equal(manufacturer, device.GetManufacturer(deviceId));
            Assert.Equal(model, device.GetModel(deviceId));
        }
    }
}
