// Stand-in for digiCamControl's CameraControl.Devices (not served by any registry): the manager,
// the camera interface and base class, the log and the serial helper, with only the members
// talnovia calls. The manager connects the stand-in bodies (see Bodies.cs) over the WPD stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CameraControl.Devices.Classes;
using CameraControl.Devices.Nikon;
using CameraControl.Devices.TransferProtocol;
using PortableDeviceLib;

namespace CameraControl.Devices
{
    /// <summary>Finds and connects the cameras, and passes on their events.</summary>
    public class CameraDeviceManager
    {
        /// <summary>Model name as WPD reports it -> driver class.</summary>
        public static Dictionary<string, Type> DeviceClass = new Dictionary<string, Type>
            { { "Z 8", typeof(NikonZ9) }, { "Z 9", typeof(NikonZ9) } };

        readonly DeviceDescriptorEnumerator _deviceEnumerator = new DeviceDescriptorEnumerator();
        readonly object _framework = null; // Canon's SDK: never loaded here
        readonly Timer watch;

        public CameraDeviceManager()
        {
            ConnectedDevices = new List<ICameraDevice>();
            watch = new Timer(Unplugged, null, 500, 500);
        }

        public bool DetectWebcams { get; set; }
        public bool UseExperimentalDrivers { get; set; }
        public bool DisableNativeDrivers { get; set; }
        public bool LoadWiaDevices { get; set; }
        public List<ICameraDevice> ConnectedDevices { get; private set; }
        public ICameraDevice SelectedCameraDevice { get; set; }

        public event Action<ICameraDevice> CameraConnected;
        public event Action<ICameraDevice> CameraDisconnected;
        public event EventHandler<PhotoCapturedEventArgs> PhotoCaptured;

        /// <summary>Connects each WPD device not yet connected whose model is a DeviceClass key.</summary>
        public void ConnectToCamera()
        {
            if (PortableDeviceCollection.Instance == null) PortableDeviceCollection.CreateInstance("CameraControl", 1.0f, 0.0f);
            foreach (var pd in PortableDeviceCollection.Instance.Devices)
            {
                Type t;
                if (_deviceEnumerator.GetByWpdId(pd.DeviceId) != null || !DeviceClass.TryGetValue(pd.Model, out t)) continue;
                var mtp = new MtpProtocol(pd.DeviceId);
                mtp.ConnectToDevice("CameraControl", 1.0f, 0.0f);
                var ds = new DeviceDescriptor { WpdId = pd.DeviceId, StillImageDevice = mtp };
                var cam = (ICameraDevice)Activator.CreateInstance(t);
                cam.SerialNumber = StaticHelper.GetSerial(pd.DeviceId);
                if (!cam.Init(ds)) continue;
                ds.CameraDevice = cam;
                ConnectedDevices.Add(cam);
                _deviceEnumerator.Add(ds);
                NewCameraConnected(cam);
            }
        }

        /// <summary>Passes the camera's shots on as the manager's, and announces it.</summary>
        void NewCameraConnected(ICameraDevice cam)
        {
            cam.PhotoCaptured += (s, e) => { var h = PhotoCaptured; if (h != null) h(s, e); };
            var c = CameraConnected;
            if (c != null) c(cam);
        }

        /// <summary>A WPD body unplugged: its camera is marked not connected, dropped and announced.</summary>
        void Unplugged(object state)
        {
            foreach (var ds in _deviceEnumerator.Devices.ToList())
            {
                var pd = ds.StillImageDevice as PortableDevice;
                if (pd == null || pd.Body.Present) continue;
                _deviceEnumerator.Devices.Remove(ds);
                if (ds.CameraDevice == null) continue;
                ds.CameraDevice.IsConnected = false;
                ConnectedDevices.Remove(ds.CameraDevice);
                var h = CameraDisconnected;
                if (h != null) h(ds.CameraDevice);
            }
        }

        public void CloseAll()
        {
            watch.Dispose();
            foreach (var cam in ConnectedDevices.ToList()) cam.Close();
        }
    }

    /// <summary>A camera as the program drives it.</summary>
    public interface ICameraDevice
    {
        string DeviceName { get; }
        string Manufacturer { get; }
        string SerialNumber { get; set; }
        bool IsConnected { get; set; }
        bool IsBusy { get; set; }
        bool CaptureInSdRam { get; set; }
        event EventHandler<PhotoCapturedEventArgs> PhotoCaptured;
        bool Init(DeviceDescriptor deviceDescriptor);
        void AutoFocus();
        void CapturePhoto();
        void CapturePhotoNoAf();
        void StartLiveView();
        void StopLiveView();
        LiveViewData GetLiveViewImage();
        void TransferFile(object o, string filename);
        void ReleaseResurce(object o);
        void Close();
    }

    /// <summary>What every driver shares; a driver implements the rest.</summary>
    public abstract class BaseCameraDevice : ICameraDevice
    {
        public string DeviceName { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public bool HaveLiveView { get; set; }
        public bool IsConnected { get; set; }
        public bool IsBusy { get; set; }
        public event EventHandler<PhotoCapturedEventArgs> PhotoCaptured;

        public abstract bool CaptureInSdRam { get; set; }
        public abstract bool Init(DeviceDescriptor deviceDescriptor);
        public abstract void AutoFocus();
        public abstract void CapturePhoto();
        public abstract void CapturePhotoNoAf();
        public abstract void StartLiveView();
        public abstract void StopLiveView();
        public abstract LiveViewData GetLiveViewImage();
        public abstract void TransferFile(object o, string filename);
        public abstract void TransferFile(object o, Stream stream);
        public abstract void ReleaseResurce(object o);
        public abstract void Close();

        public void OnPhotoCapture(object sender, PhotoCapturedEventArgs args)
        {
            var h = PhotoCaptured;
            if (h != null) h(sender, args);
        }
    }

    /// <summary>Driver errors, passed to whoever listens.</summary>
    public static class Log
    {
        public static event Action<LogEventArgs> LogError;

        public static void Error(string message) { Error(message, null); }

        public static void Error(string message, Exception exception)
        {
            var h = LogError;
            if (h != null) h(new LogEventArgs { Message = message, Exception = exception });
        }
    }

    public class LogEventArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public static class StaticHelper
    {
        /// <summary>The serial part of a device link: \\?\usb#vid_..&amp;pid_..#SERIAL#{...}.</summary>
        public static string GetSerial(string wpdId)
        {
            string[] parts = (wpdId ?? "").Split('#');
            return parts.Length > 2 ? parts[2] : "";
        }
    }
}
