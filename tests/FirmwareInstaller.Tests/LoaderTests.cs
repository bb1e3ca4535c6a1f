/*
 * Checks Loader against the plug-in DLLs the package configuration names and against two it cannot
 * use: a path with no file, and NativeUsbLib.dll, which exists but holds no plug-in type. Each
 * failure is expected as a false return, not an exception.
 */
using System;
using System.IO;
using FirmwareController;
using IXVEVO.FirmwareInstaller;
using Xunit;

namespace FirmwareInstaller.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void LoadsThePackagePlugInsNamedByTheConfiguration()
        {
            Package.ResetPeripheral();
            ConfigReader config = new ConfigReader();
            Assert.True(config.Load(Package.Folder, false));

            Loader loader = new Loader();
            Assert.True(loader.LoadDevice(config.DeviceDlls[0]));
            Assert.True(loader.LoadFirmwareCollection(config.FirmwareDlls));
            Assert.Single(loader.FirmwareCollection);
            // Expected true because the sample firmware's CanStage returns true.
            Assert.True(loader.haveStage);
        }

        [Fact]
        public void FailsForAMissingDllOrOneWithoutThePlugInType()
        {
            string missing = Path.Combine(Package.Folder, "Missing.dll");
            string noPlugIn = Path.Combine(Package.Folder, "NativeUsbLib.dll");

            Assert.False(new Loader().LoadDevice(new DeviceDll { DevicePath = missing }));
            Assert.False(new Loader().LoadDevice(new DeviceDll { DevicePath = noPlugIn }));
            Assert.False(new Loader().LoadFirmwareCollection(new[] { new FirmwareDll { FirmwarePath = missing } }));

            // A fresh loader is used so the empty collection shows that a failed load adds
            // nothing.
            Loader loader = new Loader();
            Assert.False(loader.LoadFirmwareCollection(new[] { new FirmwareDll { FirmwarePath = noPlugIn } }));
            Assert.Empty(loader.FirmwareCollection);
        }
    }
}
