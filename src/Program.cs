using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CameraControl.Devices;

namespace RenneNo.Camera
{
    /// <summary>
    /// The camera helper, run as its own process by the booth. Usage:
    ///
    ///   talnovia.exe --folder D:\booth\cam [--card 0|1]
    ///
    /// STDIN :  capture  status  diag  live on  live off  folder D:\dir  card 0|1  quit
    /// STDOUT:  {"ev":"ready", ...} {"ev":"photo","file":...} {"ev":"status"...}
    ///          {"ev":"error","msg":...} {"ev":"log","msg":...}
    /// </summary>
    internal static class Program
    {
        // "cam_" + yyyyMMdd_HHmmss + index0000 + ".jpg"
        static string folder = "";
        static bool keepOnCard = true;
        static int counter;
        static readonly object outLock = new object();
        static string lastName = "";
        static CameraDeviceManager manager;
        static Form host;
        static StreamWriter stdout;

        static readonly object camLock = new object(); // serializes GetLiveViewImage vs capture

        // live view: the latest JPEG from the camera, served to the booth page as MJPEG
        static readonly object frameLock = new object();
        static volatile bool liveWanted = false;
        static volatile bool liveRunning = false;
        static volatile bool livePaused = false; // held while a capture/transfer is in flight
        static DateTime pauseUntil = DateTime.MinValue; // failsafe so a lost resume can't wedge live view
        static byte[] frame;
        static int frameSeq;
        static int livePort;
        static StreamReader stdin;
        static string lastLiveErr = "";

        // rolling log of recent exceptions, shown in the diag output
        static readonly List<string> recent =
            new List<string>();
        // exceptions already shown once, to stop the 3s connect loop repeating them
        static readonly Dictionary<string, string> failedOnce =
            new Dictionary<string, string>();
        static string lastUsbK = ""; // the reason the libusbK branch last failed/worked, for Diag
        static int tries; // consecutive connect attempts that found no camera

        /// <summary>
        /// WinForms and the WPD COM objects need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // UTF-8 both ways: filenames and model names are not ASCII
            try
            {
                // UTF8Encoding(false) writes no BOM, so the first JSON line starts with "{".
                stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
                {
                    AutoFlush = true
                };
            }
            catch { }

