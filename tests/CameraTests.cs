/*
 * Each test starts a Booth whose body file names the maker and model, sends commands on stdin, and
 * checks the JSON event lines and the saved files. A second file or another extension for the same
 * model (.nocard, .arw) sets up the case a test checks.
 */
using System.IO;
using Xunit;

namespace Talnovia.Tests
{
    /// <summary>The camera jobs over WPD, each on a stand-in body.</summary>
    public class CameraTests
    {
        [Fact]
        public void SonyCaptureSavesTheShotUnderTheNextNumber()
        {
            using (var booth = new Booth("Sony ILCE-7M3.jpg"))
            {
                // The connected name is "Sony a7 III", not the body's file name ILCE-7M3.
                Assert.Equal("Sony a7 III", Booth.Field(booth.Expect("connected"), "name"));
                booth.Expect("status", "\"connected\":true,\"name\":\"Sony a7 III\"");
                booth.Send("capture");
                booth.Expect("captured", "Sony a7 III");
                string first = Booth.Field(booth.Expect("photo"), "file");
                // The first shot's name must be cam_, eight digits, six digits, then _0001.jpg,
                // and its bytes must equal the body file.
                Assert.Matches("^cam_\\d{8}_\\d{6}_0001\\.jpg$", Path.GetFileName(first));
                Assert.Equal(Booth.Picture, File.ReadAllBytes(first));
                booth.Send("capture");
                // The second shot in the same run ends in _0002, so the number counts up.
                Assert.EndsWith("_0002.jpg", Booth.Field(booth.Expect("photo"), "file"));
            }
        }

        /// <summary>
        /// An empty log skips the log check; Z 6_3 must log that it falls back to the Z8/Z9 driver
        /// before connecting.
        /// </summary>
        [Theory]
        [InlineData("Z 9", "")]
        [InlineData("Z 6_3", "no exact driver for Z 6_3 - using the Nikon Z8/Z9 driver")]
        public void NikonZConnectsAndCaptures(string model, string log)
        {
            using (var booth = new Booth("Nikon " + model + ".jpg"))
            {
                if (log != "") booth.Expect("log", log);
                booth.Expect("connected", "Nikon " + model);
                booth.Send("capture");
                Assert.Equal(Booth.Picture, File.ReadAllBytes(Booth.Field(booth.Expect("photo"), "file")));
            }
        }

        [Fact]
        public void CanonIsNamedButNeverConnected()
        {
            using (var booth = new Booth("Canon EOS R5.jpg"))
            {
                // The Canon shows up in the usb list, yet capture answers "no camera".
                Assert.Equal("Canon EOS R5", Booth.Field(booth.Expect("usb"), "list"));
                booth.Send("capture");
                Assert.Equal("no camera", Booth.Field(booth.Expect("error"), "msg"));
                // During waits the full 3.5 seconds, so any connected line printed in that time
                // fails the test.
                Assert.DoesNotContain("\"ev\":\"connected\"", booth.During(3.5));
            }
        }

        [Fact]
        public void LiveViewServesTheBodysFrames()
        {
            using (var booth = new Booth("Sony ILCE-7M3.jpg"))
            {
                // The live line is taken before connected; Expect passes over earlier lines, so
                // reversing the two would throw the live line away.
                string live = booth.Expect("live");
                booth.Expect("connected");
                booth.Send("live on");
                booth.Expect("liveon", "Sony a7 III");
                // The first frame on the live port must be the body's bytes exactly.
                Assert.Equal(Booth.Picture, Booth.FirstFrame(live));
                booth.Send("live off");
                booth.Expect("liveoff");
            }
        }

        [Fact]
        public void CardDecidesWhetherTheBodyKeepsTheShot()
        {
            // --card 0 starts with the body not keeping shots, which the status line reports as
            // card false.
            using (var booth = Booth.Started("--folder FOLDER --card 0", "Sony ILCE-7M3.jpg"))
            {
                string card = Path.Combine(booth.StandIn, "card", "Sony ILCE-7M3");
                booth.Expect("status", "\"connected\":true,\"name\":\"Sony a7 III\",\"card\":false");
                booth.Send("capture");
                booth.Expect("photo");
                // No folder under StandIn/card/<model> after a capture while card is off.
                Assert.False(Directory.Exists(card));
                booth.Send("card 1");
                booth.Expect("status", "\"card\":true");
                booth.Send("capture");
                Assert.Equal(Booth.Picture, File.ReadAllBytes(Booth.Field(booth.Expect("photo"), "file")));
                // After card 1 the body also keeps the shot, named DSC00002.JPG, so the first shot
                // still counted in the body's numbering.
                Assert.Equal(Booth.Picture, File.ReadAllBytes(Path.Combine(card, "DSC00002.JPG")));
            }
        }

        [Fact]
        public void WithoutACardTheShotGoesToRam()
        {
            using (var booth = new Booth("Sony ILCE-7M3.jpg", "Sony ILCE-7M3.nocard"))
            {
                booth.Expect("connected");
                booth.Send("capture");
                // These four Expects in a row require this exact order: retry without af, nocard,
                // captured, photo.
                booth.Expect("log", "capture retry without af");
                booth.Expect("nocard");
                booth.Expect("captured");
                booth.Expect("photo");
            }
        }

        [Fact]
        public void RawShotIsSkipped()
        {
            using (var booth = new Booth("Sony ILCE-7M3.arw"))
            {
                booth.Expect("connected");
                booth.Send("capture");
                booth.Expect("captured");
                Assert.Equal("DSC00001.ARW", Booth.Field(booth.Expect("skip"), "file"));
                // An ARW shot is reported as skipped and nothing lands in the booth folder.
                Assert.Empty(Directory.GetFiles(booth.Folder));
            }
        }

        [Fact]
        public void UnplugDisconnectsAndReplugConnects()
        {
            using (var booth = new Booth("Sony ILCE-7M3.jpg"))
            {
                booth.Expect("connected");
                booth.Unplug("Sony ILCE-7M3.jpg");
                Assert.Equal("Sony a7 III", Booth.Field(booth.Expect("disconnected"), "name"));
                booth.Expect("status", "\"connected\":false");
                booth.Plug("Sony ILCE-7M3.jpg");
                // Allows 8 seconds for the replugged body to connect again.
                booth.Expect("connected", "Sony a7 III", 8);
            }
        }
    }
}
