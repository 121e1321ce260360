using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Classes;
using CameraControl.Devices.TransferProtocol;
using PortableDeviceApiLib;
using PortableDeviceLib;

namespace RenneNo.Camera
{
    /// <summary>
    /// PTP/MTP control of Sony bodies through the private Sony SDIO operations: a control session is opened,
    /// the buttons are pressed as device properties, and the shot and the live-view frame are read as objects.
    /// </summary>
    public class SonyPtpCamera : BaseCameraDevice
    {
    
        const uint OK                  = 0x2001;   // PTP reports success as 0x2001
        const uint SDIOConnect          = 0x9201;
        const uint GetExtDeviceInfo     = 0x9202;
        const uint SetControlDeviceA    = 0x9205;
        const uint SetControlDeviceB    = 0x9207;
        const uint GetAllExtDevicePropInfo = 0x9209;
        const uint GetObjectInfo        = 0x1008;  // read the latest image's description
        const uint GetObject            = 0x1009;  // read bytes: value = 0xFFFFC001 the shot, 0xFFFFC002 the live frame
        const uint ShotObject           = 0xFFFFC001u;
        const uint LiveObject           = 0xFFFFC002u;
        const ushort PropS1             = 0xD2C1;
        const ushort PropS2             = 0xD2C2;
        const ushort PropObjectInMemory = 0xD215;
        const ushort PropSaveDest       = 0xD222;
    
        ITransferProtocol dev;
        bool sdram;
        volatile bool shooting;
        public string LastButtons = "";
        public static string LastInfo = "";
    
        public SonyPtpCamera() { }
    
        public override bool Init(DeviceDescriptor d)
        {
            dev = d.StillImageDevice;
            Manufacturer = "Sony";
            try { DeviceName = PrettyModel((dev.Model ?? "").Trim()); }
            catch { DeviceName = "Sony"; }
            if (String.IsNullOrEmpty(DeviceName)) DeviceName = "Sony";
            try { SerialNumber = dev.SerialNumber; } catch { }
    
            // Open the control session, then ask what this body will do.
            Connect(1u);
            // Each connect step that fails throws DeviceException out of Init, so nothing after it
            // runs.
            Connect(2u);
            // If the first parameter is refused, the second is tried. The outcome is only logged;
            // Init carries on either way.
            var info = dev.ExecuteReadData(GetExtDeviceInfo, new uint[] { 300 });
            if (!Ok(info.ErrorCode)) info = dev.ExecuteReadData(GetExtDeviceInfo, new uint[] { 200 });
            LastInfo = "ext info " + Hex(info.ErrorCode) + " (" + (info.Data == null ? 0 : info.Data.Length) + " bytes)";
    
            Connect(3u);
            HaveLiveView = true;
            IsConnected = true;
            // The watcher starts only after IsConnected is set, otherwise its loop would exit at
            // once.
            new Thread(Watch) { IsBackground = true, Name = "sony-watch" }.Start();
            return true;
        }

        /// <summary>Polls the body; a picture waiting in its memory is read out as soon as it is seen.
        /// Stops when the USB link is gone.</summary>
        void Watch()
        {
            while (IsConnected)
            {
                Thread.Sleep(400);
                try
                {
                    var u = dev as UsbKPtp;
                    // A lost link ends polling. The exception-swallowing catch keeps any other
                    // failure from stopping it.
                    if (u != null && !u.IsConnected) { IsConnected = false; try { u.Close(); } catch { } break; }
                    // No property polling while a shot is being read, so requests do not
                    // interleave.
                    if (shooting) continue;
                    if (InMemory() > 0x8000)
                    {
                        // Set before the read; WaitForShot's finally clears it.
                        shooting = true;
                        WaitForShot(0);
                    }
                }
                catch { }
            }
        }
    
