// Stand-in for one peripheral's firmware and device DLLs; no device is rebuilt here. The simulated
// device's state lives in SamplePeripheral.state beside this DLL (no file: the device is not
// connected), and the packaged firmware is described by SamplePeripheral.firmware.
namespace SamplePeripheral
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using FirmwareController;

    using IXVEVO;

    /// <summary>
    /// Reads and writes the key=value files of the simulated peripheral.
    /// </summary>
    internal static class DeviceState
    {
        private static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(DeviceState).Assembly.CodeBase).LocalPath);

        public static string StatePath
        {
            get { return Path.Combine(Folder, "SamplePeripheral.state"); }
        }

        public static bool Connected
        {
            get { return File.Exists(StatePath); }
        }

        public static Dictionary<string, string> Read(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        public static Dictionary<string, string> Packaged()
        {
            return Read(Path.Combine(Folder, "SamplePeripheral.firmware"));
        }

        // A value of the state; null when it is not set or the device is not connected.
        public static string Get(string name)
        {
            string value;
            return Connected && Read(StatePath).TryGetValue(name, out value) ? value : null;
        }

        // Sets a value (null removes it); false when the device is not connected.
        public static bool Set(string name, string value)
        {
            if (!Connected)
            {
                return false;
            }

            Dictionary<string, string> state = Read(StatePath);
            state.Remove(name);
            if (value != null)
            {
                state[name] = value;
            }

            File.WriteAllLines(StatePath, File.ReadAllLines(StatePath).Where(l => !l.Contains("=")).Concat(state.Select(p => p.Key + "=" + p.Value)));
            return true;
        }
    }

    public class SampleFirmware : IFirmware
    {
        public string DisplayName
        {
            get { return "Sample Peripheral"; }
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool ShutdownUpdate
        {
            get { return false; }
        }

        public bool CanStage
        {
            get { return true; }
        }

        public string PNPDeviceID
        {
            get { return DeviceState.Get("InstanceId") ?? string.Empty; }
        }

        public FirmwareInfo ReadPackagedFirmwareInfo()
        {
            Dictionary<string, string> packaged = DeviceState.Packaged();
            return new FirmwareInfo { Name = packaged["Name"], Version = packaged["Version"], Result = HPFI_RESULT.HPFI_SUCCESS };
        }

        public FirmwareInfo ReadInstalledFirmwareInfo()
        {
            FirmwareInfo info = ReadPackagedFirmwareInfo();
            if (!DeviceState.Connected)
            {
                return new FirmwareInfo { Name = info.Name, Result = HPFI_RESULT.HPFI_E_DEVICE_NOT_CONNECTED };
            }

            string installed = DeviceState.Get("FirmwareVersion");
            return new FirmwareInfo { Name = info.Name, Version = installed, Result = installed == info.Version ? HPFI_RESULT.HPFI_E_SAME_VERSION : HPFI_RESULT.HPFI_SUCCESS };
        }

        // Flashes the packaged version, whatever is installed.
        public FirmwareInfo Install(bool force)
        {
            return Write("FirmwareVersion");
        }

        // Keeps the packaged version on the device until its next reset.
        public FirmwareInfo Stage(bool force)
        {
            return Write("StagedVersion");
        }

        private FirmwareInfo Write(string name)
        {
            FirmwareInfo info = ReadPackagedFirmwareInfo();
            info.Result = DeviceState.Set(name, info.Version) ? HPFI_RESULT.HPFI_SUCCESS : HPFI_RESULT.HPFI_E_DEVICE_NOT_CONNECTED;
            return info;
        }
    }

    public class SampleDevice : IDevice
    {
        public int level { get; set; }

        public string uid
        {
            get { return DeviceState.Get("InstanceId") ?? string.Empty; }
        }

        public bool CheckUpdateCapacity(ref Version version)
        {
            return Version.TryParse(DeviceState.Get("UpdateCapacity"), out version);
        }

        public bool GetPackageVersion(ref Version version)
        {
            return Version.TryParse(DeviceState.Get("PackageVersion"), out version);
        }

        public bool SetPackageVersion(Version version)
        {
            return DeviceState.Set("PackageVersion", version.ToString());
        }

        public bool SetPowerSensitivity(Version value)
        {
            return DeviceState.Set("PowerSensitivity", value.Major.ToString());
        }

        // A power cycle applies a staged firmware.
        public bool Reset()
        {
            if (!DeviceState.Connected)
            {
                return false;
            }

            string staged = DeviceState.Get("StagedVersion");
            return staged == null || (DeviceState.Set("FirmwareVersion", staged) && DeviceState.Set("StagedVersion", null));
        }

        public bool SetChassisType(int chassisType)
        {
            return DeviceState.Set("ChassisType", chassisType.ToString());
        }

        public bool GetChassisType(ref int chassisType)
        {
            return int.TryParse(DeviceState.Get("ChassisType"), out chassisType);
        }
    }
}
