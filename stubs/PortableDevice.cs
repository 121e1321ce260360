// Stand-in for Windows Portable Devices: digiCamControl's PortableDeviceLib and the COM interop
// assemblies PortableDeviceApiLib and PortableDeviceTypesLib (Windows parts, not served by any
// registry), with only the members talnovia calls. The devices listed are the stand-in bodies
// directly in the CAMERA_STANDIN folder (Bodies.cs); the one command answered is the MTP vendor
// opcode list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PortableDeviceApiLib;
using PortableDeviceTypesLib;
using StandIn;

namespace PortableDeviceLib
{
    /// <summary>The WPD devices plugged in.</summary>
    public class PortableDeviceCollection
    {
        public static PortableDeviceCollection Instance { get; private set; }

        public static void CreateInstance(string appName, float appMajor, float appMinor)
        {
            Instance = new PortableDeviceCollection();
        }

        /// <summary>Whether listing connects each device; the list here never does.</summary>
        public bool AutoConnectToPortableDevice { get; set; }

        /// <summary>The devices plugged in now, not connected.</summary>
        public IEnumerable<PortableDevice> Devices
        {
            get { return Body.In(null).Select(b => new PortableDevice(b.DeviceId, b)).ToList(); }
        }
    }

    /// <summary>One WPD device; its names come from the device list, its commands need a connection.</summary>
    public class PortableDevice
    {
        PortableDeviceClass portableDeviceClass;
        internal readonly Body Body;

        public PortableDevice(string deviceId) : this(deviceId, Body.In(null).FirstOrDefault(b => b.DeviceId == deviceId)) { }

        internal PortableDevice(string deviceId, Body body)
        {
            DeviceId = deviceId;
            Body = body;
        }

        public string DeviceId { get; private set; }
        public string Manufacturer { get { return Body == null ? null : Body.Maker; } }
        public string Model { get { return Body == null ? null : Body.Model; } }
        public string FriendlyName { get { return Model; } }
        internal bool Connected { get { return portableDeviceClass != null; } }

        public void ConnectToDevice(string appName, float appMajor, float appMinor)
        {
            if (Body == null || !Body.Present) throw new COMException("No such device: " + DeviceId);
            portableDeviceClass = new PortableDeviceClass(Body);
        }

        public void Disconnect() { portableDeviceClass = null; }
    }

    internal static class PortableDevicePKeys
    {
        static readonly Guid Common = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        static readonly Guid VendorOperations = new Guid("4D545058-1A2E-4106-A357-771E0819FC56");
        public static readonly _tagpropertykey WPD_PROPERTY_COMMON_COMMAND_CATEGORY = new _tagpropertykey { fmtid = Common, pid = 1001 };
        public static readonly _tagpropertykey WPD_PROPERTY_COMMON_COMMAND_ID = new _tagpropertykey { fmtid = Common, pid = 1002 };
        public static readonly _tagpropertykey WPD_COMMAND_MTP_EXT_GET_SUPPORTED_VENDOR_OPCODES = new _tagpropertykey { fmtid = VendorOperations, pid = 11 };
        public static readonly _tagpropertykey WPD_PROPERTY_MTP_EXT_VENDOR_OPERATION_CODES = new _tagpropertykey { fmtid = VendorOperations, pid = 1009 };
    }
}

namespace PortableDeviceApiLib
{
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>A PROPVARIANT: the type, three reserved words, the 32-bit value at byte offset 8.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct tag_inner_PROPVARIANT
    {
        internal ushort vt, wReserved1, wReserved2, wReserved3;
        internal uint ulVal;
    }

    public interface IPortableDeviceValues
    {
        void SetGuidValue(ref _tagpropertykey key, ref Guid value);
        void SetUnsignedIntegerValue(ref _tagpropertykey key, uint value);
        void GetIPortableDevicePropVariantCollectionValue(ref _tagpropertykey key, out IPortableDevicePropVariantCollection value);
    }

    public interface IPortableDevicePropVariantCollection
    {
        void GetCount(ref uint count);
        void GetAt(uint index, ref tag_inner_PROPVARIANT value);
    }

    /// <summary>A connected device's command channel.</summary>
    public class PortableDeviceClass
    {
        readonly Body body;

        internal PortableDeviceClass(Body b) { body = b; }

        /// <summary>Runs a WPD command; the one a body answers is MTP_EXT_GET_SUPPORTED_VENDOR_OPCODES,
        /// with the vendor operations it runs.</summary>
        public void SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults)
        {
            var p = (PortableDeviceValuesClass)pParameters;
            var cmd = PortableDeviceLib.PortableDevicePKeys.WPD_COMMAND_MTP_EXT_GET_SUPPORTED_VENDOR_OPCODES;
            if (!body.Present) throw new COMException("The device is not connected");
            if (!cmd.fmtid.Equals(p[PortableDeviceLib.PortableDevicePKeys.WPD_PROPERTY_COMMON_COMMAND_CATEGORY])
                || !cmd.pid.Equals(p[PortableDeviceLib.PortableDevicePKeys.WPD_PROPERTY_COMMON_COMMAND_ID]))
                throw new COMException("Command not supported");
            var r = new PortableDeviceValuesClass();
            r[PortableDeviceLib.PortableDevicePKeys.WPD_PROPERTY_MTP_EXT_VENDOR_OPERATION_CODES] =
                new PortableDevicePropVariantCollection(body.Maker == "Sony" ? SonyBody.VendorOps : new uint[0]);
            ppResults = r;
        }
    }
}

namespace PortableDeviceTypesLib
{
    /// <summary>A set of WPD values by key.</summary>
    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        readonly Dictionary<_tagpropertykey, object> values = new Dictionary<_tagpropertykey, object>();

        internal object this[_tagpropertykey key]
        {
            get { object v; return values.TryGetValue(key, out v) ? v : null; }
            set { values[key] = value; }
        }

        public void SetGuidValue(ref _tagpropertykey key, ref Guid value) { values[key] = value; }

        public void SetUnsignedIntegerValue(ref _tagpropertykey key, uint value) { values[key] = value; }

        public void GetIPortableDevicePropVariantCollectionValue(ref _tagpropertykey key, out IPortableDevicePropVariantCollection value)
        {
            value = this[key] as IPortableDevicePropVariantCollection;
            if (value == null) throw new COMException("Element not found");
        }
    }

    /// <summary>A list of 32-bit unsigned values (VT_UI4).</summary>
    internal class PortableDevicePropVariantCollection : IPortableDevicePropVariantCollection
    {
        readonly uint[] items;

        internal PortableDevicePropVariantCollection(uint[] values) { items = values; }

        public void GetCount(ref uint count) { count = (uint)items.Length; }

        public void GetAt(uint index, ref tag_inner_PROPVARIANT value)
        {
            value = new tag_inner_PROPVARIANT { vt = 19, ulVal = items[index] };
        }
    }
}
