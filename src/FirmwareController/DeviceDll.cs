namespace FirmwareController
{
    /// <summary>
    /// A device DLL entry of the package configuration, with the USB identity of its device.
    /// </summary>
    public class DeviceDll
    {
        private string deviceSerialNumber;
        private string deviceMACAddress;

        public string DevicePath { get; set; }

        public string DeviceVID { get; set; }

        public string DevicePID { get; set; }

        // When the configuration has none, the serial number is read from the connected device.
        public string DeviceSerialNumber
        {
            get { return string.IsNullOrEmpty(deviceSerialNumber) ? DeviceConnection.ReadSerialNumber(DeviceVID, DevicePID) : deviceSerialNumber; }
            set { deviceSerialNumber = value; }
        }

        // When the configuration has none, the MAC address is read from the device's network adapter.
        public string DeviceMACAddress
        {
            get { return string.IsNullOrEmpty(deviceMACAddress) ? DeviceConnection.ReadMACAddress(DeviceVID, DevicePID) : deviceMACAddress; }
            set { deviceMACAddress = value; }
        }
    }

    /// <summary>
    /// A firmware DLL entry of the package configuration.
    /// </summary>
    public class FirmwareDll
    {
        public string FirmwarePath { get; set; }
    }
}
