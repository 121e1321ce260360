// Stand-in for digiCamControl's Nikon Z 8/Z 9 driver (not served by any registry): plays a Nikon Z
// body over its stand-in body file (Bodies.cs) instead of Nikon's PTP operations.
using System.IO;
using System.Threading;
using CameraControl.Devices.Classes;
using PortableDeviceLib;
using StandIn;

namespace CameraControl.Devices.Nikon
{
    /// <summary>A Nikon Z body: every shot and live-view frame is the body's picture.</summary>
    public class NikonZ9 : BaseCameraDevice
    {
        Body body;
        bool live;

        public override bool Init(DeviceDescriptor deviceDescriptor)
        {
            body = ((PortableDevice)deviceDescriptor.StillImageDevice).Body;
            Manufacturer = body.Maker;
            DeviceName = body.Model;
            HaveLiveView = true;
            IsConnected = true;
            return true;
        }

        /// <summary>Shots go to the body's RAM only, not to the card.</summary>
        public override bool CaptureInSdRam { get; set; }

        /// <summary>Nothing to move; like StartLiveView it fails once the body is unplugged.</summary>
        public override void AutoFocus() { body.Frame(); }
        public override void CapturePhoto() { Shoot(); }
        public override void CapturePhotoNoAf() { Shoot(); }

        /// <summary>A shot to the card is refused without a card; the body reports the shot a moment later.</summary>
        void Shoot()
        {
            string name;
            byte[] b = body.Shoot("DSC_{0:0000}", !CaptureInSdRam, out name);
            if (b == null) throw new DeviceException("no card in the camera", 0x2013);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(100);
                OnPhotoCapture(this, new PhotoCapturedEventArgs { CameraDevice = this, FileName = name, Handle = b });
            });
        }

        public override void StartLiveView() { body.Frame(); live = true; }
        public override void StopLiveView() { live = false; }

        public override LiveViewData GetLiveViewImage()
        {
            return new LiveViewData { IsLiveViewRunning = live, ImageData = body.Frame() };
        }

        public override void TransferFile(object o, string filename) { File.WriteAllBytes(filename, (byte[])o); }

        public override void TransferFile(object o, Stream stream) { var b = (byte[])o; stream.Write(b, 0, b.Length); }

        /// <summary>The shot lives in host memory only: nothing to free on the body.</summary>
        public override void ReleaseResurce(object o) { }

        public override void Close() { IsConnected = false; }
    }
}
