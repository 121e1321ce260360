// Stand-in for digiCamControl's CameraControl.Devices.Classes (not served by any registry):
// the descriptor of a connected device, the event and live-view data, the driver's exception.
using System;
using System.Collections.Generic;
using System.Linq;
using CameraControl.Devices.TransferProtocol;

namespace CameraControl.Devices.Classes
{
    /// <summary>A connected device: its WPD id, the protocol to it and the camera driving it.</summary>
    public class DeviceDescriptor
    {
        public string WpdId { get; set; }
        public ITransferProtocol StillImageDevice { get; set; }
        public ICameraDevice CameraDevice { get; set; }
    }

    /// <summary>The devices the manager holds.</summary>
    public class DeviceDescriptorEnumerator
    {
        internal readonly List<DeviceDescriptor> Devices = new List<DeviceDescriptor>();

        public void Add(DeviceDescriptor descriptor) { Devices.Add(descriptor); }

        public DeviceDescriptor GetByWpdId(string id) { return Devices.ToList().FirstOrDefault(d => d.WpdId == id); }
    }

    public class PhotoCapturedEventArgs : EventArgs
    {
        public ICameraDevice CameraDevice { get; set; }
        public string FileName { get; set; }
        /// <summary>What TransferFile reads the shot from.</summary>
        public object Handle { get; set; }
    }

    /// <summary>One live-view frame: the JPEG runs from ImageDataPosition to the end of ImageData.</summary>
    public class LiveViewData
    {
        public bool IsLiveViewRunning { get; set; }
        public byte[] ImageData { get; set; }
        public int ImageDataPosition { get; set; }
    }

    /// <summary>The reply to an operation with a data phase: the response code and the data read.</summary>
    public class MTPDataResponse
    {
        public uint ErrorCode { get; set; }
        public byte[] Data { get; set; }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }

        public DeviceException(string message, uint errorCode) : base(message) { ErrorCode = errorCode; }

        /// <summary>The device's response code, 0 when none.</summary>
        public uint ErrorCode { get; private set; }
    }

    public static class ErrorCodes
    {
        public const uint MTP_Device_Busy = 0x2019;
    }
}