        /// <summary>SDIOConnect for one step: tried as a read first, then without data. If both are refused the
        /// error carries the body's list of vendor operations.</summary>
        void Connect(uint step)
        {
            uint code;
            try { code = dev.ExecuteReadData(SDIOConnect, new uint[] { step, 0, 0 }).ErrorCode; }
            catch (Exception ex) { code = 0xFFFF; LastInfo = "connect " + step + " read: " + ex.Message; }
            // A failed or throwing read (logged as 0xFFFF) is retried as a no-data operation. The
            // exception reports both codes.
            if (Ok(code)) return;
            uint cw;
            try { cw = dev.ExecuteWithNoData(SDIOConnect, new uint[] { step, 0, 0 }); }
            catch (Exception ex) { throw new DeviceException("Sony connect " + step + " failed " + Hex(code) + " / " + ex.Message, code); }
            if (!Ok(cw))
                throw new DeviceException("Sony connect " + step + " failed " + Hex(code) + " / " + Hex(cw) + " | " + VendorOps(dev), cw);
        }
    
        /// <summary>The body's own list of the vendor operations it will run (PortableDevice channel only).
        /// Never throws.</summary>
        public static string VendorOps(ITransferProtocol t)
        {
            try
            {
                // Reaches a non-public field and key table by name. Any renamed member throws, and
                // the outer catch turns that into the returned text.
                var pd = t as PortableDevice;
                if (pd == null) return "vendor ops: n/a";
                var f = typeof(PortableDevice).GetField("portableDeviceClass",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var cls = (PortableDeviceClass)f.GetValue(pd);
                var keys = typeof(PortableDevice).Assembly.GetType("PortableDeviceLib.PortableDevicePKeys");
                const System.Reflection.BindingFlags sf = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
                Func<string, _tagpropertykey> k = name => (_tagpropertykey)keys.GetField(name, sf).GetValue(null);
                var cmd = k("WPD_COMMAND_MTP_EXT_GET_SUPPORTED_VENDOR_OPCODES");
                IPortableDeviceValues params_ = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();
                var categoryKey = k("WPD_PROPERTY_COMMON_COMMAND_CATEGORY");
                var category = cmd.fmtid;
                params_.SetGuidValue(ref categoryKey, ref category);
                var idKey = k("WPD_PROPERTY_COMMON_COMMAND_ID");
                params_.SetUnsignedIntegerValue(ref idKey, cmd.pid);
                IPortableDeviceValues results;
                cls.SendCommand(0U, params_, out results);
                var opsKey = k("WPD_PROPERTY_MTP_EXT_VENDOR_OPERATION_CODES");
                IPortableDevicePropVariantCollection coll;
                results.GetIPortableDevicePropVariantCollectionValue(ref opsKey, out coll);
                uint n = 0; coll.GetCount(ref n);
                var sb = new System.Text.StringBuilder("vendor ops (" + n + "):");
                // PROPVARIANT: the value sits at offset 8, after the 2-byte type and three 2-byte
                // reserved fields. Only its low 32 bits are read. At most 80 codes are listed.
                int vsz = Marshal.SizeOf(typeof(tag_inner_PROPVARIANT)); IntPtr vp = Marshal.AllocHGlobal(vsz);
                try { for (uint i = 0; i < n && i < 80; i++)
                    { tag_inner_PROPVARIANT v = default(tag_inner_PROPVARIANT); coll.GetAt(i, ref v);
                        Marshal.StructureToPtr(v, vp, false); sb.Append(" " + Marshal.ReadInt32(vp, 8).ToString("X")); } }
                finally { Marshal.FreeHGlobal(vp); }
                return sb.ToString();
            }
            catch (Exception ex) { return "vendor ops: " + ex.GetType().Name + " " + ex.Message; }
        }
    
        #region Photo settings
    
        public override bool CaptureInSdRam
        {
            get { return sdram; }
            set
            {
                sdram = value;
                // The write's result is ignored, so the flag reflects the request even if the body
                // refused it.
                try { WriteU16(SetControlDeviceA, PropSaveDest, (ushort)(value ? 0x0001 : 0x0011)); }
                catch { }
            }
        }

        /// <summary>Half-press only: S1 down, a moment for focus, S1 up.</summary>
        public override void AutoFocus()
        {
            Button(PropS1, 2);
            Thread.Sleep(350);
            Button(PropS1, 1);
        }
        public override void CapturePhoto() { BodyShoot(true); }
        public override void CapturePhotoNoAf() { BodyShoot(false); }

        /// <summary>S1 down → S2 down → S2 up → S1 up, then the shot is collected on a background thread.</summary>
        void BodyShoot(bool af)
        {
            if (shooting) throw new DeviceException("busy", ErrorCodes.MTP_Device_Busy);
            shooting = true;                     // held until the shot has been collected
            try
            {
                int before = InMemory();
                LastButtons = "";
                Button(PropS1, 2);               // s1 DOWN
                // 400 ms with focus, 60 ms without.
                Thread.Sleep(af ? 400 : 60);     // time for focus when asked for
                Button(PropS2, 2);               // shutter down
                Thread.Sleep(120);
                Button(PropS2, 1);               // shutter up
                Button(PropS1, 1);               // release the half-press
                // The shooting flag stays set; the collecting thread releases it.
                new Thread(() => WaitForShot(before)) { IsBackground = true, Name = "sony-shot" }.Start();
            }
            catch { shooting = false; throw; }
        }

        void Button(ushort prop, ushort v)
        {
            uint rc = WriteU16(SetControlDeviceB, prop, v);
            // Busy is raised with the busy code so callers can tell it from a refusal.
            if (rc == ErrorCodes.MTP_Device_Busy) throw new DeviceException("busy", ErrorCodes.MTP_Device_Busy);
            if (!Ok(rc)) throw new DeviceException("Sony button " + Hex(prop) + " refused " + Hex(rc), rc);
        }
    
        uint WriteU16(uint op, ushort prop, ushort v)
        {
            // Data to the body: the value as two bytes, low first; the property code is the parameter
            uint c = dev.ExecuteWriteData(op, new[] { (byte)(v & 0xFF), (byte)(v >> 8) },
                                          new[] { (uint)prop });
            // Trace of button writes for the no-picture log. It is restarted once it grows past 60
            // characters.
            if (op == SetControlDeviceB)
                LastButtons = (LastButtons.Length > 60 ? "" : LastButtons) + prop.ToString("X") + "=" + v + ":" + c.ToString("X") + " ";
            return c;
        }

        /// <summary>Waits up to 12 s for a picture in the body's memory, reads it out and hands it to the host.
        /// Logs what was seen if nothing could be collected.</summary>
        void WaitForShot(int before)
        {
            // The finally clears the shooting flag set by BodyShoot or Watch. Every path out of
            // here releases it, including exceptions, which are only logged.
            try
            {
                DateTime until = DateTime.Now.AddSeconds(12);
                bool taken = false;
                System.Text.StringBuilder seen = new System.Text.StringBuilder();
                string lastInfoErr = "";
                while (DateTime.Now < until)
                {
                    int n = InMemory();
                    string hx = n < 0 ? "-1" : n.ToString("X");
                    if (!seen.ToString().EndsWith(" " + hx)) seen.Append(" " + hx);     // each state recorded ONCE for the log
                    // Below 0x8000 counts as empty. Once a shot has been delivered, empty (or
                    // unreadable) ends the wait. Before that, only a readable empty value waits;
                    // -1 falls through and the object is tried directly anyway.
                    if (n <= 0x8000 && (n != -1 || taken)) { if (taken) return; Thread.Sleep(150); continue; }
                    // GetObjectInfo of the shot: the body's name and size for what it holds in memory
                    var info = dev.ExecuteReadData(GetObjectInfo, new[] { ShotObject });
                    if (!Ok(info.ErrorCode) || info.Data == null) { lastInfoErr = "objinfo " + Hex(info.ErrorCode); Thread.Sleep(150); continue; }
                    string name; uint size;
                    ParseObjectInfo(info.Data, out name, out size);
                    // A zero size means the object is not described yet; retry.
                    if (size == 0) { Thread.Sleep(150); continue; }
                    var rd = dev.ExecuteReadData(GetObject, new[] { ShotObject });
                    // Fewer than 1024 bytes is treated as not ready, not as a picture.
                    if (!Ok(rd.ErrorCode) || rd.Data == null || rd.Data.Length < 1024)
                    {
                        Thread.Sleep(150); continue;        // not ready yet
                    }
                    // The loop keeps going after a delivery, so further objects still held in
                    // memory are handed over too. It ends when the property drops to 0x8000 or
                    // below, or at the deadline.
                    taken = true;
                    // The body gave no name, so the extension follows the content: an SOI marker
                    // means JPEG, anything else is saved as ARW.
                    if (String.IsNullOrEmpty(name)) name = LooksJpeg(rd.Data) ? "DSC.JPG" : "DSC.ARW";
                    PhotoCapturedEventArgs ea = new PhotoCapturedEventArgs() { CameraDevice = this, FileName = name, Handle = rd.Data };
                    OnPhotoCapture(this, ea);
                    Thread.Sleep(200);
                }
                if (!taken) CameraControl.Devices.Log.Error("sony: the camera took no picture (focus? card? release priority?) | in-memory:" + seen +
                    (lastInfoErr != "" ? " | " + lastInfoErr : "") + " | " + LastButtons);
            }
            catch (Exception ex) { try { CameraControl.Devices.Log.Error("sony shot", ex); } catch { } }
            finally { shooting = false; }
        }

        /// <summary>The body's object-in-memory property, -1 when it cannot be read.</summary>
        int InMemory()
        {
            try
            {
                var r = dev.ExecuteReadData(GetAllExtDevicePropInfo);
                if (!Ok(r.ErrorCode) || r.Data == null) return -1;
                return FindU16Prop(r.Data, PropObjectInMemory);
            }
            catch { return -1; }
        }
    
        public override void TransferFile(object o, string filename)
        {
            byte[] b = o as byte[];
            if (b == null) throw new DeviceException("sony: nothing to save");
            // Save exactly what the body produced.
            File.WriteAllBytes(filename, b);
        }

        /// <summary>One shot's bytes as sent.</summary>
        public override void TransferFile(object o, Stream stream)
        {
            byte[] b = o as byte[];
            // A handle that is not a byte array writes nothing here, whereas the file overload
            // throws.
            if (b != null) stream.Write(b, 0, b.Length);
        }
    
        public override void ReleaseResurce(object o) { }
    
        #endregion
    
        #region Live view
    
        public override void StartLiveView() { }
        public override void StopLiveView() { }
    
        public override LiveViewData GetLiveViewImage()
        {
            // Always reports running. ImageData stays unset when no frame was read.
            var d = new LiveViewData { IsLiveViewRunning = true };
            if (shooting) return d;     // never poll while a shot is being read
            var r = dev.ExecuteReadData(GetObject, new[] { LiveObject });
            if (!Ok(r.ErrorCode) || r.Data == null) return d;
            // The bytes carry their own little header: offset 0 is the JPEG's offset, offset 4 its length.
            byte[] jpg = LiveJpeg(r.Data);
            if (jpg != null) { d.ImageData = jpg; d.ImageDataPosition = 0; }
            return d;
        }
    
        #endregion
    
        public override void Close()
        {
            // Clearing IsConnected ends the watcher loop on its next pass.
            try { IsConnected = false; } catch { }
        }
    
        #region Helpers
    
        /// <summary>ILCE-7CM2 → 'a7C II'. Anything the pattern does not match is returned as the body reports it.</summary>
        public static string PrettyModel(string m)
        {
            // Group 2 is lazy so a trailing M<digit> goes to group 3. ILCE-7CM2 → a7C II, ILCE-7M3
            // → a7 III, ILCE-6400 → a6400. M0, M1, or a digit past 6 gives no suffix.
            var x = System.Text.RegularExpressions.Regex.Match(m ?? "", @"^ILCE-(\d+)([A-Z]*?)(?:M(\d))?$");
            if (!x.Success) return m;
            string[] roman = { "", "", "II", "III", "IV", "V", "VI" };
            int n;
            var grade = x.Groups[3].Success && Int32.TryParse(x.Groups[3].Value, out n) && n < roman.Length
                        ? " " + roman[n] : "";
            return "a" + x.Groups[1].Value + x.Groups[2].Value + grade;
        }

        /// <summary>Success is 0x2001, or 0.</summary>
        public static bool Ok(uint code) { return code == OK || code == 0; }
    
        static void Check(uint code, string what)
        {
            if (!Ok(code)) throw new DeviceException("Sony " + what + " failed " + Hex(code), code);
        }
    
        /// <summary>
        /// At least four hex digits: 0x2001, 0xFFFF.
        /// </summary>
        public static string Hex(uint v) { return "0x" + v.ToString("X4"); }
    
        public static bool LooksJpeg(byte[] b)
        {
            return b != null && b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8;
        }
    
        /// <summary>The live-view object carries its own header: bytes 0-3 are the JPEG's offset, 4-7 its length.
        /// If that does not hold, the first SOI marker is taken.</summary>
        public static byte[] LiveJpeg(byte[] d)
        {
            if (d == null || d.Length < 16) return null;
            uint offset = BitConverter.ToUInt32(d, 0);
            uint len    = BitConverter.ToUInt32(d, 4);
            // The header is trusted only if it fits. The offset must be past the 8 header bytes,
            // the length over 100, the sum within the buffer (added as ulong so it cannot wrap),
            // and an SOI must be there. Example: offset 8, length 5000 needs at least 5008 bytes.
            if (offset >= 8 && len > 100 && (ulong)offset + len <= (ulong)d.Length && d[offset] == 0xFF && d[offset + 1] == 0xD8)
            {
                var j = new byte[len];
                Buffer.BlockCopy(d, (int)offset, j, 0, (int)len);
                return j;
            }
            // Fallback scan: only the first 4096 bytes, needing FF D8 FF. Everything from there to
            // the end is returned. Since the buffer is at least 16 bytes, i + 2 stays in range.
            for (int i = 0; i < Math.Min(d.Length - 2, 4096); i++)
                if (d[i] == 0xFF && d[i + 1] == 0xD8 && d[i + 2] == 0xFF)
                {
                    var j = new byte[d.Length - i];
                    Buffer.BlockCopy(d, i, j, 0, j.Length);
                    return j;
                }
            return null;
        }
    
        /// <summary>MTP ObjectInfo dataset — string length then UTF-16 filename, size at offset 8.</summary>
        public static void ParseObjectInfo(byte[] d, out string name, out uint size)
        {
            name = ""; size = 0;
            // Byte 52 is the name's character count, so at least 53 bytes are needed. Size is the
            // 32-bit field at offset 8.
            if (d == null || d.Length < 53) return;
            size = BitConverter.ToUInt32(d, 8);
            // after the fixed fields the name is a length-prefixed UTF-16 string
            int cnt = d[52];
            // The count is in UTF-16 units and may include the terminator. Example: 13 needs bytes
            // 53..78, so Length ≥ 79.
            if (cnt > 0 && 53 + cnt * 2 <= d.Length)
            {
                name = System.Text.Encoding.Unicode.GetString(d, 53, cnt * 2).TrimEnd('\0');
            }
        }
    
        /// <summary>Find a 16-bit device property value inside a GetAllExtDevicePropInfo dump.</summary>
        public static int FindU16Prop(byte[] d, ushort code)
        {
            if (d == null) return -1;
            // Matches the property code little-endian, followed by data type 4 (UINT16) and a byte
            // of at most 2. The value is read 8 bytes after the match, which is why i + 10 must
            // fit. The first match wins.
            for (int i = 0; i + 10 <= d.Length; i++)
                if (d[i] == (code & 0xFF) && d[i + 1] == (code >> 8) && d[i + 2] == 4 && d[i + 3] == 0 && d[i + 4] <= 2)
                    return BitConverter.ToUInt16(d, i + 8);
            return -1;
        }
    
        #endregion
    }
}
