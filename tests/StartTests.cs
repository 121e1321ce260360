/*
 * Runs talnovia with no body, or with one where the test needs no camera details, and checks the
 * start-up lines, the simple commands and the exit codes. Some lines are matched in full, so any
 * extra field or change of order fails.
 */
using System.IO;
using Xunit;

namespace Talnovia.Tests
{
    /// <summary>The jobs that need no camera.</summary>
    public class StartTests
    {
        [Fact]
        public void StartCreatesTheFolderAndAnnouncesLivePortReadyAndStatus()
        {
            using (var booth = new Booth())
            {
                // The live line must hold nothing but a positive port number.
                Assert.Matches("^\\{\"ev\":\"live\",\"port\":[1-9]\\d*\\}$", booth.Expect("live"));
                Assert.Equal(booth.Folder, Booth.Field(booth.Expect("ready"), "folder"));
                Assert.True(Directory.Exists(booth.Folder));
                booth.Expect("usb");
                booth.Send("status");
                // With no camera the status has an empty name and card true, and the folder is the
                // one passed on start.
                Assert.Equal("{\"ev\":\"status\",\"connected\":false,\"name\":\"\",\"card\":true,\"folder\":\"" + booth.Folder + "\"}",
                    booth.Expect("status"));
            }
        }

        [Fact]
        public void WithoutFolderItSaysSoAndExitsWith2()
        {
            // Started("") passes no arguments at all, so there is no --folder.
            using (var booth = Booth.Started(""))
            {
                Assert.Equal("{\"ev\":\"error\",\"msg\":\"no --folder\"}", booth.Expect("error"));
                // A missing folder must end the process with exit code 2.
                Assert.Equal(2, booth.Exit());
            }
        }

        [Fact]
        public void FolderCommandMovesWhereShotsLand()
        {
            using (var booth = new Booth("Nikon Z 9.jpg"))
            {
                booth.Expect("connected");
                // A sibling of the booth folder, passed without quotes; the status line and the
                // next photo must both use it.
                string other = booth.Folder + "2";
                booth.Send("folder " + other);
                Assert.Equal(other, Booth.Field(booth.Expect("status", other), "folder"));
                booth.Send("capture");
                Assert.Equal(other, Path.GetDirectoryName(Booth.Field(booth.Expect("photo"), "file")));
            }
        }

        [Fact]
        public void TestframeIsServedOnTheLivePort()
        {
            using (var booth = new Booth())
            {
                string live = booth.Expect("live");
                booth.Expect("ready");
                string file = Path.Combine(booth.StandIn, "frame.jpg");
                // The frame file lies under StandIn, so Dispose deletes it with the rest.
                File.WriteAllBytes(file, Booth.Picture);
                booth.Send("testframe " + file);
                Assert.Equal(Booth.Picture, Booth.FirstFrame(live));
                booth.Send("testframe " + file + ".missing");
                // A missing file gives an error whose message starts with "testframe: ".
                Assert.StartsWith("testframe: ", Booth.Field(booth.Expect("error"), "msg"));
            }
        }

        [Fact]
        public void UnknownCommandIsAnError()
        {
            using (var booth = new Booth())
            {
                booth.Expect("ready");
                booth.Send("shoot");
                Assert.Equal("{\"ev\":\"error\",\"msg\":\"unknown command: shoot\"}", booth.Expect("error"));
            }
        }

        [Fact]
        public void QuitExitsWith0()
        {
            using (var booth = new Booth("Sony ILCE-7M3.jpg"))
            {
                booth.Expect("connected");
                // quit with a body connected still ends with exit code 0.
                Assert.Equal(0, booth.Quit());
            }
        }
    }
}
