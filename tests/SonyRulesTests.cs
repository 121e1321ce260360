/*
 * Calls static helpers on SonyPtpCamera directly, with no process, on hand-built byte arrays.
 */
using System;
using System.Linq;
using System.Text;
using RenneNo.Camera;
using Xunit;

namespace Talnovia.Tests
{
    /// <summary>SonyPtpCamera's public rules the Sony jobs rest on.</summary>
    public class SonyRulesTests
    {
        [Fact]
        public void LiveJpegTakesTheHeaderThenTheFirstSoi()
        {
            var jpg = Booth.Picture;
            // 16 bytes of header come first: 16, the JPEG length, then eight zero bytes.
            var withHeader = BitConverter.GetBytes(16).Concat(BitConverter.GetBytes(jpg.Length)).Concat(new byte[8]).Concat(jpg).ToArray();
            Assert.Equal(jpg, SonyPtpCamera.LiveJpeg(withHeader));
            // Without a header, ten junk bytes precede the JPEG, and it must be found at its first
            // SOI; 200 zero bytes or 15 bytes give null.
            var noHeader = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }.Concat(jpg).ToArray();
            Assert.Equal(jpg, SonyPtpCamera.LiveJpeg(noHeader));
            Assert.Null(SonyPtpCamera.LiveJpeg(new byte[200]));
            Assert.Null(SonyPtpCamera.LiveJpeg(new byte[15]));
        }

        [Fact]
        public void ParseObjectInfoReadsSizeAndName()
        {
            var d = new byte[80];
            BitConverter.GetBytes(123456u).CopyTo(d, 8);
            // 13 is the character count of "DSC01234.JPG" plus its terminator, and the UTF-16 name
            // follows at offset 53; the size sits at offset 8.
            d[52] = 13;
            Encoding.Unicode.GetBytes("DSC01234.JPG\0").CopyTo(d, 53);
            string name;
            uint size;
            SonyPtpCamera.ParseObjectInfo(d, out name, out size);
            Assert.Equal("DSC01234.JPG", name);
            Assert.Equal(123456u, size);
            // A 52-byte array is too short for a name and gives "" and 0.
            SonyPtpCamera.ParseObjectInfo(new byte[52], out name, out size);
            Assert.Equal("", name);
            Assert.Equal(0u, size);
        }

        [Fact]
        public void FindU16PropReadsTheCurrentValue()
        {
            // Property 0xD215 appears little-endian as 15 D2, and the current value 01 80 reads as
            // 0x8001; an absent code gives -1.
            var d = new byte[] { 0, 0, 0xC1, 0xD2, 4, 0, 1, 1, 1, 0, 2, 0, 0, 0x15, 0xD2, 4, 0, 1, 1, 0, 0, 0x01, 0x80, 0 };
            Assert.Equal(0x8001, SonyPtpCamera.FindU16Prop(d, 0xD215));
            Assert.Equal(-1, SonyPtpCamera.FindU16Prop(d, 0xD222));
        }

        [Theory]
        [InlineData("ILCE-7CM2", "a7C II")]
        [InlineData("ILCE-6400", "a6400")]
        [InlineData("ZV-E10", "ZV-E10")]
        public void PrettyModelNamesTheBody(string model, string name)
        {
            Assert.Equal(name, SonyPtpCamera.PrettyModel(model));
        }
    }
}
