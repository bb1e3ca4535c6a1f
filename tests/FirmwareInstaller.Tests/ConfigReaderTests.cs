/*
 * Checks ConfigReader against the configuration shipped in the package folder. Load is expected to
 * accept either the folder or the HPFIConfig.xml inside it, giving the same values, and to return
 * false rather than throw for a missing file or a bad value.
 */
using System;
using System.IO;
using IXVEVO.FirmwareInstaller;
using Xunit;

namespace FirmwareInstaller.Tests
{
    public class ConfigReaderTests
    {
        [Fact]
        public void LoadsTheShippedConfigurationFromItsFolderAndFromTheFile()
        {
            foreach (string path in new[] { Package.Folder, Path.Combine(Package.Folder, "HPFIConfig.xml") })
            {
                ConfigReader config = new ConfigReader();
                Assert.True(config.Load(path, false));

                Assert.Equal("Sample Peripheral Firmware", config.PackageName);
                Assert.Equal(new Version(1, 1, 0, 0), config.PackageVersion);
                Assert.Equal(ConfigReader.TYPE.TYPE_DEFAULT, config.PackageType);
                Assert.True(config.ForceAllowed);
                Assert.Null(config.PopupMessage);
                // InstallTimeMinutes is read as a static member of ConfigReader and compared as a
                // string.
                Assert.Equal("2", ConfigReader.InstallTimeMinutes);
                Assert.Equal(new[] { "F1E0" }, config.DeviceVID);
                Assert.Equal(new[] { "0001" }, config.DevicePID);
                Assert.Equal("SP0001", config.DeviceDlls[0].DeviceSerialNumber);
                Assert.Equal(Path.Combine(Package.Folder, "SamplePeripheral.dll"), config.FirmwareDlls[0].FirmwarePath);
            }
        }

        [Fact]
        public void FailsForAMissingOrUnreadableFile()
        {
            string broken = Path.GetTempFileName();
            // The XML is well formed and only the version text is invalid, so the expected false
            // comes from parsing the value, not the document.
            File.WriteAllText(broken, "<HPFIConfig><PackageVersion>not a version</PackageVersion></HPFIConfig>");

            Assert.False(new ConfigReader().Load(Path.Combine(Package.Folder, "Missing", "HPFIConfig.xml"), false));
            Assert.False(new ConfigReader().Load(broken, false));
            File.Delete(broken);
        }
    }
}
