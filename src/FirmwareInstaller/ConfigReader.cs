/*
 * Reads HPFIConfig.xml into properties. Each setting is taken from a direct child of the root
 * element with the same name. A missing string setting reads as null, and a flag is true only when
 * its text is "true" in any letter case. Device and firmware DLL paths are joined to the config
 * file's folder. The VID and PID lists run parallel to DeviceDlls. Any exception while reading is
 * logged and makes Load return false; settings assigned before the failure keep their new values.
 */
namespace IXVEVO.FirmwareInstaller
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using FirmwareController;

    /// <summary>
    /// Reads a package's HPFIConfig.xml: one element a setting, named as the property. DLL paths in
    /// it are relative to the folder that holds the file.
    /// </summary>
    public class ConfigReader
    {
        /// <summary>
        /// When Load is given a folder, this name is appended to it.
        /// </summary>
        public const string CONFIG_FILE_NAME = "HPFIConfig.xml";

        /// <summary>
        /// PackageType text is matched to these names with case-sensitive Enum.Parse, so an unknown
        /// name throws and Load fails.
        /// </summary>
        public enum TYPE
        {
            TYPE_DEFAULT,
            TYPE_WINUPATE_SOFTPAQEXE,
        }

        // Minutes shown in the approximate-time status.
        public static string InstallTimeMinutes { get; private set; }

        public string PackageName { get; private set; }
        public Version PackageVersion { get; private set; }
        public string ProjectName { get; private set; }
        public TYPE PackageType { get; private set; }
        public bool ForceAllowed { get; private set; }
        public bool PopupAllowed { get; private set; }
        public string PopupMessage { get; private set; }
        public bool SetPackageAllowed { get; private set; }
        public bool ResetAllowed { get; private set; }
        public bool IsParallelUpdates { get; private set; }
        public bool HideStageOption { get; private set; }
        public bool DetectPlatformForUpdateMode { get; private set; }
        public bool AllowedFirmwareUpdateMode { get; private set; }
        // The power sensitivity values that -p: accepts.
        public string AllowedValue { get; private set; }
        public string DMCDisplayName { get; private set; }
        public string DMCVersion { get; private set; }
        /// <summary>
        /// These lists are empty until a successful Load replaces them.
        /// </summary>
        public List<DeviceDll> DeviceDlls { get; private set; } = new List<DeviceDll>();
        public List<FirmwareDll> FirmwareDlls { get; private set; } = new List<FirmwareDll>();
        // The VID and PID of each device DLL entry, by the same index.
        public List<string> DeviceVID { get; private set; } = new List<string>();
        public List<string> DevicePID { get; private set; } = new List<string>();

        /// <summary>
        /// path is the folder that holds HPFIConfig.xml or the file itself. relaunch is set for the
        /// automatic relaunch after a shutdown update, and is only logged. Returns false when the
        /// file is missing or cannot be read.
        /// </summary>
        public bool Load(string path, bool relaunch)
        {
            // An existing directory gets the file name appended, for example "C:\pkg" becomes
            // "C:\pkg\HPFIConfig.xml". Anything else is used as the file path itself.
            string file = Directory.Exists(path) ? Path.Combine(path, CONFIG_FILE_NAME) : path;
            InstallLogWriter.Log.WriteLine(string.Format("Loading configuration {0}{1}", file, relaunch ? " after a shutdown update" : string.Empty));
            try
            {
                XElement root = XDocument.Load(file).Root;
                string folder = Path.GetDirectoryName(Path.GetFullPath(file));
                // Casting a missing element to string gives null, and only direct children of the
                // root are searched.
                Func<string, string> text = name => (string)root.Element(name);
                // Any other text, such as "1" or "yes", or a missing element, gives false.
                Func<string, bool> flag = name => string.Equals(text(name), "true", StringComparison.OrdinalIgnoreCase);

                PackageName = text("PackageName");
                // PackageVersion is required: a missing or malformed version throws here, and Load
                // then returns false.
                PackageVersion = Version.Parse(text("PackageVersion"));
                ProjectName = text("ProjectName");
                // When the element is absent, the package type defaults to TYPE_DEFAULT.
                PackageType = text("PackageType") == null ? TYPE.TYPE_DEFAULT : (TYPE)Enum.Parse(typeof(TYPE), text("PackageType"));
                ForceAllowed = flag("ForceAllowed");
                PopupAllowed = flag("PopupAllowed");
                PopupMessage = text("PopupMessage");
                SetPackageAllowed = flag("SetPackageAllowed");
                ResetAllowed = flag("ResetAllowed");
                IsParallelUpdates = flag("IsParallelUpdates");
                HideStageOption = flag("HideStageOption");
                DetectPlatformForUpdateMode = flag("DetectPlatformForUpdateMode");
                AllowedFirmwareUpdateMode = flag("AllowedFirmwareUpdateMode");
                // This is a static property, so every Load overwrites it for all instances.
                InstallTimeMinutes = text("InstallTimeMinutes");
                // An empty string stands for absence here, so AllowedValue is never null after a
                // successful Load.
                AllowedValue = text("AllowedValue") ?? string.Empty;
                DMCDisplayName = text("DMCDisplayName");
                DMCVersion = text("DMCVersion");
                // Entries under every DeviceDlls element are gathered. A missing DevicePath makes
                // Path.Combine throw, and an absolute path is kept unchanged. A missing serial
                // number or MAC address stays null, so the DeviceDll getters read it from the
                // device instead.
                DeviceDlls = root.Elements("DeviceDlls").Elements("DeviceDll").Select(d => new DeviceDll
                {
                    DevicePath = Path.Combine(folder, (string)d.Element("DevicePath")),
                    DeviceVID = (string)d.Element("DeviceVID"),
                    DevicePID = (string)d.Element("DevicePID"),
                    DeviceSerialNumber = (string)d.Element("DeviceSerialNumber"),
                    DeviceMACAddress = (string)d.Element("DeviceMACAddress"),
                }).ToList();
                // Firmware paths follow the same joining rule as the device paths, and ToList runs
                // the lazy query inside the try block.
                FirmwareDlls = root.Elements("FirmwareDlls").Elements("FirmwareDll").Select(f => new FirmwareDll
                {
                    FirmwarePath = Path.Combine(folder, (string)f.Element("FirmwarePath")),
                }).ToList();
                // Index i of both lists matches DeviceDlls[i], and an entry is null where that
                // device's element is missing.
                DeviceVID = DeviceDlls.Select(d => d.DeviceVID).ToList();
                DevicePID = DeviceDlls.Select(d => d.DevicePID).ToList();
                return true;
            }
            catch (Exception e)
            {
                // Properties assigned before the exception are not reset.
                InstallLogWriter.Log.Error(string.Format("Configuration {0} could not be read: {1}", file, e.Message));
                return false;
            }
        }
    }
}
