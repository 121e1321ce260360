/*
 * A Sony file under the libusbK/ subfolder is reached over libusbK pipes rather than WPD; the
 * tests check its connect log, a capture, what happens on unplug, and the diag line when no Sony
 * is on that list.
 */
using System.IO;
using Xunit;

namespace Talnovia.Tests
{
    /// <summary>A Sony bound to libusbK, reached through UsbKPtp, and diag.</summary>
    public class UsbKTests
    {
        [Fact]
        public void SonyOverLibusbKConnectsCapturesAndGoesWhenUnplugged()
        {
            using (var booth = new Booth("libusbK/Sony ILCE-7M3.jpg"))
            {
                // 02 is the OUT pipe and 81 the IN pipe; the libusbK code here refuses writes to a
                // pipe with bit 0x80 set and reads from one without it.
                booth.Expect("log", "sony usbk: connected ILCE-7M3 (libusbK pipes 02/81, session 1, ext info 0x2001");
                booth.Expect("connected", "Sony a7 III");
                booth.Send("capture");
                Assert.Equal(Booth.Picture, File.ReadAllBytes(Booth.Field(booth.Expect("photo"), "file")));
                booth.Unplug("libusbK/Sony ILCE-7M3.jpg");
                // After unplug the scan finds no libusbK devices at all.
                booth.Expect("log", "sony usbk: no Sony body among 0 libusbK devices");
                booth.Send("status");
                booth.Expect("status", "\"connected\":false");
            }
        }

        [Fact]
        public void WithoutASonyDiagGivesTheReasonAndTheScan()
        {
            using (var booth = new Booth("libusbK/Canon EOS R5.jpg"))
            {
                booth.Expect("log", "sony usbk: no Sony body among 1 libusbK devices");
                booth.Send("diag");
                // The usb list shows the Canon vendor 04A9, any four-hex-digit product and "EOS
                // R5".
                Assert.Matches("sony remote \\(libusbK\\): no Sony body among 1 libusbK devices \\| usb list: 04A9:[0-9A-F]{4} EOS R5\n",
                    Booth.Field(booth.Expect("diag"), "text"));
            }
        }
    }
}