            // own stdin as a UTF-8 reader from startup
            try
            {
                stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            }
            catch { }

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--folder" && i + 1 < args.Length) folder = args[++i];
                else if (args[i] == "--card" && i + 1 < args.Length)
                {
                    // Any value except "0" keeps images on the card.
                    keepOnCard = args[++i] != "0";
                }
            }
            if (folder == "")
            {
                Emit("error", "msg", "no --folder");
                // Exit code 2 is returned before any window or camera work starts.
                return 2;
            }
            // A folder that cannot be created is reported but does not stop startup.
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) { Emit("error", "msg", "folder: " + ex.Message); }
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Emit("error", "msg", "crash: " + e.ExceptionObject);
            Application.ThreadException += (s, e) =>
                Emit("error", "msg", "ui: " + e.Exception.Message);

            // the driver marshals events (photo captured, camera connected) onto the thread
            // that created it, so a message loop has to be running on a real UI thread.
            // Never shown - off-screen, hidden from the taskbar.
            host = new Form
            {
                ShowInTaskbar = false,
                WindowState = FormWindowState.Minimized,
                Opacity = 0,
                FormBorderStyle = FormBorderStyle.None,
                Width = 1,
                Height = 1
            };
            // Start runs from Load so the handle exists and OnUi marshals driver events onto the
            // message loop.
            host.Load += (s, e) =>
            {
                host.Visible = false;
                Start();
            };
            // The reader starts before the message loop, so early commands may run on the stdin
            // thread through OnUi's inline path.
            new Thread(ReadCommands) { IsBackground = true, Name = "stdin" }.Start();
            Application.Run(host);
            return 0;
        }

        static void Start()
        {
            StartLiveServer();
            new Thread(LiveLoop) { IsBackground = true, Name = "live" }.Start();
            Line("{\"ev\":\"live\",\"port\":" + livePort + "}");
            try
            {
                // driver errors, tagged E, are remembered for diag and passed on as log lines
                Log.LogError += (e) =>
                {
                    string line = (e.Message ?? "") + (e.Exception != null ? " | " + e.Exception.Message : "");
                    Remember("E " + line);
                    Emit("log", "msg", "E " + line);
                };
                manager = new CameraDeviceManager();
                manager.DetectWebcams = false; // never a webcam - this is the DSLR
                manager.UseExperimentalDrivers = true;
                manager.DisableNativeDrivers = false;
                manager.LoadWiaDevices = false;
                manager.CameraConnected += (cam) =>
                    OnUi(() => { Connected(cam); });
                manager.CameraDisconnected += (cam) =>
                    OnUi(() =>
                    {
                        // Clearing the flag makes LiveLoop start live view again once a camera
                        // reconnects.
                        liveRunning = false;
                        Emit("disconnected", "name", Name(cam));
                        Status();
                    });
                // read the file on a background thread, the main thread stays free
                manager.PhotoCaptured += (s, e) =>
                {
                    // Each capture event gets its own thread, so the event handler returns at
                    // once.
                    new Thread(Transfer) { IsBackground = true }.Start(e);
                };
                Emit("ready", "folder", folder);
                TryConnect();

                // re-scan until something is connected
                var poll = new System.Windows.Forms.Timer { Interval = 3000 };
                poll.Tick += (s, e) =>
                {
                    // Scanning stops while a camera is attached and starts again after a
                    // disconnect.
                    if (!HasCamera()) TryConnect();
                };
                poll.Start();
            }
            catch (Exception ex)
            {
                Emit("error", "msg", "start: " + ex.Message);
            }
        }

        /// True when a camera is actually attached.
        static bool HasCamera()
        {
            try
            {
                // Other threads call this while the UI thread may be changing ConnectedDevices.
                // Any failure counts as no camera.
                return manager != null && manager.ConnectedDevices.Any(d => d != null && d.IsConnected);
            }
            catch { return false; }
        }

        /// Ask the driver to connect, then fall back to the guarded WPD pass and the
        /// libusbK Sony path.
        static void TryConnect()
        {
            // Each later path runs only if the earlier ones left no connected camera: the driver's
            // own connect, then the guarded WPD pass, then libusbK.
            try { manager.ConnectToCamera(); }
            catch (Exception ex)
            {
                Remember("connect: " + ex);
                Emit("log", "msg", "connect: " + ex.Message);
            }
            if (!HasCamera())
            {
                try { ConnectWpdSafe(); }
                catch (Exception ex) { Remember("safe: " + ex); Emit("log", "msg", "safe connect: " + ex.Message); }
            }
            if (!HasCamera())
            {
                try { ConnectSonyUsbK(); }
                catch (Exception ex) { Remember("sony usbk: " + ex.Message); }
            }
            if (!HasCamera())
            {
                // With the 3 s poll, the USB list is reported on the first miss and then about
                // every 30 s.
                tries++;
                // report the visible devices on the first miss and every tenth after
                if (tries == 1 || tries % 10 == 0) ReportUsb();
            }
            else
            {
                tries = 0;
            }
            if (HasCamera())
            {
                var cam = manager.SelectedCameraDevice;
                if (cam == null || !cam.IsConnected)
                    cam = manager.ConnectedDevices.First(d => d.IsConnected);
                Connected(cam);
            }
        }

        static void Remember(string t)
        {
            lock (recent)
            {
                // Entries are cut to 700 characters and only the latest 15 are kept.
                recent.Add(DateTime.Now.ToString("HH:mm:ss") + " " + (t.Length > 700 ? t.Substring(0, 700) : t));
                while (recent.Count > 15) recent.RemoveAt(0);
            }
        }

        /// <summary>Fold the parts USB keeps apart - maker word, spaces, punctuation,
        /// case - so "Nikon Z 9", "NIKON CORPORATION Z9" and "Nikon Z9" compare equal.</summary>
        static string NormModel(string s)
        {
            // A null model gives "". For example, "Nikon Z 9" becomes " Z 9" after the noise words
            // are removed, and then "Z9".
            s = (s ?? "").ToUpperInvariant();
            foreach (string noise in new[] { "NIKON CORPORATION", "NIKON", "SONY", "CANON", "CORPORATION" })
                s = s.Replace(noise, "");
            var sb = new StringBuilder();
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Driver class for a model: an exact match, SonyPtpCamera for a Sony body,
        /// the Z 8/Z 9 driver for an unknown Nikon Z body; null otherwise.</summary>
        static Type DriverFor(string model, string maker = "")
        {
            bool unused;
            return DriverFor(model, maker, out unused);
        }

        /// <summary>As above; fallback is raised when the Nikon Z 8/Z 9 driver was
        /// pressed into service for a body it does not know.</summary>
        static Type DriverFor(string model, string maker, out bool fallback)
        {
            fallback = false;
            Type t = DriverExact(model);
            if (t != null) return t;
            // Sony is recognised by maker or by the ILCE, ZV- and ILME model prefixes before any
            // Nikon check.
            if ((maker ?? "").IndexOf("sony", StringComparison.OrdinalIgnoreCase) >= 0
                || (model ?? "").StartsWith("ILCE", StringComparison.OrdinalIgnoreCase)
                || (model ?? "").StartsWith("ZV-", StringComparison.OrdinalIgnoreCase)
                || (model ?? "").StartsWith("ILME", StringComparison.OrdinalIgnoreCase))
                return typeof(SonyPtpCamera);
            string m = NormModel(model);
            bool nikon = (maker ?? "").IndexOf("nikon", StringComparison.OrdinalIgnoreCase) >= 0
                || (model ?? "").IndexOf("nikon", StringComparison.OrdinalIgnoreCase) >= 0;
            // newer Z bodies without their own entry get the Z 8/Z 9 driver
            if (nikon && m.StartsWith("Z"))
            {
                Type z9;
                var dict = CameraDeviceManager.DeviceClass;
                // The "Z 8" entry is preferred, and "Z 9" is used only when "Z 8" is absent.
                if (dict != null && (dict.TryGetValue("Z 8", out z9) || dict.TryGetValue("Z 9", out z9)))
                {
                    fallback = true;
                    return z9;
                }
            }
            return null;
        }

        /// <summary>Exact match on the reported model, then the same name with the
        /// manufacturer/punctuation noise folded away ("Nikon Z 9" vs "NIKON CORPORATION Z9").</summary>
        static Type DriverExact(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return null;
            var dict = CameraDeviceManager.DeviceClass;
            if (dict == null || dict.Count == 0) return null;
            Type t;
            if (dict.TryGetValue(model, out t)) return t;
            if (dict.TryGetValue(model.Trim(), out t)) return t;
            string m = NormModel(model);
            // Without this guard, a model made only of noise words would match any key that also
            // folds to "".
            if (m == "") return null;
            // This is a linear scan in dictionary order. The first key that folds to the same name
            // wins.
            foreach (var kv in dict)
                if (NormModel(kv.Key) == m) return kv.Value;
            return null;
        }

        /// <summary>True for a USB or composite device link.</summary>
        static bool CameraUsbId(string id)
        {
            string l = (id ?? "").ToLowerInvariant();
            return l.StartsWith("\\\\?\\usb") || l.StartsWith("\\\\?\\comp"); // USB / composite device link
        }

        /// <summary>One private field off the driver - for the safe connect path only.</summary>
        static object Priv(string name)
        {
            if (manager == null) return null;
            // If the driver has no such field, this returns null and callers skip the related
            // step.
            var f = typeof(CameraDeviceManager).GetField(name,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return f == null ? null : f.GetValue(manager);
        }

        /// <summary>
        /// A guarded version of the driver's own WPD connect: one device at a time, so a
        /// busy or incompatible device only fails itself and the rest still get their chance.
        /// </summary>
        static void ConnectWpdSafe()
        {
            // no driver classes loaded - nothing to construct
            if (CameraDeviceManager.DeviceClass == null || CameraDeviceManager.DeviceClass.Count == 0) return;
            // the portable device collection has to exist before it can be scanned
            var coll = PortableDeviceLib.PortableDeviceCollection.Instance;
            if (coll == null)
            {
                PortableDeviceLib.PortableDeviceCollection.CreateInstance("CameraControl", 1.0f, 0.0f);
                coll = PortableDeviceLib.PortableDeviceCollection.Instance;
                if (coll == null) return;
                // Auto-connect is turned off only on a collection created here. An existing one is
                // left as it is.
                coll.AutoConnectToPortableDevice = false; // the driver owns the device
            }

            var de = Priv("_deviceEnumerator") as CameraControl.Devices.Classes.DeviceDescriptorEnumerator;
            var adopt = typeof(CameraDeviceManager).GetMethod("NewCameraConnected",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            List<PortableDeviceLib.PortableDevice> list;
            try { list = coll.Devices.ToList(); }
            catch (Exception ex) { Remember("wpd list: " + ex.Message); return; }

            foreach (var pd in list)
            {
                string id = "", label = "";
                try { id = pd.DeviceId ?? ""; }
                catch { continue; }
                if (!CameraUsbId(id)) continue;
                // Devices the driver's enumerator already holds are left alone.
                try { if (de != null && de.GetByWpdId(id) != null) continue; }
                catch { }
                try
                {
                    pd.ConnectToDevice("CameraControl", 1.0f, 0.0f);
                    label = pd.Model ?? "";
                    string maker = "";
                    try { maker = pd.Manufacturer ?? ""; } catch { }
                    // pick a driver class for the reported model and maker
                    bool guessed;
                    Type ct = DriverFor(label, maker, out guessed);
                    if (guessed) Emit("log", "msg", "no exact driver for " + label + " - using the Nikon Z8/Z9 driver");
                    if (ct == null) continue; // nobody handles this device: leave it untouched
                    var ds = new CameraControl.Devices.Classes.DeviceDescriptor { WpdId = id };
                    var cam = (ICameraDevice)Activator.CreateInstance(ct);
                    // The driver gets its own MTP connection, separate from the probing handle pd.
                    var mtp = new CameraControl.Devices.TransferProtocol.MtpProtocol(id);
                    ((PortableDeviceLib.PortableDevice)mtp).ConnectToDevice("CameraControl", 1.0f, 0.0f);
                    ds.StillImageDevice = mtp;
                    cam.SerialNumber = CameraControl.Devices.StaticHelper.GetSerial(id);
                    cam.Init(ds);
                    if (string.IsNullOrWhiteSpace(cam.SerialNumber))
                        cam.SerialNumber = CameraControl.Devices.StaticHelper.GetSerial(id); // Init can leave it blank
                    manager.ConnectedDevices.Add(cam);
                    ds.CameraDevice = cam;
                    if (de != null) de.Add(ds);
                    Emit("log", "msg", "connected by safe pass: " + label + (ct == typeof(SonyPtpCamera) ? " (sony: " + SonyPtpCamera.LastInfo + ")" : ""));
                    // The private NewCameraConnected hook lets the manager run its normal connect
                    // handling. Without it, Connected is called directly on the UI thread.
                    if (adopt != null) adopt.Invoke(manager, new object[] { cam });
                    else OnUi(() => Connected(cam));
                    failedOnce.Remove(id);
                    // Only one camera is adopted per pass, and its old failure entry is cleared.
                    return;
                }
                catch (Exception ex)
                {
                    // Activator and Invoke wrap the real error in a TargetInvocationException, so
                    // the inner exception is reported.
                    Exception core = ex is System.Reflection.TargetInvocationException && ex.InnerException != null
                        ? ex.InnerException : ex;
                    // name the device, report each distinct failure once
                    string msg = (label != "" ? label + ": " : "") + core.GetType().Name + ": " + core.Message;
                    string prev;
                    // A device is reported again only when its message changes, so the 3 s poll
                    // does not repeat itself.
                    if (!failedOnce.TryGetValue(id, out prev) || prev != msg)
                    {
                        failedOnce[id] = msg;
                        Remember("device " + msg);
                        Emit("log", "msg", "device " + msg);
                    }
                }
            }
        }

        /// <summary>
        /// Open a Sony over libusbK, bypassing the WPD/MTP stack, and adopt it as a
        /// SonyPtpCamera. Each distinct outcome is logged once.
        /// </summary>
        static void ConnectSonyUsbK()
        {
            string why;
            var dev = UsbKPtp.Open(out why);
            if (dev == null)
            {
                // An unchanged reason is not repeated on each poll.
                if (why != lastUsbK) { lastUsbK = why; Remember("sony usbk: " + why); Emit("log", "msg", "sony usbk: " + why); }
                return;
            }
            try
            {
                var ds = new CameraControl.Devices.Classes.DeviceDescriptor { WpdId = dev.DeviceId };
                ds.StillImageDevice = dev;
                var cam = new SonyPtpCamera();
                cam.SerialNumber = dev.SerialNumber;
                cam.Init(ds);
                manager.ConnectedDevices.Add(cam);
                ds.CameraDevice = cam;
                var den = Priv("_deviceEnumerator") as CameraControl.Devices.Classes.DeviceDescriptorEnumerator;
                if (den != null) { try { den.Add(ds); } catch { } }
                lastUsbK = "connected " + dev.Model + " (" + dev.Info + ", " + SonyPtpCamera.LastInfo + ")";
                Remember("sony usbk: " + lastUsbK);
                Emit("log", "msg", "sony usbk: " + lastUsbK);
                var adopt = typeof(CameraDeviceManager).GetMethod("NewCameraConnected",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (adopt != null) adopt.Invoke(manager, new object[] { cam });
                else OnUi(() => Connected(cam));
            }
            catch (Exception ex)
            {
                Exception core = ex is System.Reflection.TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                string msg = "open " + dev.Model + ": " + core.Message + (dev.LastError != "" ? " | " + dev.LastError : "");
                if (msg != lastUsbK) { lastUsbK = msg; Remember("sony usbk: " + msg); Emit("log", "msg", "sony usbk: " + msg); }
                // The device is closed on failure so the next poll can open it again.
                try { dev.Close(); } catch { }
            }
        }

        /// <summary>
        /// What this process can see, for the booth setup screen: drivers, the connected
        /// camera, every WPD device with its driver match and open result, the libusbK
        /// state and the recent errors.
        /// </summary>
        static void Diag()
        {
            var sb = new StringBuilder();
            sb.AppendLine("talnovia 2026-10-18 (sony g usbk) | " + (IntPtr.Size == 8 ? "x64" : "x86") + " | "
                + Environment.OSVersion + " | .NET " + Environment.Version);
            sb.AppendLine("folder: " + folder + " | keep on card: " + keepOnCard);
            try
            {
                sb.AppendLine("drivers: " + (CameraDeviceManager.DeviceClass == null ? "null" : CameraDeviceManager.DeviceClass.Count.ToString())
                    + " | canon sdk: " + (Priv("_framework") != null ? "ok" : "not loaded"));
            }
            catch (Exception ex) { sb.AppendLine("drivers: " + ex.Message); }
            try
            {
                int n = manager == null ? 0 : manager.ConnectedDevices.Count;
                sb.AppendLine("connected now: " + (HasCamera() ? Name(manager.SelectedCameraDevice ?? manager.ConnectedDevices.First(d => d.IsConnected)) : "none") + " (" + n + " in list)");
            }
            catch (Exception ex) { sb.AppendLine("connected now: " + ex.Message); }
            try
            {
                var coll = PortableDeviceLib.PortableDeviceCollection.Instance;
                if (coll == null)
                {
                    PortableDeviceLib.PortableDeviceCollection.CreateInstance("CameraControl", 1.0f, 0.0f);
                    coll = PortableDeviceLib.PortableDeviceCollection.Instance;
                }
                var de = Priv("_deviceEnumerator") as CameraControl.Devices.Classes.DeviceDescriptorEnumerator;
                var devs = coll.Devices.ToList();
                sb.AppendLine("USB / WPD devices: " + devs.Count);
                int n = 0;
                foreach (var d in devs)
                {
                    n++;
                    string id = "", maker = "", model = "", friendly = "", openErr = "";
                    try { id = d.DeviceId ?? ""; } catch (Exception ex) { id = "? " + ex.Message; }
                    bool same = false;
                    try { same = de != null && de.GetByWpdId(id) != null; } catch { }
                    // open every device the booth does not already hold, so an open
                    // failure shows up next to the device it belongs to
                    try
                    {
                        // Devices the booth does not hold are opened only for this report and
                        // disconnected again below.
                        if (!same) d.ConnectToDevice("SpectrumDiag", 1.0f, 0.0f);
                    }
                    catch (Exception ex) { openErr = "open failed: " + ex.GetType().Name + ": " + ex.Message; }
                    try { maker = d.Manufacturer ?? ""; } catch { }
                    try { model = d.Model ?? ""; } catch { }
                    try { friendly = d.FriendlyName ?? ""; } catch { }
                    bool fallback;
                    Type drv = DriverFor(model, maker, out fallback);
                    bool exact = false;
                    // The exact flag separates a direct key hit from a folded or fallback match in
                    // the report.
                    try { exact = model != "" && CameraDeviceManager.DeviceClass.ContainsKey(model); } catch { }
                    sb.AppendLine(n + ") " + (maker + " " + model).Trim()
                        + (friendly != "" && friendly != model ? " [" + friendly + "]" : ""));
                    sb.AppendLine("   id: " + (id.Length > 90 ? id.Substring(0, 90) + "…" : id));
                    sb.AppendLine("   usb id ok: " + (CameraUsbId(id) ? "yes" : "NO")
                        + " | driver: " + (drv != null ? drv.Name + (exact ? "" : fallback ? " (newer model - Z8/Z9 driver)" : " (tolerant match)") : "none")
                        + " | in use by booth: " + (same ? "yes" : "no")
                        + (openErr != "" ? " | " + openErr : ""));
                    string lastErr;
                    if (failedOnce.TryGetValue(id, out lastErr)) sb.AppendLine("   last error: " + lastErr);
                    if (!same) { try { d.Disconnect(); } catch { } }
                }
            }
            catch (Exception ex) { sb.AppendLine("WPD: " + ex.GetType().Name + ": " + ex.Message); }
            sb.AppendLine("sony remote (libusbK): " + (lastUsbK == "" ? "-" : lastUsbK) + " | usb list: " + UsbKPtp.LastScan);
            lock (recent)
            {
                if (recent.Count > 0)
                {
                    sb.AppendLine("recent errors:");
                    foreach (var e in recent) sb.AppendLine("  " + e);
                }
            }
            Emit("diag", "text", sb.ToString());
        }

        /// <summary>The device names WPD can see, reported while no camera is connected.</summary>
        static void ReportUsb()
        {
            try
            {
                var coll = PortableDeviceLib.PortableDeviceCollection.Instance;
                if (coll == null) { Emit("usb", "list", ""); return; }
                var names = coll.Devices.Select(d =>
                {
                    string maker = "", model = "", friendly = "", id = "";
                    try { maker = d.Manufacturer ?? ""; } catch { }
                    try { model = d.Model ?? ""; } catch { }
                    try { friendly = d.FriendlyName ?? ""; } catch { }
                    try { id = d.DeviceId ?? ""; } catch { }
                    string n = (maker + " " + model).Trim();
                    if (friendly != "" && friendly != model) n = (n + " (" + friendly + ")").Trim();
                    if (n == "" && id != "") n = id.Length > 60 ? id.Substring(0, 60) : id;
                    return n;
                }).Where(s => s != "").Distinct().ToArray();
                Emit("usb", "list", string.Join(" | ", names));
            }
            catch (Exception ex) { Emit("log", "msg", "usb: " + ex.Message); }
        }

        static void Connected(ICameraDevice cam)
        {
            if (cam == null) return;
            try
            {
                // An already connected selection is kept, and a newly found camera does not
                // replace it.
                if (manager.SelectedCameraDevice == null || !manager.SelectedCameraDevice.IsConnected)
                    manager.SelectedCameraDevice = cam;
                ApplyCard(cam);
            }
            catch (Exception ex) { Emit("log", "msg", "setup: " + ex.Message); }
            string n = Name(cam);
            // "connected" is sent only when the name changes. Status clears lastName on disconnect
            // so a reconnect is announced.
            if (n != lastName) { lastName = n; Emit("connected", "name", n); }
            Status();
        }

        /// <summary>Card (default) or host-only RAM capture. CaptureInSdRam saves into
        /// the body RAM instead of the card.</summary>
        static void ApplyCard(ICameraDevice cam)
        {
            try { cam.CaptureInSdRam = !keepOnCard; }
            catch (Exception ex) { Emit("log", "msg", "card mode: " + ex.Message); }
        }

        /// <summary>First word of a string.</summary>
        static string FirstWord(string s)
        {
            s = (s ?? "").Trim();
            int i = s.IndexOf(" ", StringComparison.Ordinal);
            return i < 0 ? s : s.Substring(0, i);
        }

        /// <summary>Device name with the maker's first word prepended unless it is already there.</summary>
        static string Name(ICameraDevice cam)
        {
            try
            {
                string model = (cam.DeviceName ?? "").Trim();
                string maker = (cam.Manufacturer ?? "").Trim();
                // For example, maker "Nikon Corporation" with device "Z 9" gives "Nikon Z 9".
                // "NIKON Z 9" is left unchanged, since the prefix check ignores case.
                if (maker != "" && !model.StartsWith(FirstWord(maker), StringComparison.OrdinalIgnoreCase))
                    model = FirstWord(maker) + " " + model;
                return model == "" ? "Camera" : model;
            }
            catch { return "Camera"; }
        }

        static void Status()
        {
            bool connected = HasCamera();
            string name = connected ? Name(manager.SelectedCameraDevice != null && manager.SelectedCameraDevice.IsConnected
                ? manager.SelectedCameraDevice
                : manager.ConnectedDevices.First(d => d.IsConnected)) : "";
            if (!connected) lastName = ""; // so the next connection announces itself again
            Line("{\"ev\":\"status\",\"connected\":" + (connected ? "true" : "false")
                + ",\"name\":" + J(name)
                + ",\"card\":" + (keepOnCard ? "true" : "false")
                + ",\"folder\":" + J(folder) + "}");
        }

        /// <summary>Copy a captured JPEG off the camera into the folder; other files are skipped.</summary>
        static void Transfer(object o)
        {
            var e = o as CameraControl.Devices.Classes.PhotoCapturedEventArgs;
            if (e == null) return;
            try
            {
                string orig = Path.GetFileName(e.FileName ?? "");
                string ext = Path.GetExtension(orig).ToLowerInvariant();
                // In host-only mode the raw is released rather than left in body RAM.
                if (ext != ".jpg" && ext != ".jpeg") // raw set: leave raws on the card
                {
                    if (!keepOnCard)
                    {
                        // Host-only mode: the raw is never read, so release it
                        try { e.CameraDevice.ReleaseResurce(e.Handle); } catch { }
                    }
                    // No transfer follows for a skipped file, so the busy flag is cleared here or
                    // the driver would keep treating the body as busy.
                    e.CameraDevice.IsBusy = false;
                    Emit("skip", "file", orig);
                    pauseUntil = DateTime.Now.AddMilliseconds(300); // let live view restart (it yields briefly)
                    return;
                }
                // The counter plus timestamp makes names unique within the process, and the loop
                // also skips names already on disk. For example, counter 7 gives
                // cam_<yyyyMMdd_HHmmss>_0007.jpg with a matching .part.
                string final, tmp;
                do
                {
                    int n = Interlocked.Increment(ref counter);
                    final = "cam_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + n.ToString("0000");
                    tmp = Path.Combine(folder, final + ".part");
                    final = Path.Combine(folder, final + ".jpg");
                } while (File.Exists(final) || File.Exists(tmp));
                lock (camLock) // live view skips while the transfer holds the camera
                {
                    e.CameraDevice.TransferFile(e.Handle, tmp);
                    if (!keepOnCard)
                    {
                        // In host-only mode the image is released after it has been read. With
                        // keepOnCard the handle is left alone.
                        try { e.CameraDevice.ReleaseResurce(e.Handle); } catch { }
                    }
                    e.CameraDevice.IsBusy = false;
                }
                pauseUntil = DateTime.Now.AddMilliseconds(300); // let live view restart (it yields briefly)

                // Anything under 1024 bytes counts as a failed transfer. The .part file is left
                // where it is and no photo event is sent.
                if (!File.Exists(tmp) || new FileInfo(tmp).Length < 1024)
                {
                    Emit("error", "msg", "transfer: empty file " + orig);
                    return;
                }
                // The booth is told about the photo only after the rename, so it never gets the
                // .part name.
                File.Move(tmp, final); // atomic - never a half file
                Emit("photo", "file", final);
            }
            catch (Exception ex)
            {
                try { e.CameraDevice.IsBusy = false; } catch { }
                pauseUntil = DateTime.Now.AddMilliseconds(300); // let live view restart (it yields briefly)
                Emit("error", "msg", "transfer: " + ex.Message);
            }
        }

        static void Capture()
        {
            if (!HasCamera()) { Emit("error", "msg", "no camera"); return; }
            var cam = manager.SelectedCameraDevice;

            bool wasLive = liveRunning;
            // The 8 s deadline is the outer bound if no PhotoCaptured ever arrives. On success
            // livePaused stays set, and Transfer shortens pauseUntil to 300 ms so LiveLoop clears
            // the pause itself.
            livePaused = true; // live view pauses; the camera serves one command at a time
            pauseUntil = DateTime.Now.AddSeconds(8);
            bool triedRam = false, noAf = false, triedNoAf = false, triedLvOff = false;
            string firstErr = null;
            try
            {
                // with live view on, focus first under camLock
                if (wasLive)
                {
                    // AutoFocus takes camLock, so it only waits for a frame fetch already holding
                    // the lock.
                    Thread.Sleep(120); // let the in-flight GetLiveViewImage return
                    try { lock (camLock) { cam.AutoFocus(); } }
                    catch (Exception ex) { Emit("log", "msg", "lv af: " + ex.Message); } // proceed without the lens move
                }

                // Up to 40 attempts. With 150 ms sleeps, pure busy retries give up after roughly 6
                // s plus the time of the calls.
                for (int i = 0; i < 40; i++)
                {
                    try
                    {
                        lock (camLock)
                        {
                            if (noAf) cam.CapturePhotoNoAf();
                            else if (wasLive)
                            {
                                // with live view on, shutter without focusing; a busy camera
                                // is retried, any other refusal falls back to CapturePhoto
                                try { cam.CapturePhotoNoAf(); }
                                catch (CameraControl.Devices.Classes.DeviceException bex)
                                {
                                    // A busy error is rethrown to the outer catch, which sleeps
                                    // and retries the same path. Only non-busy refusals fall
                                    // through to CapturePhoto.
                                    if (IsBusy(bex)) throw;
                                    cam.CapturePhoto();
                                }
                            }
                            else cam.CapturePhoto();
                        }
                        if (firstErr != null)
                            Emit("log", "msg", "captured after fallback (" + firstErr + ")");
                        Emit("captured", "name", Name(cam));
                        return; // live view resumes once the transfer shortens pauseUntil
                    }
                    catch (CameraControl.Devices.Classes.DeviceException ex)
                    {
                        if (IsBusy(ex)) { Thread.Sleep(150); continue; }
                        // Fallback returns true while it still has a step to try. Each step runs
                        // at most once per capture, so the loop cannot fall back forever.
                        if (Fallback(cam, ex.Message, ref firstErr, ref noAf, ref triedNoAf, ref wasLive, ref triedLvOff, ref triedRam))
                            continue;
                        Emit("error", "msg", "capture: " + (firstErr ?? ex.Message));
                        // On failure the pause is lifted at once, so live view resumes without
                        // waiting for the 8 s deadline.
                        livePaused = false;
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (Fallback(cam, ex.Message, ref firstErr, ref noAf, ref triedNoAf, ref wasLive, ref triedLvOff, ref triedRam))
                            continue;
                        Emit("error", "msg", "capture: " + (firstErr ?? ex.Message));
                        livePaused = false;
                        return;
                    }
                }
                Emit("error", "msg", "capture: camera busy");
                livePaused = false;
            }
            catch (Exception ex) { Emit("error", "msg", "capture: " + ex.Message); livePaused = false; }
        }

        /// <summary>
        /// Ordered escape hatch for a capture refusal: first shutter without focusing, then
        /// drop live view, and last switch to capture into the body RAM instead of the card.
        /// </summary>
        static bool Fallback(ICameraDevice cam, string why, ref string first,
            ref bool noAf, ref bool triedNoAf, ref bool lv, ref bool triedLvOff, ref bool triedRam)
        {
            if (first == null) first = why;
            if (!triedNoAf)
            {
                triedNoAf = true;
                noAf = true;
                Emit("log", "msg", "capture retry without af: " + why);
                Thread.Sleep(150);
                return true;
            }
            // liveRunning is checked too, because live view may have been started after wasLive
            // was sampled.
            if (!triedLvOff && (lv || liveRunning))
            {
                triedLvOff = true;
                lv = false;
                try { lock (camLock) { cam.StopLiveView(); } }
                catch (Exception ex) { Emit("log", "msg", "lv stop: " + ex.Message); }
                liveRunning = false;
                // The 8 s hold is renewed because stopping live view and sleeping used up part of
                // the earlier window.
                pauseUntil = DateTime.Now.AddSeconds(8); // hold live view off until transfer frees the body
                Emit("log", "msg", "capture retry without live view: " + why);
                Thread.Sleep(400);
                return true;
            }
            // This is the final step, taken at most once, and only while captures still go to the
            // card.
            return TryWithoutCard(cam, ref triedRam, why);
        }

        static bool IsBusy(CameraControl.Devices.Classes.DeviceException ex)
        {
            // 0x800700AA is the HRESULT form of Win32 error 170. The driver's own busy code is
            // also accepted.
            return ex.ErrorCode == CameraControl.Devices.Classes.ErrorCodes.MTP_Device_Busy ||
                   ex.ErrorCode == 0x800700AA; // ERROR_BUSY
        }

        /// <summary>While a capture holds the camera this loop idles, otherwise it
        /// pulls frames from the camera with a short pause between them.</summary>
        static void LiveLoop()
        {
            int fails = 0; // consecutive StartLive failures
            while (true)
            {
                try
                {
                    if (livePaused)
                    {
                        // Only LiveLoop clears the pause on success. Capture clears it directly
                        // only when it gives up.
                        if (DateTime.Now > pauseUntil) livePaused = false; // failsafe: capture/transfer wedged
                        else { Thread.Sleep(80); continue; }
                    }
                    bool connected = HasCamera();
                    var cam = connected ? manager.SelectedCameraDevice : null;
                    if (!liveWanted || !connected || cam == null)
                    {
                        // Live view is stopped only when it is running on a camera that is still
                        // attached. After a disconnect only the flag is reset.
                        if (liveRunning && connected && cam != null) StopLive(cam);
                        if (!connected) liveRunning = false;
                        fails = 0;
                        Thread.Sleep(150);
                        continue;
                    }
                    if (!liveRunning)
                    {
                        if (StartLive(cam)) fails = 0;
                        else { fails++; Thread.Sleep(fails < 3 ? 1000 : 4000); continue; }
                    }
                    CameraControl.Devices.Classes.LiveViewData lv;
                    lock (camLock)
                    {
                        lv = cam.GetLiveViewImage();
                    }
                    if (lv == null) { Thread.Sleep(60); continue; }
                    if (!lv.IsLiveViewRunning) { liveRunning = false; Thread.Sleep(400); continue; }
                    // A remainder of 100 bytes or less is treated as no picture and the previous
                    // frame stays current.
                    if (lv.ImageData != null && lv.ImageData.Length - lv.ImageDataPosition > 100)
                    {
                        // the JPEG runs from ImageDataPosition to the end of ImageData
                        byte[] jpg = new byte[lv.ImageData.Length - lv.ImageDataPosition];
                        Buffer.BlockCopy(lv.ImageData, lv.ImageDataPosition, jpg, 0, jpg.Length);
                        lock (frameLock)
                        {
                            frame = jpg;
                            frameSeq++;
                            Monitor.PulseAll(frameLock);
                        }
                    }
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    LiveErr("frame: " + ex.Message);
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>Start live view, retrying while the camera reports busy.
        /// Failures are reported, throttled.</summary>
        static bool StartLive(ICameraDevice cam)
        {
            // Busy replies are retried every 100 ms, about 3.5 s in total, before the start is
            // reported as failed.
            for (int i = 0; i < 35; i++)
            {
                try
                {
                    lock (camLock) { cam.StartLiveView(); }
                    liveRunning = true;
                    // Clearing the last error lets the same failure be reported again after a
                    // successful start.
                    lastLiveErr = "";
                    Thread.Sleep(300);
                    Emit("liveon", "name", Name(cam));
                    return true;
                }
                catch (CameraControl.Devices.Classes.DeviceException ex)
                {
                    if (IsBusy(ex)) { Thread.Sleep(100); continue; }
                    LiveErr("start: " + ex.Message);
                    return false;
                }
                catch (Exception ex) { LiveErr("start: " + ex.Message); return false; }
            }
            LiveErr("start: camera busy");
            return false;
        }

        static void StopLive(ICameraDevice cam)
        {
            try { lock (camLock) { cam.StopLiveView(); } }
            catch (Exception ex) { Emit("log", "msg", "lv stop: " + ex.Message); }
            liveRunning = false;
            // Clearing the frame and bumping the sequence wakes every Serve loop, so clients stop
            // receiving the last picture rather than waiting on a stale one.
            lock (frameLock) { frame = null; frameSeq++; Monitor.PulseAll(frameLock); }
            Emit("liveoff", "name", "");
        }

        static void LiveErr(string m)
        {
            // Identical consecutive reasons are dropped. A different reason, or a success in
            // between, lets the next one through.
            if (m == lastLiveErr) return; // the frame loop retries forever - emit a new reason, not every miss
            lastLiveErr = m;
            Emit("liveerror", "msg", m);
        }

        /// <summary>Tiny loopback MJPEG server: any request gets the current frame as
        /// multipart JPEG, paced to new frames only.</summary>
        static void StartLiveServer()
        {
            try
            {
                // Port 0 lets the OS choose a free port. The socket listens on loopback only, and
                // the port is announced in the "live" line.
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                l.Start();
                livePort = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
                new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            var cli = l.AcceptTcpClient();
                            // Each client gets its own thread and waits on frameLock on its own.
                            new Thread(() => Serve(cli)) { IsBackground = true }.Start();
                        }
                        catch { Thread.Sleep(200); }
                    }
                }) { IsBackground = true, Name = "live-server" }.Start();
            }
            catch (Exception ex) { Emit("log", "msg", "live server: " + ex.Message); }
        }

        static void Serve(System.Net.Sockets.TcpClient c)
        {
            try
            {
                using (c)
                {
                    // Disabling Nagle sends each frame as soon as it is written.
                    c.NoDelay = true;
                    var s = c.GetStream();
                    s.ReadTimeout = 3000;
                    s.WriteTimeout = 5000;
                    var req = new byte[2048];
                    var head = new StringBuilder();
                    // Request headers are read until the blank line and then ignored. Every
                    // request gets the same stream.
                    while (head.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
                    {
                        int n = s.Read(req, 0, req.Length);
                        // A closed connection, or headers growing past 16 KB without ending, drops
                        // the client.
                        if (n <= 0 || head.Length > 16384) return;
                        head.Append(Encoding.ASCII.GetString(req, 0, n));
                    }
                    // There is no Content-Length for the whole response. The stream runs until a
                    // write fails or times out after 5 s, and each part carries its own length.
                    var hdr = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=sbframe\r\n"
                        + "Cache-Control: no-cache, no-store\r\nPragma: no-cache\r\nConnection: close\r\n\r\n");
                    s.Write(hdr, 0, hdr.Length);
                    int last = -1;
                    var crlf = new byte[] { 13, 10 };
                    while (true)
                    {
                        byte[] f;
                        int seq;
                        lock (frameLock)
                        {
                            // With no new frame, the wait times out after 1.5 s and the same frame
                            // is written again. An idle stream therefore still gets a part about
                            // every 1.5 s, and a dead client is found by the next write failing.
                            if (frameSeq == last) Monitor.Wait(frameLock, 1500);
                            f = frame;
                            seq = frameSeq;
                        }
                        // No frame means live view is off. Recording the sequence makes the next
                        // pass wait on the monitor instead of spinning.
                        if (f == null) { last = seq; continue; } // live view not running
                        last = seq;
                        var part = Encoding.ASCII.GetBytes(
                            "--sbframe\r\nContent-Type: image/jpeg\r\nContent-Length: " + f.Length + "\r\n\r\n");
                        s.Write(part, 0, part.Length);
                        s.Write(f, 0, f.Length);
                        s.Write(crlf, 0, 2);
                    }
                }
            }
            catch { }
        }

        /// <summary>Last resort for a capture the body keeps refusing: switch to
        /// host-RAM capture instead of the card.</summary>
        static bool TryWithoutCard(ICameraDevice cam, ref bool tried, string why)
        {
            // In host-only mode there is no card to drop, so this step has nothing to offer.
            if (tried || !keepOnCard) return false;
            tried = true;
            try { cam.CaptureInSdRam = true; } catch { return false; }
            Emit("log", "msg", "card fallback: " + why);
            Emit("nocard", "msg", why); // tells the booth right away that the card is no longer used
            Thread.Sleep(200); // let the body's mode switch land
            return true;
        }

        /// <summary>stdin commands: capture | status | diag | live on | live off |
        /// testframe file | folder dir | card 0|1 | quit</summary>
        static void ReadCommands()
        {
            try
            {
                string cmd;
                while ((cmd = stdin != null ? stdin.ReadLine() : Console.In.ReadLine()) != null)
                {
                    cmd = cmd.Trim();
                    if (cmd == "") continue;
                    if (cmd == "quit") break;
                    // Capture runs on its own thread, so stdin keeps being read during its retries
                    // and sleeps.
                    if (cmd == "capture") new Thread(Capture) { IsBackground = true }.Start();
                    else if (cmd == "status") OnUi(Status);
                    else if (cmd == "diag")
                        OnUi(() =>
                        {
                            try { Diag(); }
                            catch (Exception ex) { Emit("diag", "text", "diag failed: " + ex); }
                        });
                    else if (cmd == "live on") liveWanted = true;
                    else if (cmd == "live off") liveWanted = false;
                    else if (cmd.StartsWith("testframe "))
                    {
                        // present a JPEG file as the live view - exercises the
                        // whole video chain without a camera attached
                        try
                        {
                            // The path is everything after "testframe ", which is 10 characters.
                            byte[] b = File.ReadAllBytes(cmd.Substring(10).Trim());
                            lock (frameLock) { frame = b; frameSeq++; Monitor.PulseAll(frameLock); }
                        }
                        catch (Exception ex) { Emit("error", "msg", "testframe: " + ex.Message); }
                    }
                    else if (cmd.StartsWith("folder "))
                    {
                        string d = cmd.Substring(7).Trim();
                        try
                        {
                            Directory.CreateDirectory(d);
                            // The folder changes only after the directory exists. A failure keeps
                            // the old one.
                            folder = d;
                            OnUi(Status);
                        }
                        catch (Exception ex) { Emit("error", "msg", "folder: " + ex.Message); }
                    }
                    else if (cmd.StartsWith("card "))
                    {
                        // Any value except "0" means card. It is applied to the camera on the UI
                        // thread.
                        keepOnCard = cmd.Substring(5).Trim() != "0";
                        OnUi(() =>
                        {
                            if (HasCamera()) ApplyCard(manager.SelectedCameraDevice);
                            Status();
                        });
                    }
                    else Emit("error", "msg", "unknown command: " + cmd);
                }
            }
            catch { }
            // Reached on "quit", on end of stdin, or on a read failure. All three shut the helper
            // down.
            liveWanted = false;
            OnUi(() =>
            {
                try { if (liveRunning && HasCamera()) manager.SelectedCameraDevice.StopLiveView(); }
                catch { }
                try { if (manager != null) manager.CloseAll(); }
                catch { }
                Application.Exit();
            });
            // If the UI thread never runs the shutdown, the process still exits 3 s later.
            Thread.Sleep(3000);
            Environment.Exit(0);
        }

        static void OnUi(Action a)
        {
            try
            {
                // Before the form's handle exists the action runs inline on the caller's thread.
                // After that it is queued to the UI thread and this call returns at once.
                if (host != null && host.IsHandleCreated) host.BeginInvoke(a);
                else a();
            }
            catch (Exception ex) { Emit("log", "msg", "ui: " + ex.Message); }
        }

        // ---- minimal JSON line I/O ----
        static void Emit(string ev, string key, string val)
        {
            // Only the value is escaped. The key is inserted raw, so callers pass literal keys.
            Line("{\"ev\":" + J(ev) + ",\"" + key + "\":" + J(val ?? "") + "}");
        }

        static void Line(string s)
        {
            lock (outLock)
            {
                try
                {
                    // Each event is one "\n"-terminated line with no CR. The lock keeps lines from
                    // different threads from interleaving.
                    if (stdout != null) { stdout.Write(s + "\n"); stdout.Flush(); }
                    else { Console.Out.WriteLine(s); Console.Out.Flush(); }
                }
                catch { }
            }
        }

        static string J(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
