/*
 * Drives FirmwareDisplay through the sample peripheral plug-in, whose state file holds the
 * installed and staged versions. Each test first calls Package.ResetPeripheral, after which the
 * device is expected to report 1.0.0 against a packaged 1.1.0. Three of the tests also reset it at
 * the end.
 */
using System.Collections.Generic;
using System.IO;
using FirmwareController;
using IXVEVO;
using IXVEVO.FirmwareInstaller;
using Xunit;

namespace FirmwareInstaller.Tests
{
    public class FirmwareDisplayTests
    {
        /// <summary>
        /// The configuration names one firmware plug-in, so index 0 is the sample peripheral; both
        /// reads run before returning, so Status and the versions are already filled.
        /// </summary>
        private static FirmwareDisplay ReadSamplePeripheral()
        {
            ConfigReader config = new ConfigReader();
            config.Load(Package.Folder, false);
            Loader loader = new Loader();
            loader.LoadFirmwareCollection(config.FirmwareDlls);

            FirmwareDisplay display = new FirmwareDisplay(loader.FirmwareCollection[0]);
            display.ReadPackagedFirmwareInfo();
            display.ReadInstalledFirmwareInfo();
            return display;
        }

        [Fact]
        public void OlderInstalledFirmwareIsOutOfDateAndAnInstallBringsItUpToDate()
        {
            Package.ResetPeripheral();
            FirmwareDisplay display = ReadSamplePeripheral();

            Assert.Equal("1.0.0", display.InstalledVersion);
            Assert.Equal("1.1.0", display.PackagedVersion);
            Assert.True(display.CanInstall());
            Assert.True(display.OutOfDate());
            Assert.Equal(Strings.OutOfDate, display.Status);

            List<string> changed = new List<string>();
            // Subscribed only after the reads, so the list records just the notifications raised
            // by Install.
            display.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            display.Install(false);
            Assert.Equal(HPFI_RESULT.HPFI_SUCCESS, display.InstallResultFirmwareInfo.Result);
            Assert.Equal(Strings.Status_InstallComplete, display.Status);
            Assert.Contains("Status", changed);
            Assert.Contains("InstalledVersion", changed);

            // With installed and packaged versions equal, the plug-in reports HPFI_E_SAME_VERSION,
            // yet CanInstall stays true, so a same-version reinstall is still offered.
            display.ReadInstalledFirmwareInfo();
            Assert.Equal(HPFI_RESULT.HPFI_E_SAME_VERSION, display.InstalledFirmwareInfo.Result);
            Assert.Equal("1.1.0", display.InstalledVersion);
            Assert.True(display.CanInstall());
            Assert.False(display.OutOfDate());
            Assert.Equal(Strings.UpToDate, display.Status);
        }

        [Fact]
        public void AStageKeepsThePackagedFirmwareOnTheDeviceUntilItsReset()
        {
            Package.ResetPeripheral();
            FirmwareDisplay display = ReadSamplePeripheral();

            display.Stage(false);
            Assert.Equal(Strings.Status_Install_Shutdown_Update, display.Status);
            // Staging writes StagedVersion and leaves FirmwareVersion alone, so the installed
            // version stays 1.0.0 until the device's Reset copies the staged value across.
            Assert.Contains("StagedVersion=1.1.0", File.ReadAllLines(Package.StatePath));
            display.ReadInstalledFirmwareInfo();
            Assert.Equal("1.0.0", display.InstalledVersion);
            Package.ResetPeripheral();
        }

        [Fact]
        public void ADisconnectedDeviceCannotInstallAndAnInstallFails()
        {
            Package.ResetPeripheral();
            FirmwareDisplay display = ReadSamplePeripheral();
            // Without the state file, the plug-in reports the device as not connected on the next
            // read.
            File.Delete(Package.StatePath);

            display.ReadInstalledFirmwareInfo();
            Assert.False(display.CanInstall());
            Assert.False(display.OutOfDate());
            Assert.Equal(Strings.Status_NotConnected, display.Status);

            display.Install(true);
            Assert.Equal(Strings.Status_InstallFailed, display.Status);
            Package.ResetPeripheral();
        }

        [Fact]
        public void VersionsAreComparedAsNumbersAndOnlyANewerPackageIsOutOfDate()
        {
            Package.ResetPeripheral();
            // As numbers, 1.10.0 is newer than the packaged 1.1.0; the plug-in returns success,
            // not HPFI_E_SAME_VERSION, because the strings differ, so UpToDate here rests on the
            // display comparing the versions numerically.
            File.WriteAllText(Package.StatePath, File.ReadAllText(Package.StatePath).Replace("FirmwareVersion=1.0.0", "FirmwareVersion=1.10.0"));
            FirmwareDisplay display = ReadSamplePeripheral();

            Assert.True(display.CanInstall());
            Assert.False(display.OutOfDate());
            Assert.Equal(Strings.UpToDate, display.Status);
            Package.ResetPeripheral();
        }
    }
}
