/*
 * Starts four bodies (Sony, Nikon and Canon as plain files, a second Sony under libusbK/) and
 * checks the diag report piece by piece with Contains, so only the quoted fragments and their
 * order inside each fragment matter. The second test has the Sony refuse to connect and checks
 * that the refusal is logged once and kept as the last error.
 */
using Xunit;

namespace Talnovia.Tests
{
    /// <summary>diag, and a Sony that refuses the connect.</summary>
    public class DiagTests
    {
        [Fact]
        public void DiagReportsEveryDeviceAndItsDriver()
        {
            using (var booth = new Booth("Sony ILCE-7M3.jpg", "Nikon Z 6_3.jpg", "Canon EOS R5.jpg", "libusbK/Sony ILCE-7M4.jpg"))
            {
                booth.Expect("connected", "Nikon Z 6_3");
                booth.Send("diag");
                string text = Booth.Field(booth.Expect("diag"), "text");
                Assert.Contains("drivers: 2 | canon sdk: not loaded\n", text);
                // Three USB / WPD devices are expected although four bodies are plugged; the
                // libusbK body is not counted here.
                Assert.Contains("connected now: Nikon Z 6_3 (1 in list)\nUSB / WPD devices: 3\n", text);
                Assert.Contains("1) Canon EOS R5\n   id: \\\\?\\usb#vid_04a9&pid_", text);
                Assert.Contains("usb id ok: yes | driver: none | in use by booth: no\n", text);
                Assert.Contains("2) Nikon Z 6_3\n   id: \\\\?\\usb#vid_04b0&pid_", text);
                Assert.Contains("usb id ok: yes | driver: NikonZ9 (newer model - Z8/Z9 driver) | in use by booth: yes\n", text);
                Assert.Contains("3) Sony ILCE-7M3\n   id: \\\\?\\usb#vid_054c&pid_", text);
                Assert.Contains("usb id ok: yes | driver: SonyPtpCamera (tolerant match) | in use by booth: no\n", text);
                Assert.Contains("sony remote (libusbK): - | usb list: ", text);
            }
        }

        [Fact]
        public void RefusedConnectIsReportedOnceWithTheVendorOps()
        {
            using (var booth = new Booth("Sony ILCE-7M3.jpg", "Sony ILCE-7M3.noremote"))
            {
                // The .noremote file makes this Sony refuse; the log carries the code 0x200F twice
                // and five vendor op codes.
                string line = "device ILCE-7M3: DeviceException: Sony connect 1 failed 0x200F / 0x200F | vendor ops (5): 9201 9202 9205 9207 9209";
                booth.Expect("log", line);
                // No further connect attempt is logged within 3.5 seconds, which is what "reported
                // once" means here.
                Assert.DoesNotContain("Sony connect", booth.During(3.5));
                booth.Send("diag");
                string text = Booth.Field(booth.Expect("diag"), "text");
                // Substring(7) drops the leading "device " from the log line; diag's last error
                // holds the rest.
                Assert.Contains("   last error: " + line.Substring(7) + "\n", text);
                Assert.Contains("recent errors:\n", text);
            }
        }
    }
}
