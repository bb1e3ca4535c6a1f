namespace IXVEVO.FirmwareInstaller
{
    using System;
    using System.ComponentModel;

    using FirmwareController;

    using Strings = global::FirmwareInstaller.Strings;

    /// <summary>
    /// One row of the firmware table: a firmware plug-in with what was last read, installed or
    /// staged through it. A null plug-in gives an empty row that cannot be installed. The values
    /// the table shows raise their change, so the window follows each read, install and stage.
    /// </summary>
    public class FirmwareDisplay : INotifyPropertyChanged
    {
        private readonly IFirmware firmware;
        private string installedVersion = string.Empty;
        private string packagedVersion = string.Empty;
        private string status = string.Empty;

        public FirmwareDisplay(IFirmware firmware)
        {
            this.firmware = firmware;
        }

        public string Name { get; private set; } = string.Empty;

        public string DisplayName
        {
            get { return firmware?.DisplayName ?? string.Empty; }
        }

        public string InstalledVersion
        {
            get { return installedVersion; }
            private set { installedVersion = value; NotifyPropertyChanged("InstalledVersion"); }
        }

        public string PackagedVersion
        {
            get { return packagedVersion; }
            private set { packagedVersion = value; NotifyPropertyChanged("PackagedVersion"); }
        }

        public string Status
        {
            get { return status; }
            set { status = value; NotifyPropertyChanged("Status"); }
        }

        public bool Optional
        {
            get { return firmware != null && firmware.Optional; }
        }

        public bool ShutdownUpdate
        {
            get { return firmware != null && firmware.ShutdownUpdate; }
        }

        public string PNPDeviceID
        {
            get { return firmware?.PNPDeviceID ?? string.Empty; }
        }

        public FirmwareInfo InstalledFirmwareInfo { get; private set; } = new FirmwareInfo { Result = HPFI_RESULT.HPFI_E_DEVICE_NOT_CONNECTED };

        public FirmwareInfo InstallResultFirmwareInfo { get; private set; } = new FirmwareInfo { Result = HPFI_RESULT.HPFI_E_FAIL };

        public void ReadPackagedFirmwareInfo()
        {
            if (firmware != null)
            {
                FirmwareInfo info = firmware.ReadPackagedFirmwareInfo();
                Name = info.Name ?? string.Empty;
                PackagedVersion = info.Version ?? string.Empty;
            }
        }

        public void ReadInstalledFirmwareInfo()
        {
            if (firmware == null)
            {
                return;
            }

            InstalledFirmwareInfo = firmware.ReadInstalledFirmwareInfo();
            InstalledVersion = InstalledFirmwareInfo.Version ?? string.Empty;
            if (InstalledFirmwareInfo.Result == HPFI_RESULT.HPFI_E_DEVICE_NOT_CONNECTED)
            {
                Status = Strings.Status_NotConnected;
            }
            else if (!CanInstall())
            {
                Status = Strings.NotApplicable;
            }
            else
            {
                Status = OutOfDate() ? Strings.OutOfDate : Strings.UpToDate;
            }
        }

        // Installable once the installed firmware has been read from a connected device.
        public bool CanInstall()
        {
            HPFI_RESULT result = InstalledFirmwareInfo.Result;
            return firmware != null && (result == HPFI_RESULT.HPFI_SUCCESS || result == HPFI_RESULT.HPFI_SUCCESS_REBOOT || result == HPFI_RESULT.HPFI_E_SAME_VERSION);
        }

        // Out of date when the packaged version is newer than the installed one; force is the
        // caller's to apply. Versions that do not parse are out of date when they differ.
        public bool OutOfDate()
        {
            if (!CanInstall() || InstalledFirmwareInfo.Result == HPFI_RESULT.HPFI_E_SAME_VERSION)
            {
                return false;
            }

            Version installed, packaged;
            if (Version.TryParse(InstalledVersion, out installed) && Version.TryParse(PackagedVersion, out packaged))
            {
                return packaged > installed;
            }

            return !string.Equals(InstalledVersion, PackagedVersion, StringComparison.OrdinalIgnoreCase);
        }

        public void Install(bool force)
        {
            if (Done(firmware.Install(force), Strings.Status_InstallComplete))
            {
                InstalledVersion = InstallResultFirmwareInfo.Version ?? string.Empty;
            }
        }

        // Stages the firmware on the device, to be applied when it disconnects or the system shuts down.
        public void Stage(bool force)
        {
            Done(firmware.Stage(force), Strings.Status_Install_Shutdown_Update);
        }

        private bool Done(FirmwareInfo result, string successStatus)
        {
            InstallResultFirmwareInfo = result;
            bool success = result.Result == HPFI_RESULT.HPFI_SUCCESS || result.Result == HPFI_RESULT.HPFI_SUCCESS_REBOOT;
            Status = success ? successStatus : Strings.Status_InstallFailed;
            InstallLogWriter.Log.WriteLine(string.Format("{0}: result {1}, version {2}", Name, result.Result, result.Version));
            return success;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
