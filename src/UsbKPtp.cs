using System;
using System.Collections.Generic;
using CameraControl.Devices.Classes;
using CameraControl.Devices.TransferProtocol;
using libusbK;

namespace RenneNo.Camera
{
    /// <summary>
    /// PTP over the USB bulk pipes of a Sony body whose driver is libusbK, bypassing WPD/MTP. Each operation is a
    /// command container to the OUT pipe, the data container when there is data, then the data and response
    /// containers read back from the IN pipe; one transaction at a time.
    /// </summary>
    public class UsbKPtp : ITransferProtocol
    {
        const int SonyVid = 0x054C;
        const byte PipeOut = 0x02, PipeIn = 0x81;
        const ushort Command = 1, Data = 2;        // container types; 3 is the response
        const uint OpenSession = 0x1002, CloseSession = 0x1003, Session = 1;

        /// <summary>The libusbK devices the last Open saw, each as vid:pid and description.</summary>
        public static string LastScan = "";

        readonly object io = new object();
        readonly byte[] buf = new byte[512 * 1024];
        UsbK usb;
        uint transaction;

        public string DeviceId { get; private set; }
        public string Model { get; private set; }
        public string SerialNumber { get; private set; }
        public string LastError { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>How the body is reached.</summary>
        public string Info
        {
            get { return "libusbK pipes " + PipeOut.ToString("X2") + "/" + PipeIn.ToString("X2") + ", session " + Session; }
        }

        /// <summary>Opens the first Sony among the libusbK devices, claims its interface and opens a session.
        /// Null when there is none or it cannot be opened; why says which.</summary>
        public static UsbKPtp Open(out string why)
        {
            LstK list;
            try { list = new LstK(KLST_FLAG.NONE); }
            catch (Exception ex) { why = "libusbK not available: " + ex.Message; return null; }
            UsbKPtp dev = null;
            try
            {
                var seen = new List<string>();
                KLST_DEVINFO_HANDLE d, sony = default(KLST_DEVINFO_HANDLE);
                bool found = false;
                while (list.MoveNext(out d))
                {
                    seen.Add(d.Common.Vid.ToString("X4") + ":" + d.Common.Pid.ToString("X4") + " " + d.DeviceDesc);
                    if (!found && d.Common.Vid == SonyVid) { sony = d; found = true; }
                }
                LastScan = seen.Count == 0 ? "none" : string.Join(", ", seen);
                if (!found) { why = "no Sony body among " + seen.Count + " libusbK devices"; return null; }
                dev = new UsbKPtp { DeviceId = sony.DeviceID, Model = sony.DeviceDesc, SerialNumber = sony.SerialNumber, LastError = "" };
                dev.usb = new UsbK(sony);
                dev.IsConnected = true;
                if (!dev.usb.ClaimInterface(0, false)) throw new DeviceException("claim interface 0 failed");
                uint rc = dev.ExecuteWithNoData(OpenSession, Session);
                if (!SonyPtpCamera.Ok(rc) && rc != 0x201E) throw new DeviceException("open session " + SonyPtpCamera.Hex(rc), rc);
                why = "";
                return dev;
            }
            catch (Exception ex)
            {
                why = "open " + (dev == null ? "" : dev.Model + ": ") + ex.Message;
                if (dev != null && dev.usb != null) dev.usb.Free();
                return null;
            }
            finally { list.Free(); }
        }

        public MTPDataResponse ExecuteReadData(uint code, params uint[] parameters) { return Transact(code, null, parameters); }

        public uint ExecuteWithNoData(uint code, params uint[] parameters) { return Transact(code, null, parameters).ErrorCode; }

        public uint ExecuteWriteData(uint code, byte[] data, params uint[] parameters) { return Transact(code, data, parameters).ErrorCode; }

        /// <summary>Ends the session and frees the handles.</summary>
        public void Close()
        {
            try { if (IsConnected) ExecuteWithNoData(CloseSession); }
            catch { }
            IsConnected = false;
            usb.Free();
        }

        /// <summary>One transaction: the reply carries the response code and the data, if the body sent any.</summary>
        MTPDataResponse Transact(uint code, byte[] data, uint[] parameters)
        {
            lock (io)
            {
                uint id = ++transaction;
                Write(Container(Command, code, id, parameters ?? new uint[0], new byte[0]));
                if (data != null) Write(Container(Data, code, id, new uint[0], data));
                var reply = new MTPDataResponse();
                byte[] c = Read();
                if (BitConverter.ToUInt16(c, 4) == Data)
                {
                    reply.Data = new byte[c.Length - 12];
                    Buffer.BlockCopy(c, 12, reply.Data, 0, reply.Data.Length);
                    c = Read();
                }
                reply.ErrorCode = BitConverter.ToUInt16(c, 6);
                return reply;
            }
        }

        /// <summary>A container: u32 length, u16 type, u16 code, u32 transaction id, the u32 parameters, the data.</summary>
        static byte[] Container(ushort type, uint code, uint id, uint[] parameters, byte[] data)
        {
            var c = new byte[12 + 4 * parameters.Length + data.Length];
            BitConverter.GetBytes(c.Length).CopyTo(c, 0);
            BitConverter.GetBytes(type).CopyTo(c, 4);
            BitConverter.GetBytes((ushort)code).CopyTo(c, 6);
            BitConverter.GetBytes(id).CopyTo(c, 8);
            for (int i = 0; i < parameters.Length; i++) BitConverter.GetBytes(parameters[i]).CopyTo(c, 12 + 4 * i);
            data.CopyTo(c, 12 + 4 * parameters.Length);
            return c;
        }

        void Write(byte[] c)
        {
            int n;
            if (!usb.WritePipe(PipeOut, c, c.Length, out n, IntPtr.Zero) || n != c.Length) Fail("write to pipe " + PipeOut.ToString("X2"));
        }

        /// <summary>One whole container, over as many reads as it takes.</summary>
        byte[] Read()
        {
            byte[] c = null;
            int got = 0;
            do
            {
                int n;
                if (!usb.ReadPipe(PipeIn, buf, buf.Length, out n, IntPtr.Zero) || n == 0 || (c == null && n < 12))
                    Fail("read from pipe " + PipeIn.ToString("X2"));
                if (c == null) c = new byte[BitConverter.ToUInt32(buf, 0)];
                Buffer.BlockCopy(buf, 0, c, got, Math.Min(n, c.Length - got));
                got += n;
            } while (got < c.Length);
            return c;
        }

        /// <summary>A failed transfer: the body counts as connected while libusbK still lists it.</summary>
        void Fail(string what)
        {
            LastError = what + " failed";
            bool listed = false;
            try
            {
                var list = new LstK(KLST_FLAG.NONE);
                KLST_DEVINFO_HANDLE d;
                while (list.MoveNext(out d)) listed |= d.DeviceID == DeviceId;
                list.Free();
            }
            catch { }
            IsConnected = listed;
            throw new DeviceException("usbk: " + LastError);
        }
    }
}
