// Stand-in for digiCamControl's CameraControl.Devices.TransferProtocol (not served by any registry):
// the protocol interface SonyPtpCamera sends its operations through, and MTP over the WPD stand-in,
// whose operations the stand-in Sony body (Bodies.cs) runs.
using System.Runtime.InteropServices;
using CameraControl.Devices.Classes;
using PortableDeviceLib;
using StandIn;

namespace CameraControl.Devices.TransferProtocol
{
    /// <summary>Runs PTP/MTP operations on one device.</summary>
    public interface ITransferProtocol
    {
        string Model { get; }
        string SerialNumber { get; }
        MTPDataResponse ExecuteReadData(uint code, params uint[] parameters);
        uint ExecuteWithNoData(uint code, params uint[] parameters);
        uint ExecuteWriteData(uint code, byte[] data, params uint[] parameters);
    }

    /// <summary>MTP through WPD: a PortableDevice whose operations go to the body, one at a time.
    /// WPD opens the session itself.</summary>
    public class MtpProtocol : PortableDevice, ITransferProtocol
    {
        SonyBody sony;

        public MtpProtocol(string deviceId) : base(deviceId) { }

        public string SerialNumber { get { return Body.Serial; } }

        public MTPDataResponse ExecuteReadData(uint code, params uint[] parameters)
        {
            byte[] data;
            uint rc = Run(code, parameters, null, out data);
            return new MTPDataResponse { ErrorCode = rc, Data = data };
        }

        public uint ExecuteWithNoData(uint code, params uint[] parameters)
        {
            byte[] data;
            return Run(code, parameters, null, out data);
        }

        public uint ExecuteWriteData(uint code, byte[] data, params uint[] parameters)
        {
            byte[] reply;
            return Run(code, parameters, data, out reply);
        }

        uint Run(uint code, uint[] parameters, byte[] data, out byte[] reply)
        {
            lock (this)
            {
                if (!Connected || !Body.Present) throw new COMException("The device is not connected: " + DeviceId);
                if (sony == null)
                {
                    sony = new SonyBody(Body);
                    sony.Run(0x1002, new uint[] { 1 }, null, out reply);
                }
                return sony.Run(code, parameters ?? new uint[0], data, out reply);
            }
        }
    }
}
