// Stand-in for the NativeUsbLib USB library, which no package registry serves. It has only the
// members the installer calls. This machine has no USB bus, so a refresh finds no controller and
// the installer's USB tree stays empty.
namespace NativeUsbLib
{
    using System.Collections.Generic;

    public class Device
    {
        public int AdapterNumber { get; protected set; }

        public bool IsConnected { get; protected set; }

        public string DeviceDescription { get; protected set; } = string.Empty;

        public string DriverKey { get; protected set; } = string.Empty;

        // Device instance id, which the installer matches against a device plug-in's uid.
        public string InstanceId { get; protected set; } = string.Empty;
    }

    public class UsbHub : Device
    {
        public bool IsRootHub { get; protected set; }

        public List<Device> ChildDevices { get; } = new List<Device>();
    }

    public class UsbController : Device
    {
        public List<UsbHub> Hubs { get; } = new List<UsbHub>();
    }

    public class UsbBus
    {
        public List<UsbController> Controller { get; } = new List<UsbController>();

        // Enumerates the host controllers again; there are none here.
        public void Refresh()
        {
            Controller.Clear();
        }
    }
}
