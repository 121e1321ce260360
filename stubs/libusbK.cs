// Stand-in for libusbK's C# binding and its driver (Windows parts, not served by any registry),
// with only the members UsbKPtp calls, under their names. The devices listed are the stand-in
// bodies in the CAMERA_STANDIN folder's libusbK/ subfolder (Bodies.cs); the bulk pipes carry
// PTP containers to the stand-in Sony body. An unplugged body fails every transfer.
using System;
using System.Collections.Generic;
using StandIn;

namespace libusbK
{
    public enum KLST_FLAG { NONE = 0 }

    public struct KLST_DEV_COMMON_INFO
    {
        public int Vid;
        public int Pid;
    }

    /// <summary>One entry of the device list.</summary>
    public struct KLST_DEVINFO_HANDLE
    {
        internal Body Body;

        public KLST_DEV_COMMON_INFO Common
        {
            get { return new KLST_DEV_COMMON_INFO { Vid = Convert.ToInt32(Body.Vid, 16), Pid = Convert.ToInt32(Body.Pid, 16) }; }
        }

        public string DeviceID { get { return "USB\\VID_" + Body.Vid + "&PID_" + Body.Pid + "\\" + Body.Serial; } }
        public string DeviceDesc { get { return Body.Model; } }
        public string SerialNumber { get { return Body.Serial; } }
    }

    /// <summary>The libusbK devices plugged in when the list is made.</summary>
    public class LstK
    {
        readonly List<Body> bodies;
        int next;

        public LstK(KLST_FLAG flags) { bodies = Body.In("libusbK"); }

        public bool MoveNext(out KLST_DEVINFO_HANDLE deviceInfo)
        {
            deviceInfo = new KLST_DEVINFO_HANDLE { Body = next < bodies.Count ? bodies[next] : null };
            return next++ < bodies.Count;
        }

        public bool Free() { bodies.Clear(); return true; }
    }

    /// <summary>An open device: a command container written, then the data container if any; the
    /// next read runs the operation and returns the data container, then the response container.</summary>
    public class UsbK
    {
        readonly Body body;
        readonly SonyBody sony;
        readonly Queue<byte[]> replies = new Queue<byte[]>();
        byte[] command, data;
        int readPos;
        bool claimed, freed;

        public UsbK(KLST_DEVINFO_HANDLE devInfo)
        {
            if (devInfo.Body == null || !devInfo.Body.Present) throw new Exception("device not found");
            body = devInfo.Body;
            sony = new SonyBody(body);
        }

        bool Open { get { return claimed && !freed && body.Present; } }

        public bool ClaimInterface(byte numberOrIndex, bool isIndex)
        {
            claimed = !freed && body.Present && numberOrIndex == 0;
            return claimed;
        }

        public bool WritePipe(byte pipeId, Array buffer, int length, out int lengthTransferred, IntPtr overlapped)
        {
            lengthTransferred = 0;
            if (!Open || (pipeId & 0x80) != 0 || length < 12) return false;
            var b = new byte[length];
            Buffer.BlockCopy(buffer, 0, b, 0, length);
            if (BitConverter.ToUInt16(b, 4) == 1) { command = b; data = null; }
            else data = b;
            lengthTransferred = length;
            return true;
        }

        public bool ReadPipe(byte pipeId, Array buffer, int length, out int lengthTransferred, IntPtr overlapped)
        {
            lengthTransferred = 0;
            if (!Open || (pipeId & 0x80) == 0) return false;
            if (replies.Count == 0 && command != null) Run();
            if (replies.Count == 0) return false;
            byte[] r = replies.Peek();
            lengthTransferred = Math.Min(length, r.Length - readPos);
            Buffer.BlockCopy(r, readPos, buffer, 0, lengthTransferred);
            readPos += lengthTransferred;
            if (readPos == r.Length) { replies.Dequeue(); readPos = 0; }
            return true;
        }

        void Run()
        {
            var p = new uint[(command.Length - 12) / 4];
            for (int i = 0; i < p.Length; i++) p[i] = BitConverter.ToUInt32(command, 12 + 4 * i);
            byte[] payload = null, reply;
            if (data != null) { payload = new byte[data.Length - 12]; Buffer.BlockCopy(data, 12, payload, 0, payload.Length); }
            uint code = BitConverter.ToUInt16(command, 6), id = BitConverter.ToUInt32(command, 8);
            uint rc = sony.Run(code, p, payload, out reply);
            if (reply != null) replies.Enqueue(Container(2, code, id, reply));
            replies.Enqueue(Container(3, rc, id, new byte[0]));
            command = data = null;
        }

        static byte[] Container(ushort type, uint code, uint id, byte[] payload)
        {
            var c = new byte[12 + payload.Length];
            BitConverter.GetBytes(c.Length).CopyTo(c, 0);
            BitConverter.GetBytes(type).CopyTo(c, 4);
            BitConverter.GetBytes((ushort)code).CopyTo(c, 6);
            BitConverter.GetBytes(id).CopyTo(c, 8);
            payload.CopyTo(c, 12);
            return c;
        }

        public bool Free() { freed = true; return true; }
    }
}
