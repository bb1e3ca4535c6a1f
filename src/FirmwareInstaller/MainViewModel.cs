/*
 * Runs a firmware package install from configuration to final status. LoadConfiguration reads the
 * package settings and points both registry wrappers at the package subkey. LoadFirmwareDLLs and
 * LoadDeviceDLL fill DisplayList and DeviceCollection through Loader. CheckForDevice and
 * CheckFirmware read packaged and installed versions, and DetermineInstallState turns them into
 * CanInstallAll, AnyOutOfDate and a status text. Install then installs or stages each eligible
 * entry and writes the package version back to the first device. The calls must follow that order
 * because each step reads what the previous one left, and bound properties raise PropertyChanged
 * so a WPF view can follow progress.
 */
using FirmwareController;
using IXVEVO;
using NativeUsbLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using static IXVEVO.App;
using Strings = FirmwareInstaller.Strings;

namespace IXVEVO.FirmwareInstaller
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Upper limit for failed triggered installs before the package is removed from on-demand
        /// runs. Install clamps the registry's FlashAttemptMax to this value when it is negative or
        /// larger, so a stored 5 or -1 becomes 2. A stored 0 is kept as it is, which removes the
        /// package on its first failure.
        /// </summary>
        private const int FLASH_ATTEMPT_MAX_DEFAULT = 2;
        private bool canClose;
        private bool canInstallAll;
        /// <summary>
        /// Backs AnyOutOfDate. DetermineInstallState only ever raises it to true and nothing in
        /// that method lowers it, so a later check in the same instance cannot clear it.
        /// </summary>
        private bool anyOutOfDate;
        /// <summary>
        /// Cleared by DoInstall at the start of every run. The per-firmware DoInstall overload sets
        /// it whenever an entry's result is neither success nor success-with-reboot. Parallel
        /// install tasks may all write true to it, and no task writes false.
        /// </summary>
        private bool anyInstallFailed;
        /// <summary>
        /// Set through FactoryModeInstall. It makes the per-firmware install call Install directly,
        /// ahead of every staging rule except the single project name checked first, which always
        /// stages.
        /// </summary>
        private bool bfactoryModeInstall;
        /// <summary>
        /// Recomputed from false on each CheckPackageFirmware call. CheckFirmware uses it to label
        /// every same-version entry out of date or up to date.
        /// </summary>
        private bool packageVersionOutOfDate;
        private Visibility forceAllowed;
        private string popupMessage;
        private string status;
        private string title;
        private string warningMsg;
        private string warningMsg2;
        private string packageVersion;
        private string installedPackageVersion;
        /// <summary>
        /// Plain bindable flags with change notification; nothing in this class reads them.
        /// </summary>
        private bool canUpdateAutoShutDown = false;
        private bool canUpdateClose = false;
        /// <summary>
        /// Set by the per-firmware install when it stages an entry for the always-stage project, or
        /// in the allowed-update-mode shutdown branch. The plain offline staging branch leaves it
        /// unchanged. DoInstall uses it to pick the final status.
        /// </summary>
        private bool remainUserToShutDownUpdate = false;
        /// <summary>
        /// PID strings that DoInstall checks against Configuration.DevicePID. A match skips the
        /// device reset after a successful install.
        /// </summary>
        private const string FLW_PID = "0BAF";
        private const string HDX_PID = "03B7";
        private const string ABB_PID = "04B7";
        /// <summary>
        /// Device DLLs loaded once by LoadDeviceDLL. Version, reset and power calls go only to
        /// element 0, while SortUSBAndSetChassisType walks every element.
        /// </summary>
        private List<IDevice> DeviceCollection { get; } = new List<IDevice>();
        /// <summary>
        /// One FirmwareDisplay per loaded firmware DLL, filled once by LoadFirmwareDLLs.
        /// StartHookFM0Workaround adds a placeholder built from null and clears the whole list when
        /// it ends.
        /// </summary>
        public List<FirmwareDisplay> DisplayList { get; private set; }
        public ConfigReader Configuration { get; private set; }
        /// <summary>
        /// Both wrappers start on the package-name subkey. This one keeps flash-attempt, postpone
        /// and shutdown-update values for the package.
        /// </summary>
        public HPFirmwareWinRegistry WinRegistry { get; private set; }
        /// <summary>
        /// Switched to the connected device's serial subkey by CheckForDevice and AddVersionInfo.
        /// It stores available and installed package versions, the MAC address and the check and
        /// install timestamps.
        /// </summary>
        public HPFirmwareWinRegistry WinRegistryWithSerial { get; private set; }
        /// <summary>
        /// WinForms tree used only as a data structure. ReScanUsbBus hangs a "My Computer" node
        /// under it, and FindLevel searches from Nodes[0].
        /// </summary>
        private TreeNode m_USBRootNode = new TreeNode();
        /// <summary>
        /// Codes a device DLL reports through the Minor field of the Version that
        /// CheckUpdateCapacity fills, with Major equal to 1 marking an error. For example,
        /// Version(1,101) means the BIOS is too old.
        /// </summary>
        public enum UpdateCapacityExitCode
        {
            ERROR_SUCCESS = 0,
            ERROR_FAILED = 1,
            ERROR_BIOS_VERSION_TOO_OLD = 101,
            ERROR_WRONG_PACKAGE = 102
        }
        /// <summary>
        /// Tree node that carries the NativeUsbLib device it stands for and its DeviceType, so the
        /// USB tree built by ReScanUsbBus can be searched by device.
        /// </summary>
        public class UsbTreeNode : TreeNode
        {
            private Device m_Device;
            private DeviceType m_Type;

            public Device Device
            {
                get
                {
                    return this.m_Device;
                }
            }

            public DeviceType Type
            {
                get
                {
                    return this.m_Type;
                }
            }

            public UsbTreeNode(Device device, DeviceType type)
            {
                this.m_Device = device;
                this.m_Type = type;
            }
        }
        /// <summary>
        /// Besides tagging nodes, these values are reused as ImageIndex numbers in ShowController,
        /// ShowHub and ShowDevice.
        /// </summary>
        public enum DeviceType
        {
            Unknown = 0,
            Controller = 1,
            RootHub = 2,
            Hub = 3,
            Device = 4
        }
        /// <summary>
        /// NativeUsbLib bus enumerator; ReScanUsbBus refreshes it before walking its controllers.
        /// </summary>
        private UsbBus m_usbBus = new UsbBus();

        /// <summary>
        /// The initial brush is created through the application dispatcher because WPF brushes are
        /// dispatcher objects owned by the creating thread. The view model therefore needs
        /// Application.Current to exist when it is constructed.
        /// </summary>
        public MainViewModel()
        {
            Log.TraceIn();
            DisplayList = new List<FirmwareDisplay>();

            WinRegistry = new HPFirmwareWinRegistry();
            WinRegistryWithSerial = new HPFirmwareWinRegistry();

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Dark gray initial status color (alpha 255, RGB 51,51,51). It replaces the
                // field's black default before any status is shown.
                statusColor = new SolidColorBrush(Color.FromArgb(255, 51, 51, 51));
            }));
            Log.TraceOut();
        }

        // Firmware Update Management Configuration Path 
        private string configDirectory = "";
        // Load configuration. Try to pass in a config path or leave configPath empty to use the relative path.
        public bool LoadConfiguration(string configPath,bool relaunch)
        {
            Log.TraceIn();
            // Each call replaces any earlier ConfigReader, so the properties read below always
            // come from the latest load.
            Configuration = new ConfigReader();
            // Keeps the caller's path as given, even when it is empty. ExecuteProcess builds the
            // tool path from it, and IsHookFM0Workaround fills it with the executable's directory
            // when it is empty.
            configDirectory = configPath;
            if (configPath.Length == 0)
            {
                try
                {
                    configPath = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                }
                catch (Exception e)
                {
                    Log.Error("Caught exception getting path of EXE. Will use relative path to executing assembly.");
                    LogException(e);
                    // Don't worry, just use the current path.
                }
            }

            // On failure the method returns before any property changes, so Title, the registry
            // subkeys and the labels keep their previous values.
            if (!Configuration.Load(configPath,relaunch))
            {
                Log.Error("Could not load config file");
                Log.TraceOut();
                return false;
            }

            // The package name becomes both the window title and the registry subkey for both
            // wrappers, so all stored state is keyed by this name.
            Title = Configuration.PackageName;
            this.WinRegistry.SwitchToSubKey(this.Title);            
            this.WinRegistryWithSerial.SwitchToSubKey(this.Title);
            
            string sPackageVersion = Configuration.PackageVersion.ToString();
            // PackageVersion is only a formatted label; the raw version string is what goes into
            // the registry.
            PackageVersion = string.Format(Strings.Label_NewPackageVersion, sPackageVersion);
            WinRegistryWithSerial.AvailablePackageVersion = sPackageVersion;

            // Stored as a Visibility so the view can bind the force option's visibility to it
            // directly.
            ForceAllowed = Configuration.ForceAllowed ? Visibility.Visible : Visibility.Collapsed;
            Popup = Configuration.PopupAllowed;
            PopupMessage = Configuration.PopupMessage;            
            WarningMsg2 = Strings.Warning_GenericMessage;

            return true;
        }
        public bool LoadDeviceDLL()
        {
            // Device DLLs load only while DeviceCollection is empty, so the repeated calls from
            // CheckUpdateCapacity and LoadFirmwareDLLs reuse the first set. The method returns
            // false only when nothing loaded and the package does want device DLLs.
            Log.TraceIn();

            if (DeviceCollection.Count == 0)
            {
                // One Loader serves every entry; its Device property is read right after each
                // successful LoadDevice, so each added device is the one just loaded.
                Loader l = new Loader();

                foreach (DeviceDll device in Configuration.DeviceDlls)
                {
                    // WillLoadDeviceDLL depends only on the package name. For the excluded package
                    // no DLL loads and the check below still returns true, leaving
                    // DeviceCollection empty.
                    if (WillLoadDeviceDLL() == true)
                        if (l.LoadDevice(device))
                        {
                            InstallLogWriter.Log.WriteLine(String.Format("Loading device DLL: {0}", device.DevicePath));
                            DeviceCollection.Add(l.Device);
                        }
                }
            }

            if (DeviceCollection.Count == 0 && WillLoadDeviceDLL() == true)
            {
                InstallLogWriter.Log.Error("Could not load specified device DLL.");
                Log.TraceOut();
                return false;
            }

            Log.TraceOut();
            return true;
        }

        // Some packages need to be specifically allowed to run over
        // USB-C on docks and monitors. Ensure that we only enable
        // DLLs for those platforms.
        public bool ForceInstallDLL(string dlldisplayname)
        {
            // True only for three DLL display names and only under one project name. Both install
            // paths then treat those entries as due for install even when their versions match.
            if (Configuration.ProjectName == "Kronos")
            {
                if (dlldisplayname == "Cleanup" || dlldisplayname == "Install Driver" || dlldisplayname == "Uninstall Driver")
                {
                    InstallLogWriter.Log.WriteLine("Force install the DLL");
                    return true;
                }
                else {
                    return false;
                }
            }
            else
            {
                return false;
            }

        }
        /*To change the error message according to platform(Adicora-A OS)
         */
        public bool ChangeErrorMessage(string dlldisplayname)
        {
            // True only for one display name under one project name. Callers use it to replace
            // that entry's status with a camera-specific message when the device is not connected
            // or the version is unchanged.
            if(Configuration.ProjectName == "Hughes")
            {
                if(dlldisplayname == "HP Display IR Camera")
                {
                    InstallLogWriter.Log.WriteLine("Change the error message");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /*
         Hughes not support SortUSBAndSetChassisType, Adicora-A bug 1696727
         */
        public bool SupportSortUSBAndSetChassisType()
        {
            // Each listed project name returns false and every other value falls to the default,
            // which returns true; a null project name also reaches the default.
            switch (Configuration.ProjectName)
            {
                case "Hughes":
                    InstallLogWriter.Log.WriteLine("Hughes not support SortUSBAndSetChassisType()");
                    return false;
                case "Adicora-A":
                    InstallLogWriter.Log.WriteLine("Adicora-A does not support SortUSBAndSetChassisType()");
                    return false;
                case "Adicora-D":
                    InstallLogWriter.Log.WriteLine("Adicora-D does not support SortUSBAndSetChassisType()");
                    return false;
                case "Hook2":
                    InstallLogWriter.Log.WriteLine("Hook2 does not support SortUSBAndSetChassisType()");
                    return false;
                case "HP Thunderbolt Dock G4":
                    InstallLogWriter.Log.WriteLine("HP Thunderbolt Dock G4 does not support SortUSBAndSetChassisType()");
                    return false;
                default:
                    InstallLogWriter.Log.WriteLine("SortUSBAndSetChassisType() will be executed");
                    return true;
            }
        }

        /*
        * Keep the system from entering sleep state during firmware update.
        */        
        public bool AvoidEnteringSleepState()
        {
            // Both branches return true, so Install always asks Windows to stay awake. The project
            // check only adds an install-log line.
            if (Configuration.ProjectName == "Kronos")
            {
                InstallLogWriter.Log.WriteLine("Avoid System entering sleep state during firmware update");
                Log.Information("Avoid System entering sleep state during firmware update");
                return true;
            }
            else
            {
                Log.Information("Default scenario, avoid System entering sleep state during firmware update");
                return true;
            }
        }

        /*
        * HSD 1506432 - Loading sequence is a little wrong
        * HSD 1604800 - [Z40cG3] Firmware Installer failed
        * 
        * To avoid hiding Installed Package Version issue. Ensure that we are checking  for Monitor & Doc OS
        */
        public bool ShowInstalledPackageVersion()
        {
            // Two package names return false. Callers then neither read nor write the device
            // package version and instead decide staleness from the individual firmware entries.
            switch (Configuration.PackageName)
            {
                case "HP Z40c G3 WUHD Curved Display":
                    InstallLogWriter.Log.WriteLine("Hiding Installed Package Version from UI");
                    return false;

                case "HP 4K USB-C Multiport Hub":
                    InstallLogWriter.Log.WriteLine("Hiding Installed Package Version from UI");
                    return false;

                default:
                    InstallLogWriter.Log.WriteLine("Will show Installed Package Version in UI");
                    return true;
            }
        }

        /*
        *  1. Flashing Monitor & Doc FW tool is getting terminated HSD 1506433
        *  2. HP Z40c G3 WUHD Curved Display is failing to get tied to employee_winpack,partner_winpack.
        */
        public bool WillLoadDeviceDLL()
        {
            // For one package name no device DLL is loaded. Every step that needs
            // DeviceCollection[0] is then skipped because the collection stays empty.
            switch (Configuration.PackageName)
            {
                case "HP Z40c G3 WUHD Curved Display":
                    InstallLogWriter.Log.WriteLine("Will not load device DLL");
                    return false;
                default:
                    InstallLogWriter.Log.WriteLine("Will load Device DLL");
                    return true;
            }
        }

        /// <summary>
        /// Asks the first device DLL whether this package may be applied. It returns false only for
        /// the two error codes, leaving CanClose true so the user can leave. Every other outcome
        /// clears CanClose and returns true.
        /// </summary>
        public bool CheckUpdateCapacity()
        {
            Status = Strings.Status_DetectingDevice;

            // The result of LoadDeviceDLL is ignored. With no device, or with a softpaq-type
            // package, the capacity check is skipped entirely.
            LoadDeviceDLL();
            Log.TraceIn();
            CanClose = true;
            if ((DeviceCollection.Count != 0) && (Configuration.PackageType != ConfigReader.TYPE.TYPE_WINUPATE_SOFTPAQEXE))
            {
                Version sPackageUpdateVersion = new Version();
                DeviceCollection[0].CheckUpdateCapacity(ref sPackageUpdateVersion);

                // Both fields must match. A device reporting 1.102 lands in the wrong-package
                // branch, while 1.0 or 2.101 pass the check.
                if (sPackageUpdateVersion.Major == 1 && sPackageUpdateVersion.Minor == (UInt16)UpdateCapacityExitCode.ERROR_BIOS_VERSION_TOO_OLD)
                {
                    Status = "Warning! The BIOS version in your platform is not up to date. Please update BIOS first.";
                    Log.TraceOut();
                    return false;
                }
                else if (sPackageUpdateVersion.Major == 1 && sPackageUpdateVersion.Minor == (UInt16)UpdateCapacityExitCode.ERROR_WRONG_PACKAGE)
                {
                    Status = Strings.Status_NotSupported;
                    Log.TraceOut();
                    return false;
                }
            }
            CanClose = false;
            Log.TraceOut();
            return true;
        }

        // Read peripheral information.
        // This also checks to see if the peripheral is connected.
        // Load settings and package version
        public bool CheckForDevice()
        {
            // Returns true as soon as any configured device DLL's VID/PID pair is reported
            // connected, with 30 passed to the connection check. Before returning it moves
            // WinRegistryWithSerial to that device's serial subkey and records the package version
            // and MAC address.
            Log.TraceIn();

            // for those device can connect to different port, we need filter all the devices with the vid/pid first
            foreach (DeviceDll device in Configuration.DeviceDlls)
            {
                if (DeviceConnection.IsUSBDeviceConnected(device.DeviceVID, device.DevicePID, 30))
                {
                    Log.TraceOut();

                    // Register the device except HDMI package which does not support device connection
                    this.WinRegistryWithSerial.SwitchToSubKey(device.DeviceSerialNumber);
                    this.WinRegistryWithSerial.AvailablePackageVersion = Configuration.PackageVersion.ToString();
                    this.WinRegistryWithSerial.MACAddress = device.DeviceMACAddress;

                    return true;
                }
            }

            // If the first scan finds nothing, the status switches to detecting and the same scan
            // runs a second time before the method gives up.
            Status = Strings.Status_DetectingDevice;
            CanClose = true;
            bool supportedDevicenotfound = false;

            foreach (DeviceDll device in Configuration.DeviceDlls)
            {
                if (DeviceConnection.IsUSBDeviceConnected(device.DeviceVID, device.DevicePID, 30))
                {
                    Log.TraceOut();

                    // Register the device except HDMI package which does not support device connection
                    this.WinRegistryWithSerial.SwitchToSubKey(device.DeviceSerialNumber);
                    this.WinRegistryWithSerial.AvailablePackageVersion = Configuration.PackageVersion.ToString();
                    this.WinRegistryWithSerial.MACAddress = device.DeviceMACAddress;

                    return true;
                }
            }
            // The local flag is never set in this method, so this branch depends only on whether
            // the configuration lists any VID. With none listed, the method falls through and
            // returns true.
            if (!supportedDevicenotfound && Configuration.DeviceVID.Count > 0)
            {
                Status = Strings.Status_DeviceNotDetected;
                Log.TraceOut();
                return false;
            }
            
            // Reaching this point means no device was required, so CanClose is cleared again.
            CanClose = false;
            Log.TraceOut();
            return true;
        }

        // Load all firmware DLLs specified by the package
        public bool LoadFirmwareDLLs()
        {
            // Loads firmware DLLs only while DisplayList is empty. Later calls skip straight to
            // the stage-option visibility check, which is recomputed each time but never set back
            // to hidden here.
            Log.TraceIn();
            if (DisplayList.Count == 0)
            {
                // CanOffline starts true here and is then replaced by whether the loader found any
                // firmware that supports staging.
                CanOffline = true;
                Status = Strings.Status_Loading;
                if (Configuration == null)
                {
                    InstallLogWriter.Log.Error("Configuration not loaded");
                    Log.TraceOut();
                    return false;
                }

                InstallLogWriter.Log.WriteLine("Loading firmwares DLLs...");
                Loader l = new Loader();
                // Loading is all or nothing: one DLL that fails to load fails the whole call and
                // leaves DisplayList empty.
                if (!l.LoadFirmwareCollection(Configuration.FirmwareDlls))
                {
                    InstallLogWriter.Log.Error("One of the firmware DLLs specified could not be loaded");
                    Log.TraceOut();
                    return false;
                }
                CanOffline = l.haveStage;
                // An empty collection is also a failure, so a successful return always leaves at
                // least one entry in DisplayList.
                if (l.FirmwareCollection.Count == 0)
                {
                    InstallLogWriter.Log.Error("No firmware found");
                    Log.TraceOut();
                    return false;
                }
                InstallLogWriter.Log.WriteLine(String.Format("Loaded {0} firmwares", l.FirmwareCollection.Count));

                foreach (IFirmware f in l.FirmwareCollection)
                {
                    Log.Verbose("Adding firmware from collection to display list.");
                    DisplayList.Add(new FirmwareDisplay(f));
                }

                // Device DLLs are loaded here too, and their result is ignored. A package can
                // therefore continue with firmware entries but no device.
                LoadDeviceDLL();
            }

            

            // The stage option appears only when staging is supported and not hidden, and neither
            // platform detection nor allowed-update mode chooses the method automatically.
            if (Configuration.HideStageOption == false && CanOffline == true && Configuration.DetectPlatformForUpdateMode == false && Configuration.AllowedFirmwareUpdateMode == false )
            {
                CanOfflineVisible = Visibility.Visible;
            }
            Log.TraceOut();
            return true;
        }

        // Read firmware information.
        // Then determines if we can install all and if anything is out of date.
        public void CheckFirmware(Boolean IsautoLaunchAfterShutdownUpdate = false)
        {
            // Packaged info is read first. The package-version check then runs before installed
            // info because the installed-info loop reads PackageVersionOutOfDate.
            Log.TraceIn();

            Status = Strings.Status_ReadingPackaged;
            InstallLogWriter.Log.WriteLine("Reading packaged firmwares...");
            foreach (FirmwareDisplay d in DisplayList)
            {
                d.ReadPackagedFirmwareInfo();
            }

            Status = Strings.Status_ReadingInstalled;
            InstallLogWriter.Log.WriteLine("Reading installed firmwares...");
            // On the per-firmware fallback branch, CheckPackageFirmware sees each entry's
            // OutOfDate result and status as left by any earlier read, not by the reads below.
            CheckPackageFirmware(false);
            foreach (FirmwareDisplay d in DisplayList)
            {
                d.ReadInstalledFirmwareInfo();
                // When the one camera entry reports device-not-connected, its status is replaced
                // by the camera-specific message.
                if (d.InstalledFirmwareInfo.Result == IXVEVO.HPFI_RESULT.HPFI_E_DEVICE_NOT_CONNECTED && ChangeErrorMessage(d.DisplayName))
                {
                    d.Status = Strings.Status_WebcamNotRaised;
                }
                // A same-version entry is labelled by the whole package's state. With package 2.0
                // against installed 1.9, an unchanged firmware still shows out of date, and
                // DoInstall then installs it because its status equals OutOfDate.
                if(d.InstalledFirmwareInfo.Result == IXVEVO.HPFI_RESULT.HPFI_E_SAME_VERSION)
                {
                    if (ChangeErrorMessage(d.DisplayName))
                    {
                        d.Status = Strings.Status_WebcamNotRaised;
                    }
                    else
                    {
                        d.Status = PackageVersionOutOfDate ? Strings.OutOfDate : Strings.UpToDate;
                    }
                }
                InstallLogWriter.Log.WriteLine(String.Format("{0}:", d.Name));
                InstallLogWriter.Log.WriteLine(String.Format("  New Version: {0}:", d.PackagedVersion));
                InstallLogWriter.Log.WriteLine(String.Format("  Current Version: {0}", d.InstalledVersion));
                InstallLogWriter.Log.WriteLine(String.Format("  Status: {0}", d.Status));
                // The version log receives exactly one name:version line per firmware entry.
                CheckVersionLogWriter.Log.WriteLine(String.Format("{0}:{1}", d.Name, d.InstalledVersion));
            }
            // Runs only after every entry's installed info is read, because it compares installed
            // and packaged versions across the whole list.
            DetermineInstallState(IsautoLaunchAfterShutdownUpdate);
            // CanClose becomes true at the end of every check, whatever state was found.
            CanClose = true;
            Log.TraceOut();
        }

        /// <summary>
        /// The string is parsed as an integer and sent as the Major part of a Version, so "3"
        /// becomes 3.0. A non-numeric string throws FormatException, and a negative number makes
        /// the Version constructor throw. When the write is skipped for a softpaq package or a
        /// missing device, the method returns true.
        /// </summary>
        public bool SetPowerSensitivity(String powersensitivity)
        {
            Version v = new Version(Convert.ToInt32(powersensitivity), 0);
            InstallLogWriter.Log.WriteLine("Writing power sensitivity...");
            if (Configuration.PackageType != ConfigReader.TYPE.TYPE_WINUPATE_SOFTPAQEXE && DeviceCollection.Count != 0 && !DeviceCollection[0].SetPowerSensitivity(v))
            {
                InstallLogWriter.Log.Error("Error writing power sensitivity to device.");
                return false;
            }

            return true;
        }

        // This is the entry point for check package version version on the monitor
        public void SetAndVerifyPackageVersion(bool logcheck)
        {
            // Runs only when package versions are allowed, shown and not softpaq. The configured
            // version is written only when every firmware's installed version equals its packaged
            // version. It is then read back, and logcheck decides whether the read-back goes to
            // the version log.
            if (this.Configuration.SetPackageAllowed && this.ShowInstalledPackageVersion() && Configuration.PackageType != ConfigReader.TYPE.TYPE_WINUPATE_SOFTPAQEXE)
            {
                if (AllSameVersion)
                {
                    // Set the package version 
                    InstallLogWriter.Log.WriteLine("Writing package version...");
                    // With no device the condition is false, so the else branch still updates the
                    // label to the configured version.
                    if (DeviceCollection.Count != 0 && !DeviceCollection[0].SetPackageVersion(this.Configuration.PackageVersion))
                    {
                        InstallLogWriter.Log.Error("Error writing package version to device.");
                    }
                    else
                    {
                        InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, this.Configuration.PackageVersion.ToString());
                    }
                }

                // Verify the package version                
                string veriFileVersion = "N/A";
                Version v = new Version();
                if (DeviceCollection.Count != 0 && DeviceCollection[0].GetPackageVersion(ref v))
                {
                    veriFileVersion = v.ToString();
                }

                if (logcheck)
                {
                    CheckVersionLogWriter.Log.WriteLine(String.Format("Package Version:{0}", veriFileVersion));
                }
            }
        }

        // Add installed package version to registry
        public void AddVersionInfo()
        {
            // Every configured device DLL whose VID/PID is connected gets its serial subkey
            // updated. The installed version is always read from DeviceCollection[0], so each
            // connected entry records that same value.
            foreach (DeviceDll device in Configuration.DeviceDlls)
            {
                if (DeviceConnection.IsUSBDeviceConnected(device.DeviceVID, device.DevicePID, 30))
                {
                    Log.TraceOut();

                    // Register the device except HDMI package which does not support device connection
                    this.WinRegistryWithSerial.SwitchToSubKey(device.DeviceSerialNumber);
                    this.WinRegistryWithSerial.AvailablePackageVersion = Configuration.PackageVersion.ToString();
                    if (DeviceCollection.Count != 0)
                    {
                        Version v = new Version();
                        if (DeviceCollection[0].GetPackageVersion(ref v))
                        {
                            string sPackageVersion = v.ToString();
                            this.WinRegistryWithSerial.InstalledPackageVersion = sPackageVersion;
                            InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, sPackageVersion);
                        }
                    }

                    this.WinRegistryWithSerial.MACAddress = device.DeviceMACAddress;
                    // LastChecked is stamped on each connected entry's subkey even when the
                    // version read fails.
                    this.WinRegistryWithSerial.LastChecked = DateTime.Now;
                }
            }
        }

        // Check the installed package version against the new package version.
        public void CheckPackageFirmware(bool displayNotConnected = false)
        {
            // Decides PackageVersionOutOfDate in one of two ways: by comparing the device's
            // package version with the configured one, or, when package versions are hidden or the
            // package is softpaq, by asking whether any installable firmware is out of date.
            Log.TraceIn();

            // Reset first so that a true value from an earlier check cannot survive a device that
            // now matches.
            PackageVersionOutOfDate = false;

            if (this.ShowInstalledPackageVersion() && Configuration.PackageType != ConfigReader.TYPE.TYPE_WINUPATE_SOFTPAQEXE)
            {                
                 // Check the package version                
                InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion,Strings.Status_Reading);
                if (DeviceCollection.Count != 0)
                {
                    Version v = new Version();
                    if (DeviceCollection[0].GetPackageVersion(ref v))
                    {
                        string sPackageVersion = v.ToString();
                        InstallLogWriter.Log.WriteLine("Installed package version: {0}", sPackageVersion);
                        InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, sPackageVersion);
                        this.WinRegistryWithSerial.InstalledPackageVersion = sPackageVersion;

                        // With configured 2.1 and device 2.0 the package is out of date. With
                        // Force set, a device at 2.2 also counts as out of date because any
                        // difference counts, while an exact 2.1 never does.
                        if (Configuration.PackageVersion > v || ((Force == true) && (Configuration.PackageVersion !=v)))
                        {
                            PackageVersionOutOfDate = true;
                        }
                    }
                    else
                    {
                        InstallLogWriter.Log.WriteLine("Could not retrieve package version from device. Assuming not connected or invalid device.");
                        InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, Strings.NotApplicable);
                    }
                }
                else
                {
                    InstallLogWriter.Log.Error("No working device DLL");
                    InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, Strings.NotApplicable);
                }
            }
            else
            {
                foreach (FirmwareDisplay d in DisplayList)
                {
                    if (d.CanInstall() == true)
                    {
                        // The status comparison also counts entries that CheckFirmware labelled
                        // out of date from the package state.
                        if (d.OutOfDate() == true || d.Status == Strings.OutOfDate)
                        {
                            PackageVersionOutOfDate = true;
                        }
                    }
                }
            }
            this.WinRegistryWithSerial.LastChecked = DateTime.Now;

            // Only the caller's flag replaces the status here; CheckFirmware passes false, so its
            // status is left alone.
            if (displayNotConnected == true)
            {
                Status = Strings.Status_NotConnected;
            }

            Log.TraceOut();
        }

        // Install all that is out of date.
        public bool Install(bool fromTrigger = false)
		{
            // Wraps DoInstall in a keep-awake request. fromTrigger adds retry bookkeeping in the
            // package registry for scheduled runs.
            if(AvoidEnteringSleepState() == true)
            {
                // Don't let the system enter sleep state while install
                SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
            }

            bool result = DoInstall();

            if (AvoidEnteringSleepState() == true)
            {
                // Restore execution state
                SetThreadExecutionState(ES_CONTINUOUS);
            }

            // Triggered runs remove the package from on-demand runs after a success when
            // disable-on-success is set, or after enough consecutive failures when disable-on-fail
            // is set. A success also resets the stored failure count.
            if (fromTrigger)
			{
				bool bRemove = false;
				int nCount = this.WinRegistry.FlashAttemptCount;

				if (result)
				{
					bRemove = this.WinRegistry.FlashDisableOnSuccess;
					if (nCount > 0)
						this.WinRegistry.FlashAttemptCount = 0;
				}
				else if (this.WinRegistry.FlashDisableOnFail)
				{
					int max = this.WinRegistry.FlashAttemptMax;
					// For example, a stored max of 3 is clamped to 2. A stored count of 1 becomes
					// 2 after this failure, and 2 >= 2 removes the package. A negative stored
					// count restarts from 0.
					if (max < 0 || max > FLASH_ATTEMPT_MAX_DEFAULT)
						max = FLASH_ATTEMPT_MAX_DEFAULT;
					if (nCount < 0)
						nCount = 0;
					this.WinRegistry.FlashAttemptCount = nCount = nCount + 1;
					bRemove = nCount >= max;
				}

				if (bRemove)
				{
					// The package name is the key used both here and in SetUpdateShutDown's
					// SetupSchedulerTask call.
					OnDemand.Remove(this.Configuration.PackageName);
				}
			}
			return result;
		}

        //Shutdown update
        private bool DoInstall()
		{
			// Counts what will be installed, sets chassis types, installs serially or in parallel,
			// writes the package version if everything succeeded, may reset the device, and picks
			// the final status. PostponeCount is zeroed first, even when there turns out to be
			// nothing to install.
			Log.TraceIn();
			this.WinRegistry.PostponeCount = 0;

			if (CanInstallAll == false)
            {
                InstallLogWriter.Log.WriteLine("Nothing to install.");
                Log.TraceOut();
                return false;
            }

            // The force and offline values are nullable bindings; null counts as false.
            bool forceAll = Force != null ? (bool)Force : false;
            bool updoffline = bUpdateOffline != null ? (bool)bUpdateOffline : false;
            if (forceAll)
            {
                InstallLogWriter.Log.WriteLine("Force set, will install all that can be installed, regardless of version.");
            }

            // Decide the chassis type. Display = 1,Non-Display = 0;
            // For the device without official Microsoft spec support, reference to case type to set chassis type
            int totalcount = 0;
            // Uses the same eligibility test as the per-firmware overload, so totalcount equals
            // the number of entries that will be installed or staged.
            foreach (FirmwareDisplay d in DisplayList)
            {
                bool ForceInstall = ForceInstallDLL(d.DisplayName);
                if (d.CanInstall() == true)
                {
                    if (d.OutOfDate() == true || forceAll == true ||d.Status == Strings.OutOfDate || ForceInstall)
                    {
                        totalcount = totalcount + 1;
                    }
                }
            }

            InstallLogWriter.Log.WriteLine(String.Format("Total number of firmware to install: {0}", totalcount));
            // Chassis types are written before any firmware install, and totalcount decides
            // whether every device or only the shallowest one gets the display value.
            if (SupportSortUSBAndSetChassisType())
            {
                SortUSBAndSetChassisType(totalcount);
            }
            anyInstallFailed = false;
            int currentInstallCount = 0;
            // The parallel branch passes no totalCount, so the default 0 suppresses the "n of m"
            // status. WaitAll makes sure every task has finished before anyInstallFailed is read
            // below.
            if (Configuration.IsParallelUpdates)
            {
                Task.WaitAll(DisplayList.Select(fd => Task.Run(() => DoInstall(fd, forceAll, updoffline, ref currentInstallCount))).ToArray());
            }
            else
            {
                foreach (FirmwareDisplay d in DisplayList)
                    DoInstall(d, forceAll, updoffline, ref currentInstallCount, totalcount);
            }

            bool update_package_version = false;

            // The package version is considered only when a device DLL exists and no entry failed.
            if (DeviceCollection.Count != 0 && !anyInstallFailed)
            {
                // Make sure any KitchenSink firmware got to go through and has been updated
                foreach (FirmwareDisplay d in DisplayList)
                {
                    // An entry that cannot be installed blocks the package-version write unless it
                    // is optional and reported device-not-connected.
                    if (d.CanInstall() == false)
                    {
                        if (d.Optional && d.InstalledFirmwareInfo.Result == IXVEVO.HPFI_RESULT.HPFI_E_DEVICE_NOT_CONNECTED)
                        {
                            InstallLogWriter.Log.WriteLine("Not considering {0} a failure because it is optional and showed device not connected.", d.Name);
                        }
                        else
                        {
                            InstallLogWriter.Log.WriteLine("Failed to install {0}. Will not write package version", d.Name);
                            // A true value here means the package version is not written.
                            update_package_version = true;
                        }
                    }
                }

                // Update the package version
                if (update_package_version == false)
                {
                    // The version write is skipped when offline staging is selected, when package
                    // versions are hidden or not allowed, and for softpaq packages.
                    if (this.Configuration.SetPackageAllowed && !updoffline && this.ShowInstalledPackageVersion() && Configuration.PackageType != ConfigReader.TYPE.TYPE_WINUPATE_SOFTPAQEXE)
                    {
                        InstallLogWriter.Log.WriteLine("Writing package version...");
                        if (DeviceCollection.Count != 0 && !DeviceCollection[0].SetPackageVersion(this.Configuration.PackageVersion))
                        {
                            InstallLogWriter.Log.Error("Error writing package version to device.");
                        }
                        else
                        {
                            InstallLogWriter.Log.WriteLine("Installed package version: {0}", this.Configuration.PackageVersion);
                        }
                    }

                    // The version is read back from the device so the label shows what the device
                    // actually reports.
                    if (DeviceCollection.Count != 0 && this.ShowInstalledPackageVersion() && Configuration.PackageType != ConfigReader.TYPE.TYPE_WINUPATE_SOFTPAQEXE)
                    {
                        Version v = new Version();
                        if (DeviceCollection[0].GetPackageVersion(ref v))
                        {
                            string sPackageVersion = v.ToString();
                            InstallLogWriter.Log.WriteLine("Installed package version: {0}", sPackageVersion);
                            InstalledPackageVersion = string.Format(Strings.Label_ExistingPackageVersion, sPackageVersion);
                        }
                    }
                }
                else
                {
                    InstallLogWriter.Log.WriteLine("Some firmware could not be installed, will not write new package version");
                }

            }
            else
            {
                InstallLogWriter.Log.WriteLine("Some firmware could not be installed, will not write new package version");
            }

            // LastInstalled is stamped even after a failed install. Both event-log readers compare
            // wake events against this time.
            this.WinRegistryWithSerial.LastInstalled = DateTime.Now;

            if (anyInstallFailed)
            {
                Status = Strings.Status_InstallFailed;
                StatusColor = Brushes.Red;
                InstallLogWriter.Log.WriteLine("Install Failed. One or more firmware packages failed to install.");
                Log.TraceOut();
                return false;
            }
            
            // A reset is considered only when something was installed, a device exists and the
            // package is not softpaq.
            if ((DeviceCollection.Count != 0) && (Configuration.PackageType != ConfigReader.TYPE.TYPE_WINUPATE_SOFTPAQEXE) && totalcount !=0 )
            {
                if (Configuration.ResetAllowed == true)
                {
                    // When the configured PIDs include one of the three constants, no reset is
                    // sent and only a log line is written.
                    if (Configuration.DevicePID.Contains(FLW_PID) || Configuration.DevicePID.Contains(HDX_PID) || Configuration.DevicePID.Contains(ABB_PID))
                    {
                        InstallLogWriter.Log.WriteLine("Device is HENDRIXX / FLEETWOOD / ABBA");
                    }
                    else
                    {
                        InstallLogWriter.Log.WriteLine("Status_Restarting");
                        Status = Strings.Status_Restarting;
                        // A failed reset still returns true because the firmware did install; the
                        // status turns red and asks the user to reconnect the peripheral.
                        if (!DeviceCollection[0].Reset())
                        {
                            InstallLogWriter.Log.WriteLine("Unable to reset device. Power cycle may be needed for firmware changes to go into effect.");
                            Status = Strings.Status_InstallCompleteReconnectPeripheral;
                            StatusColor = Brushes.Red;
                            Log.TraceOut();
                            return true;
                        }
                        InstallLogWriter.Log.WriteLine("Device signaled to power cycle.");
                    }
                }
            }

            InstallLogWriter.Log.WriteLine("Install SUCCESS");

            // The final status is install-complete, or a red shutdown-update reminder when an
            // entry was staged in a branch that sets remainUserToShutDownUpdate.
            if (!remainUserToShutDownUpdate)
            {
                Status = Strings.Status_InstallComplete;
            }
            else
		    {
			    Status = Strings.Status_Install_Shutdown_Update;
                StatusColor = Brushes.Red;
            }

            Log.TraceOut();
            return true;
        }

        /// <summary>
        /// Installs or stages one entry, using the same eligibility as the count. The rules apply
        /// in order: one project always stages; factory mode installs; platform detection installs
        /// on systems with a battery; allowed-update mode stages entries marked ShutdownUpdate;
        /// otherwise the entry stages when offline is chosen or it is marked ShutdownUpdate.
        /// </summary>
        private void DoInstall(FirmwareDisplay d, bool forceAll, bool updoffline, ref int currentInstallCount, int totalCount = 0)
        {
            bool ForceInstall = ForceInstallDLL(d.DisplayName);
            if (d.CanInstall() == true)
            {
                if (d.OutOfDate() == true || forceAll == true ||d.Status == Strings.OutOfDate || ForceInstall)
                {
                    if (totalCount > 0)
                    {
                        // The prefix increment runs before formatting, so the first entry shows 1
                        // of n. The count is shared through ref across every call in one DoInstall
                        // run.
                        Status = string.Format(Strings.Status_InstallingCount, ++currentInstallCount, totalCount);
                    }

                    InstallLogWriter.Log.WriteLine(String.Format("Installing {0}...", d.Name));

				if (Configuration.ProjectName == "Possum")
				{
					d.Stage(forceAll);

					remainUserToShutDownUpdate = true;
				}
                    else if (bfactoryModeInstall)
                    {
                        d.Install(forceAll);
                    }
                    else if (Configuration.DetectPlatformForUpdateMode == true && IsNoBatteryOnSystem() == false)
                    {
                        d.Install(forceAll);
                    }
                    else if (Configuration.AllowedFirmwareUpdateMode == true)
                    {
                        if (d.ShutdownUpdate)
                        {
                            d.Stage(forceAll);
                            remainUserToShutDownUpdate = true;  
                        }
                        else
                            d.Install(forceAll);
                    }
                    else
                    {
                        if (updoffline == true || d.ShutdownUpdate == true)
                        {
                            d.Stage(forceAll);
                        }
                        else
                        {
                            d.Install(forceAll);
                        }
                    }

                    // After the attempt, the camera entry's not-connected result gets the
                    // camera-specific status, overriding whatever the DLL set.
                    if (ChangeErrorMessage(d.DisplayName) && d.InstallResultFirmwareInfo.Result == IXVEVO.HPFI_RESULT.HPFI_E_DEVICE_NOT_CONNECTED)
                    {
                        d.Status = Strings.Status_WebcamNotRaised;
                    }

                    // Staged and installed entries are judged alike by InstallResultFirmwareInfo.
                    // Any result other than the two success codes fails the whole run.
                    if (d.InstallResultFirmwareInfo.Result != IXVEVO.HPFI_RESULT.HPFI_SUCCESS && d.InstallResultFirmwareInfo.Result != IXVEVO.HPFI_RESULT.HPFI_SUCCESS_REBOOT)
                    {
                        anyInstallFailed = true;
                    }

                    InstallLogWriter.Log.WriteLine(String.Format("  Status: {0}", d.Status));
                    InstallLogWriter.Log.WriteLine(String.Format("  Installed Version: {0}",d.InstallResultFirmwareInfo.Version));
                }
            }
        }

        // Determines install state and CanInstallAll.
        public void DetermineInstallState(Boolean IsautoLaunchAfterShutdownUpdate = false)
        {
            // Walks DisplayList once. Entries list [optional and not installable, installable]
            // gives CanInstallAll true. [installable, required and not installable] gives false
            // and stops the loop, so later entries are never checked for version or out-of-date
            // state.
            Log.TraceIn();

            foreach (FirmwareDisplay d in DisplayList)
            {
                if (!d.InstalledVersion.Equals(d.PackagedVersion))
                {
                    // AllSameVersion is only ever lowered here; it starts true from its field
                    // initializer.
                    AllSameVersion = false;
                }

                if (d.CanInstall() == true)
                {
                    Log.Verbose("{0} can be installed, force install possible", d.InstalledFirmwareInfo.Name);
                    CanInstallAll = true;
                }
                else
                {
                    if (d.Optional == false)
                    {
                        CanInstallAll = false;
                        // After the break, the remaining entries are skipped for both the
                        // AllSameVersion and AnyOutOfDate checks.
                        break; //No need to check more.
                    }
                }

                if (d.OutOfDate())
                {
                    Log.Verbose("{0} is out of date, install possible", d.InstalledFirmwareInfo.Name);
                    AnyOutOfDate = true;
                }
                
            }

            if (CanInstallAll == false)
            {
                Status = Strings.Status_NoFirmware;
            }
		    else if (AnyOutOfDate)
            {
				// After an automatic relaunch with the shutdown-update bit still set, firmware
				// that is still out of date means the staged update did not take effect.
				if (IsautoLaunchAfterShutdownUpdate && (WinRegistry.UpdateFirmwareAutoShutdown & WinRegistry.SHUTDOWN_UPDATE_BIT) == WinRegistry.SHUTDOWN_UPDATE_BIT)
				{
					Status = Strings.Status_InstallFailed;
					StatusColor = Brushes.Red;
				}
                else
                    ShowApproximateTime();
            }
            else
            {
                //If shutdown update complete restore back to idle state.
                if (IsautoLaunchAfterShutdownUpdate && (WinRegistry.UpdateFirmwareAutoShutdown & WinRegistry.SHUTDOWN_UPDATE_BIT) == WinRegistry.SHUTDOWN_UPDATE_BIT)
                {
                    // The same relaunch with nothing left out of date means the staged update
                    // completed.
                    Status = Strings.Status_InstallComplete;
                }
                else if (!Configuration.ForceAllowed)
                    Status = Strings.Status_DeviceIsUpToDate;
                else
                    Status = Strings.Status_NoOutOfDate;
                // Only the up-to-date path writes and verifies the package version, without
                // logging the read-back.
                SetAndVerifyPackageVersion(false);
                InstallLogWriter.Log.WriteLine("Nothing is out of date.");
            }
            Log.TraceOut();
        }

        public void ShowApproximateTime()
        {
            // The singular string is chosen only when the configured minutes text is exactly "1".
            Status = String.Format(ConfigReader.InstallTimeMinutes == "1" ? Strings.Status_ApproxTimeOne : Strings.Status_ApproxTime, ConfigReader.InstallTimeMinutes);
        }

        // New approach for Cypress firmware update
        //Cypress FW updation using HPFW Installer
        public string ExecuteProcess(string arguments, string errorMessage)
        {
            // Runs the bundled update tool under configDirectory with no window and returns its
            // whole standard output, or an empty string if starting or reading fails.
            // IsHookFM0Workaround fills configDirectory first when it is empty.
            string result = "";
            Process process = new Process();
            process.StartInfo.WorkingDirectory = configDirectory + "\\Firmware\\Cypress\\Dependency";
            process.StartInfo.FileName = configDirectory + "\\Firmware\\Cypress\\Dependency\\ezpd_dockupdatefw.exe";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.Arguments = arguments;

            try
            {
                process.Start();
                // Standard output is read to the end before WaitForExit, so a full redirected pipe
                // cannot leave the child blocked while this thread waits.
                result = process.StandardOutput.ReadToEnd();
                Log.Verbose(result);
                process.WaitForExit();
            }
            catch (Exception e)
            {
                Log.Error(errorMessage);
                LogException(e);
            }
            finally
            {
                process.Dispose();
            }

            return result;

        }

        // New approach for Cypress firmware update
        //Cypress FW updation using HPFW Installer
        public bool IsHookFM0Workaround()
        {
            // Returns true only when the project name matches and the tool's version query output
            // contains one specific version string. Any other output, including an empty string
            // from a failed run, returns false.
            if (string.IsNullOrEmpty(configDirectory))
            {
                try
                {
                    string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                    string uri = new Uri(codeBase).LocalPath;
                    this.configDirectory = Path.GetDirectoryName(uri);
                }
                catch (Exception e)
                {
                    Log.Error("Caught exception getting path of EXE. Will use relative path to executing assembly.");
                    LogException(e);
                    // Don't worry, just use the current path.
                }
            }

            if (this.Configuration.ProjectName == "Hook")
            {
                InstallLogWriter.Log.WriteLine("Hook dock identified.");
            }
            else
            {
                InstallLogWriter.Log.WriteLine("Hook FM0 workaround is not needed because the peripheral to be updated is not Hook.");
                return false;
            }

            // Find existing Hook FM0 version
            Log.Verbose("RUNNING VERSION CHECK");
            string args = "-vid 03F0 -pid 0667 -v -l v";
            string errorMessage = "Error running ezpd_dockupdatefw.exe to find version of FM0 on Hook";

            string result = this.ExecuteProcess(args, errorMessage);
            // A substring match on the raw tool output; the "WinUSB device not found" check below
            // only adds a log line.
            if (result.Contains("3.13.15"))
            {
                return true;
            }
            else
            {
                if (result.Contains("WinUSB device not found"))
                {
                    Log.Error("WinUSB device not detected by ezpd_dockupdatefw.exe");
                }
                return false;
            }
        }

        // Workaround to handle the new FM code signing, the new logic will be no reboot issue.
        // Cypress FW updation using HPFW Installer
        public void StartHookFM0Workaround()
        {
            // Runs two tool updates with different images, rescans devices, then polls up to 48
            // times with 5-second sleeps for the HID endpoint, and finally waits 30 seconds. The
            // calling thread stays blocked for the whole sequence, at least 30 seconds.
            Log.Verbose("Starting Hook FM0 Workaround");

            Status = Strings.Status_EstimatingTime;

            // The placeholder entry keeps DisplayList non-empty during the workaround, so
            // LoadFirmwareDLLs skips loading until the Clear at the end.
            DisplayList.Add(new FirmwareDisplay(null));

            // Part One: Updating FM0 with test key'
            Log.Verbose("RUNNING PACKAGE 66");
            string args = @"-i hp_hook_secure_public_key_update.bin -vid 03F0 -pid 0667 -rescan 5 -t 240000 -ct 15000";
            string errorMessage = @"Error running ezpd_dockupdatefw.exe with test signed FM0 image";

            this.ExecuteProcess(args, errorMessage);
            string idVendorId = "03F0";
            string idProductId = "0667";

            // 240 is passed to the connection check. The result is only logged and does not stop
            // the second update.
            if (DeviceConnection.IsUSBDeviceConnected(idVendorId, idProductId, 240))
            {
                Log.Verbose("Hook connected after device reset during fw update or update failed so device reset was not issued");
            }
            else
            {
                Log.Verbose("Hook not connected after device reset during fw update");
            }

            // Part 2 : Update FM0 with Cypress signing key
            Log.Verbose("RUNNING PACKAGE 68");
            args = @"-i hp_hook_secure_cy_sign_fm0_image0_1.bin -vid 03F0 -pid 0667 -rescan 5 -t 240000 -ct 15000";
            errorMessage = @"Error running ezpd_dockupdatefw.exe with production signed image";

            this.ExecuteProcess(args, errorMessage);
            Log.Verbose("Rescanning All Devices");
            DeviceManagerScan.RescanAllDevices();


            // Part 3 : Check Hook endpoint enumeration
            string USBQueryFormat = "SELECT * FROM Win32_PnPEntity where PnPDeviceId LIKE '%HID\\\\VID_{0}%' AND PnpDeviceId LIKE '%PID_{1}%' ";
            // The doubled backslash in the C# literal puts two backslashes into the query text,
            // which WQL reads as one literal backslash before VID_.
            string DeviceQuery = string.Format(USBQueryFormat, idVendorId, idProductId);

            // Stops at the first successful enumeration; after 48 failed tries the method still
            // continues to the delay.
            for (int counter = 0; counter < 48; counter++)
            {

                if (DeviceConnection.IsUSBDeviceConnected(DeviceQuery, 240))
                {
                    Log.Verbose("Rescan of devices was successful");
                    break;
                }
                else
                {
                    Thread.Sleep(5000);
                    Log.Verbose("HID endpoint on Hook not connected so rescanning all devices");
                    DeviceManagerScan.RescanAllDevices();
                }
            }

            Log.Verbose("Starting 30 second delay");
            Thread.Sleep(30000);

            Log.Verbose("Ending Hook FM0 Workaround");
            // Clear removes the placeholder along with anything else added meanwhile.
            DisplayList.Clear();
        }
        /// <summary>
        /// Chassis codes as reported in Win32_SystemEnclosure.ChassisTypes. Values 25 to 29 have no
        /// member here.
        /// </summary>
        public enum ChassisTypes : int
        {
            Other = 0x0001,
            Unknown = 0x0002,
            Desktop = 0x0003,
            LowProfileDesktop = 0x0004,
            PizzaBox = 0x0005,
            MiniTower = 0x0006,
            Tower = 0x0007,
            Portable = 0x0008,
            Laptop = 0x0009,
            Notebook = 0x00a,
            Handheld = 0x000b,
            DockingStation = 0x000c,
            AllInOne = 0x000d,
            SubNotebook = 0x000e,
            SpaceSaving = 0x000f,
            LunchBox = 0x0010,
            MainSystemChassis = 0x0011,
            ExpansionChassis = 0x0012,
            SubChassis = 0x0013,
            BusExpansionChassis = 0x0014,
            PeripheralChassis = 0x0015,
            StorageChassis = 0x0016,
            RackMountChassis = 0x0017,
            SealedCasePC = 0x0018,
            Tablet = 0x001E,
            Convertible = 0x001F,
            Detachable = 0x0020
        } 

        //Chassisx type detected call WMI API
        //Refer to https://msdn.microsoft.com/en-us/windows/hardware/drivers/bringup/about-surf-and-surf-report
        public ChassisTypes GetCurrentChassisType()
		{
			// Returns the first code in 1 to 24 or 30 to 32 from the enclosure instances, so a
			// list [35, 10] yields Notebook. If nothing qualifies, it returns Unknown.
			using (ManagementClass mc = new ManagementClass("Win32_SystemEnclosure"))
			using (ManagementObjectCollection instances = mc.GetInstances())
			foreach (ManagementObject mo in instances)
			using (mo)
			{
				foreach (UInt16 currentValue in (System.UInt16[])mo["ChassisTypes"])
				{
					if ((currentValue > 0 && currentValue < 25) || (currentValue >= 30 && currentValue <= 32))
					{
						Log.Verbose("ChassisTypes: {0} -> {1}", currentValue, (ChassisTypes)currentValue);
						return (ChassisTypes)currentValue;
					}
				}
			}
			return ChassisTypes.Unknown;
		}
        //1,Running on battery  => return true
        //2,Running on AC power => return false
        public bool IsRunningOnBattery()
        {
            // Only Offline counts as battery; an Unknown line status is treated as AC power.
            return SystemParameters.PowerLineStatus == System.Windows.PowerLineStatus.Offline ? true : false;
        }

        //MetaData BatteryChargeStatus return value range:
        //Charging 
        //None 
        //NoSystemBattery => means These is no system battery on the system
        //UnKnowm
        public string GetBatteryChargeStatus()
        {            
            // BatteryChargeStatus is a flags enum, so a combined value prints as a comma list such
            // as "High, Charging".
            return SystemInformation.PowerStatus.BatteryChargeStatus.ToString();
        }

        //1,System without inbuilt battery         =>return true
        //2,System with inbuilt battery            =>return false
        public bool IsNoBatteryOnSystem()
        {
            // Equals needs the exact NoSystemBattery value; a value combining it with other flags
            // would not match.
            return SystemInformation.PowerStatus.BatteryChargeStatus.Equals(BatteryChargeStatus.NoSystemBattery) ? true : false;
        }

        //token and shutdown flags
        public const int SE_PRIVILEGE_ENABLED = 0x00000002;
        /// <summary>
        /// TOKEN_ALL_ACCESS combines these rights but does not include TOKEN_ADJUST_SESSIONID.
        /// DoShutdown uses only the adjust and query rights.
        /// </summary>
        public const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        public const int TOKEN_ASSIGN_PRIMARY = 0x00000001;
        public const int TOKEN_DUPLICATE = 0x00000002;
        public const int TOKEN_IMPERSONATE = 0x00000004;
        public const int TOKEN_QUERY = 0x00000008;
        public const int TOKEN_QUERY_SOURCE = 0x00000010;
        public const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        public const int TOKEN_ADJUST_GROUPS = 0x00000040;
        public const int TOKEN_ADJUST_DEFAULT = 0x00000080;
        public const int TOKEN_ADJUST_SESSIONID = 0x00000100;
        public const int TOKEN_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_IMPERSONATE | TOKEN_QUERY | TOKEN_QUERY_SOURCE | TOKEN_ADJUST_PRIVILEGES | TOKEN_ADJUST_GROUPS | TOKEN_ADJUST_DEFAULT;
        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        public const int EWX_LOGOFF = 0x00000000;
        public const int EWX_SHUTDOWN = 0x00000001;
        public const int EWX_REBOOT = 0x00000002;
        public const int EWX_FORCE = 0x00000004;
        public const int EWX_POWEROFF = 0x00000008;
        public const int EWX_FORCEIFHUNG = 0x00000010;
        public const UInt32 SHTDN_REASON_FLAG_PLANNED = 0x80000000;

        //token privilege structure
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            /// <summary>
            /// Mirrors a TOKEN_PRIVILEGES with one LUID and attributes pair. Pack=1 lays out Count,
            /// the 8-byte Luid and Attr back to back in 16 bytes, and Count must stay 1.
            /// </summary>
            public int Count;
            public long Luid;
            public int Attr;
        }

        //Execution state flags for SetThreadExecutionState
        public const uint ES_AWAYMODE_REQUIRED = 0x00000040;
        /// <summary>
        /// The high bit makes the requested state persist until SetThreadExecutionState is called
        /// again.
        /// </summary>
        public const uint ES_CONTINUOUS = 0x80000000; 
        public const uint ES_DISPLAY_REQUIRED = 0x00000002; 
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;
        public const uint ES_USER_PRESENT = 0x00000004;

        /// <summary>
        /// Registry paths for the per-machine or per-user startup Run and RunOnce keys.
        /// </summary>
        public const string START_UP_REGISTER_KEY_RUN = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        public const string START_UP_REGISTER_KEY_RUNONCE = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce";


        //exit error code
        [DllImport("kernel32.dll")]
        public static extern UInt32 GetLastError();

        [DllImportAttribute("kernel32.dll", EntryPoint = "GetCurrentProcess", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Returns the previous execution state, or 0 on failure; Install ignores the return value.
        /// </summary>
        [DllImportAttribute("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern uint SetThreadExecutionState(uint esFlags);

        [DllImportAttribute("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true, ExactSpelling = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImportAttribute("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImportAttribute("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true, ExactSpelling = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        /// <summary>
        /// Takes the EWX flags and a shutdown reason code; DoShutdown passes the planned-reason
        /// flag.
        /// </summary>
        [DllImportAttribute("user32.dll", SetLastError = true, ExactSpelling = true)]
        internal static extern bool ExitWindowsEx(int flg, uint rea);

        /* Shutdown update flow
        Step 1: Set startup image
        Step 2: Set 'UpdateFirmwareAutoShutdown' : 3,
                     'SilentUpdateEnabled'      : 1,
		             'InstalledDock'            : "<XYZ PNPDeviceID>",
		             'InstalledDockSN'          : "<XYZ SerialNumber>"
        Step 3: Schedule task
        Step 4: Close notification UI
        Step 5:Windows Shutdown
        //shutdown -f -s -t 0
        */       
        public void UpdateShutdown()
        {
            // The switches request a forced (-f) shutdown (-s) with zero delay (-t 0). WaitForExit
            // returns when the command exits, so the logged exit code reflects only whether the
            // request was accepted.
            Process process = Process.Start("shutdown", "-f -s -t 0");
            process.WaitForExit();
            int exitCode = process.ExitCode;
            Log.Information(String.Format("shutdown Exit Code:{0}", exitCode));
        }

        /*
        * To fix Webcam load failed after SDU
        */
        public void DoForceShutdown()
        {
            // The combined flags are 0x1 | 0x4 | 0x8 = 0x0D: shutdown, force-close applications
            // and power off.
            DoShutdown(EWX_SHUTDOWN | EWX_FORCE | EWX_POWEROFF);
        }

        /*
        * To force shutdown immediately after user clicked OK button.
        * Graceful Application Shutdown in WPF https://msdn.microsoft.com/en-us/library/ee684159.aspx?f=255&MSPPError=-2147217396
        */
        public void DoShutdown(int flg)
        {
            // Enables the shutdown privilege on this process's token, then calls ExitWindowsEx up
            // to five times one second apart. If every attempt fails, it asks the user to power
            // off manually.
            IntPtr hProc = GetCurrentProcess();
            bool b = false;
            TokPriv1Luid tp;
            IntPtr hToken = IntPtr.Zero;
              
            // The adjust and query rights are the minimum access needed for AdjustTokenPrivileges;
            // together they make 0x28.
            b = OpenProcessToken(hProc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref hToken);
            if (Marshal.GetLastWin32Error() != 0)
            {
                Log.Error(String.Format("OpenProcessToken fail GetLastWin32Error:{0}", Marshal.GetLastWin32Error()));
                Log.Error(String.Format("OpenProcessToken fail :{0}", b));
            }

            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            // A null host looks up the privilege LUID on the local system.
            b = LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);         
            if (Marshal.GetLastWin32Error() != 0)
            {
                Log.Error(String.Format("LookupPrivilegeValue fail GetLastWin32Error:{0}", Marshal.GetLastWin32Error()));
                Log.Error(String.Format("LookupPrivilegeValue fail :{0}", b));
            }

            // Passing zero length and null pointers means the previous privilege state is not
            // returned.
            b = AdjustTokenPrivileges(hToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            if (Marshal.GetLastWin32Error() != 0)
            {
                Log.Error(String.Format("AdjustTokenPrivileges fail GetLastWin32Error :{0}", Marshal.GetLastWin32Error()));
                Log.Error(String.Format("AdjustTokenPrivileges fail :{0}", b));
            }
            ProcessLauncher.CloseHandle(hToken);

            // A successful call breaks while count is still at least 1, so count reaches 0 only
            // after five failures.
            int count = 5;
            while (count > 0)
            {
                if (ExitWindowsEx(flg, SHTDN_REASON_FLAG_PLANNED))
                    break;
                if (Marshal.GetLastWin32Error() != 0)
                    Log.Error(String.Format("ExitWindowsEx fail GetLastWin32Error :{0}", Marshal.GetLastWin32Error()));
                Log.Error(String.Format("ExitWindowsEx fail return code :{0}", b));
                Thread.Sleep(1000);
                count--;
            }
            if (count <= 0)
            {
                System.Windows.Forms.MessageBox.Show("Unable to restart/power-off the unit.  Please perform the operation manually. ");
            }
        }

        /// <summary>
        /// Writes the chassis type, then reads it back. A mismatch is only logged and the method
        /// still returns true. With a null device both calls are skipped, value stays -1, and the
        /// mismatch log fires.
        /// </summary>
        public bool SetChassisType(IDevice device,int chassisType)
        {
            InstallLogWriter.Log.WriteLine(String.Format("Writing Chassis Type (HID: 0x09) value:{0}...", chassisType));
            if (device != null && !device.SetChassisType(chassisType))
            {
                InstallLogWriter.Log.Error("Error writing Chassis Type to device.");
                return false;
            }
            int value = -1;
            if (device != null && !device.GetChassisType(ref value))
            {
                InstallLogWriter.Log.Error("Error get Chassis Type from device.");
                return false;
            }
            InstallLogWriter.Log.WriteLine(String.Format("Get chassis Type from device value:{0}", value));
            if (value != chassisType)
            {
                InstallLogWriter.Log.Error(String.Format("Set Chassis type fail... value:{0}", value));
            }
            return true;
        }
        /// <summary>
        /// Rebuilds the USB tree, gives each device its tree depth, and sorts ascending by depth.
        /// The shallowest device gets 1 (display) and the others 0. When only one firmware is to be
        /// installed, every device gets 1. For depths 3, 2 and 4, the device at depth 2 gets 1.
        /// </summary>
        public void SortUSBAndSetChassisType(int totalcount)
        {
            ReScanUsbBus();
            //Query level of usb port levels.
            foreach (IDevice device in DeviceCollection)
            {
                device.level = FindLevel(device.uid);               
            }
            //sort usb port level, find min
            List<IDevice> Sortdevices = new List<IDevice>(DeviceCollection);
            // The depth difference is used as the comparison. List.Sort is not stable, so devices
            // at equal depth may end up in any order.
            Sortdevices.Sort((IDevice x, IDevice y) => { return x.level - y.level; });
            for (int deviceindex = 0; deviceindex < Sortdevices.Count; deviceindex++)
            {
                if (totalcount == 1)
                {
                    //speical case
                    SetChassisType(Sortdevices[deviceindex], 1);
                }
                else
                {
                    SetChassisType(Sortdevices[deviceindex], deviceindex == 0 ? 1 : 0);
                }
            }
        }

		/// <summary>
		/// Sets the shutdown-update and silent bits, records every entry's PNP device ID joined by
		/// ';' (for example "A;B;"), and registers a scheduled task for the package. It forces
		/// shutdown only when Enable is true and always returns true.
		/// </summary>
		public bool SetUpdateShutDown(bool Enable)
		{
			WinRegistry.UpdateFirmwareAutoShutdown = WinRegistry.SHUTDOWN_UPDATE_BIT | WinRegistry.SILENT_UPDATE_BIT;
			string InstalledDocSN = "";

			foreach (FirmwareDisplay d in DisplayList)
			{
				InstalledDocSN = InstalledDocSN + d.PNPDeviceID + ";";
			}
			WinRegistry.InstalledDock = InstalledDocSN;
			OnDemand.SetupSchedulerTask(Configuration.PackageName, true, true);

			if (Enable)
			{
				DoForceShutdown();
			}

			return true;

		}
        /*
        * Catch Last time system wake from Hibernate event log info
        * System/171 (EventLog INFO: Hibernation exit by user)
        * System/42 (EventLog INFO: Entering Sleep)

        * Microsoft-Windows-Power-Troubleshooter/1
        * Kernel-Power/42
        * 
        * Main function : ReadTroubleshooterEventLog
        * Cover OS version : win7 win8 win81 win10(OS build version are architecture)
        * 
        * Bug # HSD1504703
        */
        public bool ReadPowerTroubleshooterEventLog()
        {
            // Finds the newest entry from the named source with InstanceId 1. It returns true only
            // when that entry was generated at or after LastInstalled and its eleventh replacement
            // string is "5" or "6". First throws when no entry matches, which the catch turns into
            // false.
            bool benterWakefromsleep = false;
            EventLog log = new EventLog("System");

            try
            {
                // Order record by writetime. return the last record times.
                /* Source = "Microsoft-Windows-Power-Troubleshooter" && InstanceId == 1
                 * System/18 = (Wake Reason:Power Button)
                 * System/1 = (Wake Reason:Wake Timer)
                 * System/ReplacementStrings(10) = 5 (User) 
				 * System/ReplacementStrings(10) = 6 (Unknown)  => Wake from:Hibernate => $true
                 */
                EventLogEntry latestRecord = log.Entries
                  .Cast<EventLogEntry>()
                  .Where(entry => entry.Source == "Microsoft-Windows-Power-Troubleshooter" && entry.InstanceId == 1)
                  .OrderByDescending(entry => entry.TimeWritten)
                  .First();

                DateTime LastInstallTime = this.WinRegistryWithSerial.LastInstalled;  //from registry
                // A result of zero counts, so an event stamped at exactly the install time still
                // qualifies.
                if (DateTime.Compare(latestRecord.TimeGenerated, LastInstallTime) >= 0)
                {
                    if (latestRecord.ReplacementStrings[10] == "5" || latestRecord.ReplacementStrings[10] == "6")
                    {
                        benterWakefromsleep = true;
                    }
                }
                InstallLogWriter.Log.WriteLine(String.Format("Last Install time :{0}, EventLog Gernerated time :{1}, ReplacementStrings:{2} , WakeFromHibernate:{3}", LastInstallTime, latestRecord.TimeGenerated, latestRecord.ReplacementStrings[10], benterWakefromsleep));
            }
            catch (Exception e)
            {
                InstallLogWriter.Log.WriteLine(String.Format("Can not find Microsoft-Windows-Power-Troubleshooter event log , exception{0}", e));
            }
            log.Dispose();
            return benterWakefromsleep;
        }

        public bool ReadKernelPowerEventLog()
        {
            bool benterWakefromsleep = false;
            // Same pattern as the other reader, but for the kernel-power source with InstanceId
            // 109. It checks the first replacement string against "4" or "6".
            EventLog log = new EventLog("System");

            try
            {
                // Order record by writetime. return the last record times.
				/* Source = "Microsoft-Windows-Kernel-Power" && InstanceId == 109
				 *  EventLog INFO:WakeSourceText (Lid) = 4 => Wake from:Sleep , 6 => Wake from:Hibernate
				 *  It means : At the target record time ,System received a wakeup 
				 *  
				 */
				EventLogEntry latestRecord = log.Entries
              .Cast<EventLogEntry>()
              .Where(entry => entry.Source == "Microsoft-Windows-Kernel-Power" && entry.InstanceId == 109)
              .OrderByDescending(entry => entry.TimeWritten)
              .First();
		    

			    DateTime LastInstallTime = this.WinRegistryWithSerial.LastInstalled;  //from registry
                if (DateTime.Compare(latestRecord.TimeGenerated, LastInstallTime) >= 0)
                {
                    if (latestRecord.ReplacementStrings[0] == "4" || latestRecord.ReplacementStrings[0] == "6")
					{
						benterWakefromsleep = true;
					}
                }
                InstallLogWriter.Log.WriteLine(String.Format("Last Install time :{0}, EventLog Generated time :{1}, ReplacementStrings:{2} , WakeFromShutdown:{3}", LastInstallTime, latestRecord.TimeGenerated, latestRecord.ReplacementStrings[0], benterWakefromsleep));
            }
            catch (Exception e)
            {
                InstallLogWriter.Log.WriteLine(String.Format("Cannot find Microsoft-Windows-Kernel-Power event log , exception{0}", e));
            }
            log.Dispose();
            return benterWakefromsleep;
        }

        //can find node level in m_USBRootNode
        // Found Level.if node exist. return index.
        public int FindLevel(String instance)
        {
            // Starts the search at the "My Computer" node and returns whatever level the
            // three-argument overload writes. It needs ReScanUsbBus to have run first, or Nodes[0]
            // does not exist.
            int level = 0;
            FindLevel(instance, m_USBRootNode.Nodes[0], out level);
            return level;
        }
        public void ReScanUsbBus()
        {
            // Each call appends another "My Computer" node to the root, while FindLevel always
            // searches Nodes[0], the first one added.
            TreeNode inode0 = new TreeNode("My Computer");
            inode0.Name = "Knoten0";
            inode0.Text = "My Computer";
            m_USBRootNode.Nodes.AddRange(new TreeNode[] { inode0 });

            m_usbBus.Refresh();

            foreach (UsbController controller in m_usbBus.Controller)
            {
                // Every controller hangs under the same "My Computer" node, so controllers sit one
                // level below it and hubs and devices further down.
                ShowController(m_USBRootNode.Nodes[0], controller);
            }
            this.m_USBRootNode.ExpandAll();
        }
        private void ShowController(TreeNode node, UsbController controller)
        {
            // Adds a controller node and then walks each hub under it. A null controller is only
            // written to the console.
            if (controller != null)
            {
                UsbTreeNode newNode = new UsbTreeNode(controller, DeviceType.Controller);
                newNode.Text = controller.DeviceDescription;
                newNode.ImageIndex = (int)DeviceType.Hub;
                newNode.SelectedImageIndex = (int)DeviceType.Hub;

                node.Nodes.Add(newNode);

                foreach (UsbHub hub in controller.Hubs)
                {
                    this.ShowHub(newNode, hub);
                }
            }
            else
            {
                Console.WriteLine("Controller  = null");
            }
        }
        private void ShowHub(TreeNode node, UsbHub hub)
        {
            // Root hubs get image index 3 and other hubs 2. The text of a non-root hub carries its
            // port number, and each child device is then added under the hub's node.
            if (hub != null)
            {
                UsbTreeNode newHubNode = null;
                if (hub.IsRootHub)
                {
                    newHubNode = new UsbTreeNode(hub, DeviceType.RootHub);
                    newHubNode.ImageIndex = (int)DeviceType.Hub;
                    newHubNode.SelectedImageIndex = (int)DeviceType.Hub;
                    newHubNode.Text = hub.DeviceDescription;
                }
                else
                {
                    newHubNode = new UsbTreeNode(hub, DeviceType.Hub);
                    newHubNode.ImageIndex = (int)DeviceType.RootHub;
                    newHubNode.SelectedImageIndex = (int)DeviceType.RootHub;
                    newHubNode.Text = "Port[" + hub.AdapterNumber + "]" + " DeviceConnected: " + hub.DeviceDescription;
                }
                node.Nodes.Add(newHubNode);

                foreach (Device dev in hub.ChildDevices)
                {
                    this.ShowDevice(newHubNode, dev);
                }
            }
            else
            {
                Console.WriteLine("\tHub = null");
            }
        }
        private void ShowDevice(TreeNode node, Device device)
        {
            if (device != null)
            {
                // Hubs met as child devices recurse through ShowHub, so tree depth follows the
                // physical hub chain that FindLevel reads.
                if (device is UsbHub)
                {
                    this.ShowHub(node, (UsbHub)device);
                    return;
                }

                UsbTreeNode newNode = new UsbTreeNode(device, DeviceType.Device);
                string devstring = "Port[" + device.AdapterNumber + "]";

                if (device.IsConnected)
                {
                    devstring = devstring + " DeviceConnected: " + device.DeviceDescription;

                    // A connected device with an empty driver key gets image index 4; one with a
                    // driver key gets 3, and an empty port gets 1.
                    if (device.DriverKey == string.Empty)
                    {
                        newNode.ImageIndex = (int)DeviceType.RootHub + 2;
                        newNode.SelectedImageIndex = (int)DeviceType.RootHub + 2;
                    }
                    else
                    {
                        newNode.ImageIndex = (int)DeviceType.Hub;
                        newNode.SelectedImageIndex = (int)DeviceType.Hub;
                    }
                }
                else
                {
                    devstring += " NoDeviceConnected";
                    newNode.ImageIndex = (int)DeviceType.Controller;
                    newNode.SelectedImageIndex = (int)DeviceType.Controller;
                }
                newNode.Text = devstring;
                node.Nodes.Add(newNode);
            }
            else
            {
                Console.WriteLine("Device = null");
            }
        }

        #region Member Properties
        /// <summary>
        /// Setters in this region raise PropertyChanged only when the value actually changes,
        /// except FactoryModeInstall, which raises on every set.
        /// </summary>
        public bool CanClose
        {
            get { return canClose; }
            protected set
            {
                if (value != canClose)
                {
                    canClose = value;
                    NotifyPropertyChanged("CanClose");
                }
            }
        }

        /// <summary>
        /// Computed with no backing field; the setters of Force, CanInstallAll and AnyOutOfDate
        /// raise its notification. With CanInstallAll true, AnyOutOfDate false and Force true, it
        /// is true.
        /// </summary>
        public bool CanInstall
        {
            get
            {
                bool force = Force == null ? false : (bool)Force;
                return CanInstallAll && (AnyOutOfDate || force);
            }
        }

        /// <summary>
        /// Compared as nullable, so moving between null and false counts as a change and notifies.
        /// </summary>
        public Boolean? Force
        {
            get { return force; }
            set
            {
                if (value != force)
                {
                    force = value;
                    NotifyPropertyChanged("Force");
                    NotifyPropertyChanged("CanInstall");
                }
            }
        }

        public Boolean FactoryModeInstall
        {
            get { return bfactoryModeInstall; }
            set
            {
                bfactoryModeInstall = value;
                NotifyPropertyChanged("FactoryModeInstall");
            }
        }

        public string PopupMessage
        {
            get { return popupMessage; }
            set
            {
                popupMessage = value;
                NotifyPropertyChanged("PopupMessage");
            }
        }
        public Boolean? Popup
        {
            get { return popup; }
            set
            {
                if (value != popup)
                {
                    popup = value;
                    NotifyPropertyChanged("Popup");
                }
            }
        }

        public Visibility ForceAllowed
        {
            get { return forceAllowed; }
            set
            {
                if (value != forceAllowed)
                {
                    forceAllowed = value;
                    NotifyPropertyChanged("ForceAllowed");
                }
            }
        }

        public bool CanInstallAll
        {
            get { return canInstallAll; }
            protected set
            {
                if (value != canInstallAll)
                {
                    canInstallAll = value;
                    NotifyPropertyChanged("CanInstallAll");
                    NotifyPropertyChanged("CanInstall");
                }
            }
        }

        /// <summary>
        /// Has no change notification, so a bound view will not see updates to it.
        /// </summary>
        public bool AllSameVersion
        {
            get { return allSameVersion; }
            set { allSameVersion = value; }
        }
        public bool AnyOutOfDate
        {
            get { return anyOutOfDate; }
            protected set
            {
                if (value != anyOutOfDate)
                {
                    anyOutOfDate = value;
                    NotifyPropertyChanged("AnyOutOfDate");
                    NotifyPropertyChanged("CanInstall");
                }
            }
        }

        public bool PackageVersionOutOfDate
        {
            get { return packageVersionOutOfDate; }
            protected set
            {
                if (value != packageVersionOutOfDate)
                {
                    packageVersionOutOfDate = value;
                    NotifyPropertyChanged("PackageVersionOutOfDate");
                }
            }
        }

        public Visibility CanOfflineVisible
        {
            get { return canOfflineVisible; }
            set
            {
                if (value != canOfflineVisible)
                {
                    canOfflineVisible = value;
                    NotifyPropertyChanged("CanOfflineVisible");
                }
            }
        }
        public bool CanOffline
        {
            get { return canOffline; }
            set
            {
                if (value != canOffline)
                {
                    canOffline = value;
                    NotifyPropertyChanged("CanOffline");
                }
            }
        }
        /// <summary>
        /// Setting one radio value sets the other to its negation. Null negates to null, so setting
        /// either to null leaves both null.
        /// </summary>
        public Boolean? Radio_UpdateNow
        {
            get { return bUpdateNow; }
            set
            {
                if (value != bUpdateNow)
                {
                    bUpdateNow = value;
                    bUpdateOffline = !bUpdateNow;
                    NotifyPropertyChanged("Radio_UpdateNow");
                    NotifyPropertyChanged("Radio_UpdateOffline");
                }
            }
        }
        public Boolean? Radio_UpdateOffline
        {
            get { return bUpdateOffline; }
            set
            {
                if (value != bUpdateOffline)
                {
                    bUpdateOffline = value;
                    bUpdateNow = !bUpdateOffline;
                    NotifyPropertyChanged("Radio_UpdateNow");
                    NotifyPropertyChanged("Radio_UpdateOffline");
                }
            }
        }

        public string Title
        {
            get { return title; }
            protected set
            {
                if (value != title)
                {
                    title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        public string WarningMsg
        {
            get { return warningMsg; }
            protected set
            {
                if (value != warningMsg)
                {
                    warningMsg = value;
                    NotifyPropertyChanged("WarningMsg");
                }
            }
        }

        public string WarningMsg2
        {
            get { return warningMsg2; }
            protected set
            {
                if (value != warningMsg2)
                {
                    warningMsg2 = value;
                    NotifyPropertyChanged("WarningMsg2");
                }
            }
        }

        public string Status
        {
            get { return status; }
            protected set
            {
                if (value != status)
                {
                    status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }

        public System.Windows.Media.Brush StatusColor
        {
            get { return statusColor; }
            protected set
            {
                if (value != statusColor)
                {
                    statusColor = value;
                    NotifyPropertyChanged("StatusColor");
                }
            }
        }

        public string PackageVersion
        {
            get { return packageVersion; }
            protected set
            {
                if (value != packageVersion)
                {
                    packageVersion = value;
                    NotifyPropertyChanged("PackageVersion");
                }
            }
        }

        public string InstalledPackageVersion
        {
            get { return installedPackageVersion; }
            protected set
            {
                if (value != installedPackageVersion)
                {
                    installedPackageVersion = value;
                    NotifyPropertyChanged("InstalledPackageVersion");
                }
            }
        }

        public Boolean CanUpdateAutoShutDown
        {
            get { return canUpdateAutoShutDown; }
            set
            {
                if (value != canUpdateAutoShutDown)
                {
                    canUpdateAutoShutDown = value;
                    NotifyPropertyChanged("CanUpdateAutoShutDown");
                }
            }
        }
        public Boolean CanUpdateClose
        {
            get { return canUpdateClose; }
            set
            {
                if (value != canUpdateClose)
                {
                    canUpdateClose = value;
                    NotifyPropertyChanged("CanUpdateClose");
                }
            }
        }
        /// <summary>
        /// Read-only view of the shutdown-update reminder flag set during installs.
        /// </summary>
        public Boolean RemainUserToShutDownUpdate
        {
            get { return remainUserToShutDownUpdate; }
        }

        /// <summary>
        /// Defaults: update now selected, not offline, no force, no popup, black status color,
        /// versions assumed equal until checked.
        /// </summary>
        private bool canOffline = true;
        private Visibility canOfflineVisible = Visibility.Hidden;
        private Boolean? bUpdateNow = true;
        private Boolean? bUpdateOffline = false;
        private Boolean? force = false;
        private Boolean? popup = false;
        private Brush statusColor = Brushes.Black;
        private bool allSameVersion = true;

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// The event is raised on the calling thread, including background install tasks when
        /// updates run in parallel.
        /// </summary>
        protected void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
