// Stand-in for the cameras themselves (a device is not rebuilt): the bodies plugged in are the
// files "<Maker> <Model>.jpg" (.arw/.nef: set to raw) in the folder that CAMERA_STANDIN names,
// and the libusbK-bound ones in its libusbK/ subfolder. The replacements in stubs/ reach these
// instead of USB. SonyBody answers the PTP operations a Sony body runs for SonyPtpCamera and UsbKPtp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandIn
{
    /// <summary>One body: the file's bytes are what the lens sees, every shot and every frame.
    /// Deleting the file unplugs it.</summary>
    internal class Body
    {
        static readonly Dictionary<string, string> Vendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { { "Sony", "054C" }, { "Nikon", "04B0" }, { "Canon", "04A9" } };

        public readonly string FilePath, Maker, Model, Vid, Pid, Serial;
        int shots;

        Body(string file)
        {
            FilePath = file;
            string name = Path.GetFileNameWithoutExtension(file);
            int sp = name.IndexOf(' ');
            Maker = name.Substring(0, sp);
            Model = name.Substring(sp + 1);
            if (!Vendors.TryGetValue(Maker, out Vid)) Vid = "0000";
            Pid = (Model.Aggregate(7, (h, c) => h * 31 + c) & 0xFFFF).ToString("X4");
            Serial = new string(Model.Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>The bodies plugged in now: directly in the stand-in folder, or in its subfolder sub.</summary>
        public static List<Body> In(string sub)
        {
            string dir = Root;
            if (dir != "" && sub != null) dir = Path.Combine(dir, sub);
            if (dir == "" || !Directory.Exists(dir)) return new List<Body>();
            return Directory.GetFiles(dir).Where(f => Path.GetFileName(f).IndexOf(' ') > 0
                    && new[] { ".jpg", ".arw", ".nef" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal).Select(f => new Body(f)).ToList();
        }

        static string Root { get { return Environment.GetEnvironmentVariable("CAMERA_STANDIN") ?? ""; } }

        /// <summary>The WPD device link, with the maker's USB vendor id and the body's serial.</summary>
        public string DeviceId
        {
            get { return (@"\\?\usb#vid_" + Vid + "&pid_" + Pid).ToLowerInvariant() + "#" + Serial + "#{6ac27878-a6fa-4155-ba85-f98f491d4f33}"; }
        }

        public bool Present { get { return File.Exists(FilePath); } }
        public bool NoCard { get { return File.Exists(Beside(".nocard")); } }
        public bool NoRemote { get { return File.Exists(Beside(".noremote")); } }

        string Beside(string ext) { return Path.Combine(Path.GetDirectoryName(FilePath), Maker + " " + Model + ext); }

        public byte[] Frame() { return File.ReadAllBytes(FilePath); }

        /// <summary>Takes a shot named by pattern and the file's own extension; one saved to the card is
        /// also written to card/&lt;Maker Model&gt;/ in the stand-in folder. Null: refused, no card.</summary>
        public byte[] Shoot(string pattern, bool toCard, out string name)
        {
            name = null;
            if (toCard && NoCard) return null;
            byte[] b = Frame();
            name = string.Format(pattern, ++shots) + Path.GetExtension(FilePath).ToUpperInvariant();
            if (toCard)
            {
                string card = Path.Combine(Root, "card", Maker + " " + Model);
                Directory.CreateDirectory(card);
                File.WriteAllBytes(Path.Combine(card, name), b);
            }
            return b;
        }
    }

    /// <summary>The PTP side of a Sony body: the session, the SDIO operations and the two objects
    /// (the shot and the live-view frame). Any other operation: 0x2005.</summary>
    internal class SonyBody
    {
        public static readonly uint[] VendorOps = { 0x9201, 0x9202, 0x9205, 0x9207, 0x9209 };
        const uint OK = 0x2001;
        const ushort S2 = 0xD2C2, InMemory = 0xD215, SaveDest = 0xD222, HostOnly = 0x0001;

        readonly Body body;
        readonly Dictionary<ushort, ushort> props = new Dictionary<ushort, ushort>
            { { 0xD2C1, 1 }, { S2, 1 }, { InMemory, 0 }, { SaveDest, 0x0011 } };
        bool session;
        byte[] shot;
        string shotName;

        public SonyBody(Body b) { body = b; }

        /// <summary>Runs one operation with its parameters and the data sent to the body; returns the
        /// response code and sets reply to the data the body sends back (null: no data phase).</summary>
        public uint Run(uint code, uint[] p, byte[] data, out byte[] reply)
        {
            reply = null;
            uint p0 = p.Length > 0 ? p[0] : 0;
            if (code == 0x1002) { session = true; return OK; }
            if (!session) return 0x2003;
            switch (code)
            {
                case 0x1003: session = false; return OK;
                case 0x9201: return body.NoRemote ? 0x200Fu : OK;
                case 0x9202:
                    reply = new byte[6 + 2 * props.Count];
                    BitConverter.GetBytes((ushort)p0).CopyTo(reply, 0);
                    BitConverter.GetBytes(props.Count).CopyTo(reply, 2);
                    int k = 6;
                    foreach (var c in props.Keys) { BitConverter.GetBytes(c).CopyTo(reply, k); k += 2; }
                    return OK;
                case 0x9205:
                case 0x9207:
                    if (!props.ContainsKey((ushort)p0) || data == null || data.Length < 2) return 0x201D;
                    ushort v = BitConverter.ToUInt16(data, 0);
                    if (p0 == S2 && v == 2)
                    {
                        shot = body.Shoot("DSC0{0:0000}", props[SaveDest] != HostOnly, out shotName);
                        if (shot == null) return 0x2013;
                    }
                    props[(ushort)p0] = v;
                    return OK;
                case 0x9209:
                    props[InMemory] = (ushort)(shot != null ? 0x8001 : 0);
                    var dump = new MemoryStream();
                    dump.Write(BitConverter.GetBytes((ulong)props.Count), 0, 8);
                    foreach (var kv in props)
                    {
                        // code, data type 4 (u16), get/set, enabled, default, current, form none
                        dump.Write(BitConverter.GetBytes(kv.Key), 0, 2);
                        dump.Write(new byte[] { 4, 0, 1, 1 }, 0, 4);
                        dump.Write(BitConverter.GetBytes(kv.Value), 0, 2);
                        dump.Write(BitConverter.GetBytes(kv.Value), 0, 2);
                        dump.WriteByte(0);
                    }
                    reply = dump.ToArray();
                    return OK;
                case 0x1008:
                    if (p0 != 0xFFFFC001u || shot == null) return 0x2009;
                    // ObjectInfo: size at 8, then the file name as a PTP string at 52, three empty strings after it
                    reply = new byte[53 + 2 * (shotName.Length + 1) + 3];
                    BitConverter.GetBytes(shot.Length).CopyTo(reply, 8);
                    reply[52] = (byte)(shotName.Length + 1);
                    System.Text.Encoding.Unicode.GetBytes(shotName).CopyTo(reply, 53);
                    return OK;
                case 0x1009:
                    if (p0 == 0xFFFFC001u && shot != null) { reply = shot; shot = null; return OK; }
                    if (p0 != 0xFFFFC002u) return 0x2009;
                    byte[] jpg = body.Frame();
                    reply = new byte[8 + jpg.Length];
                    BitConverter.GetBytes(8).CopyTo(reply, 0);
                    BitConverter.GetBytes(jpg.Length).CopyTo(reply, 4);
                    jpg.CopyTo(reply, 8);
                    return OK;
            }
            return 0x2005;
        }
    }
}
