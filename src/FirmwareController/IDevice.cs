namespace FirmwareController
{
    using System;

    /// <summary>
    /// A package's device DLL: the settings of the peripheral itself. Loader creates the type in
    /// the DLL that implements it.
    /// </summary>
    public interface IDevice
    {
        // Depth of the device in the USB tree, set by the installer before chassis types are written.
        int level { get; set; }

        // Device instance id, matched against the USB tree.
        string uid { get; }

        // Major 1 with minor 101 (BIOS too old) or 102 (wrong package) means the host cannot update.
        bool CheckUpdateCapacity(ref Version version);

        bool GetPackageVersion(ref Version version);

        bool SetPackageVersion(Version version);

        bool SetPowerSensitivity(Version value);

        bool Reset();

        bool SetChassisType(int chassisType);

        bool GetChassisType(ref int chassisType);
    }
}
