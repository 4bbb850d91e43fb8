// Stands in for the LibUsbDotNet 3.x package (not served by any registry): a small replacement of
// the members this project calls (UsbContext.List, UsbDevice.VendorId/ProductId/Descriptor.Device,
// Dispose), written for this project. Devices are read from sysfs, not through libusb: every
// directory under $USB_DEVICES_ROOT (default /sys/bus/usb/devices) that holds the files idVendor,
// idProduct and bcdDevice (4 hex digits each) is one device. A missing root lists no device.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LibUsbDotNet.Info;

namespace LibUsbDotNet.LibUsb
{
    /// <summary>A listed device; the callers cast it to <see cref="UsbDevice"/>.</summary>
    public interface IUsbDevice : IDisposable { }

    /// <summary>One attached device, with the ids and release number of its device descriptor.</summary>
    public class UsbDevice : IUsbDevice
    {
        internal UsbDevice(ushort vendorId, ushort productId, ushort bcdDevice)
        {
            VendorId = vendorId;
            ProductId = productId;
            Descriptor = new UsbDeviceInfo(bcdDevice);
        }

        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public UsbDeviceInfo Descriptor { get; }

        /// <summary>Nothing is opened, so nothing is held.</summary>
        public void Dispose() { }
    }

    /// <summary>The devices found by one <see cref="UsbContext.List"/> call.</summary>
    public class UsbDeviceCollection : IEnumerable<IUsbDevice>, IDisposable
    {
        private readonly List<IUsbDevice> devices;

        internal UsbDeviceCollection(List<IUsbDevice> devices) { this.devices = devices; }

        public IEnumerator<IUsbDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            foreach (IUsbDevice d in devices) d.Dispose();
            devices.Clear();
        }
    }

    public class UsbContext : IDisposable
    {
        /// <summary>Environment variable that moves the sysfs device root (for a stand-in device).</summary>
        private const string RootVariable = "USB_DEVICES_ROOT";
        private const string DefaultRoot = "/sys/bus/usb/devices";

        /// <summary>Lists the devices under the root, in ordinal order of their directory names.</summary>
        public UsbDeviceCollection List()
        {
            string root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrEmpty(root)) root = DefaultRoot;

            var found = new List<IUsbDevice>();
            if (!Directory.Exists(root)) return new UsbDeviceCollection(found);

            string[] dirs = Directory.GetDirectories(root);
            Array.Sort(dirs, StringComparer.Ordinal);
            foreach (string dir in dirs)
            {
                if (ReadHex(dir, "idVendor", out ushort vid) && ReadHex(dir, "idProduct", out ushort pid)
                    && ReadHex(dir, "bcdDevice", out ushort bcd))
                    found.Add(new UsbDevice(vid, pid, bcd));
            }
            return new UsbDeviceCollection(found);
        }

        // sysfs writes e.g. "12e4\n"; a missing or unreadable file means "not a device" (interfaces, hubs' ports).
        private static bool ReadHex(string dir, string file, out ushort value)
        {
            value = 0;
            try
            {
                string path = Path.Combine(dir, file);
                return File.Exists(path) && ushort.TryParse(File.ReadAllText(path).Trim(),
                    NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public void Dispose() { }
    }
}

namespace LibUsbDotNet.Info
{
    /// <summary>The device descriptor fields of one device. <see cref="Device"/> is bcdDevice (release number).</summary>
    public class UsbDeviceInfo
    {
        internal UsbDeviceInfo(ushort device) { Device = device; }

        public ushort Device { get; }
    }
}

// The project's sources have `using` lines for these namespaces but call nothing in them. A
// namespace exists for the compiler only while it holds a type, hence one internal marker each.
namespace LibUsbDotNet { internal static class NamespaceMarker { } }
namespace LibUsbDotNet.Main { internal static class NamespaceMarker { } }
namespace LibUsbDotNet.Descriptors { internal static class NamespaceMarker { } }
namespace LibUsbDotNet.DeviceNotify { internal static class NamespaceMarker { } }
