namespace FirmwareController
{
    /// <summary>
    /// A package's firmware DLL. Loader creates the type in the DLL that implements it.
    /// </summary>
    public interface IFirmware
    {
        string DisplayName { get; }

        // Optional firmware that is not connected does not keep the package version from being written.
        bool Optional { get; }

        // Firmware that is staged and applied at shutdown rather than installed at once.
        bool ShutdownUpdate { get; }

        bool CanStage { get; }

        string PNPDeviceID { get; }

        FirmwareInfo ReadPackagedFirmwareInfo();

        // Result is HPFI_E_SAME_VERSION when the installed version is the packaged one, and
        // HPFI_E_DEVICE_NOT_CONNECTED when the device cannot be reached.
        FirmwareInfo ReadInstalledFirmwareInfo();

        FirmwareInfo Install(bool force);

        FirmwareInfo Stage(bool force);
    }
}
