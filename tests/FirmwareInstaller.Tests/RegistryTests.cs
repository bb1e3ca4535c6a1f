using System;
using IXVEVO.FirmwareInstaller;
using Microsoft.Win32;
using Xunit;

namespace FirmwareInstaller.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void ValuesRoundTripUnderASubKeyAndResetClearsTheAttemptCount()
        {
            string subKey = "Test " + Guid.NewGuid();
            DateTime installed = new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Local);
            try
            {
                HPFirmwareWinRegistry registry = new HPFirmwareWinRegistry();
                Assert.True(registry.IsOpened, registry.LastError);
                registry.SwitchToSubKey(subKey);
                Assert.Equal(0, registry.FlashAttemptCount);
                Assert.Equal(DateTime.MinValue, registry.LastInstalled);

                registry.UpdateFirmwareAutoShutdown = registry.SHUTDOWN_UPDATE_BIT | registry.SILENT_UPDATE_BIT;
                registry.FlashDisableOnSuccess = true;
                registry.FlashAttemptCount = 2;
                registry.AvailablePackageVersion = "1.1.0.0";
                registry.LastInstalled = installed;

                HPFirmwareWinRegistry reopened = new HPFirmwareWinRegistry();
                reopened.SwitchToSubKey(subKey);
                Assert.Equal(3, reopened.UpdateFirmwareAutoShutdown);
                Assert.True(reopened.FlashDisableOnSuccess);
                Assert.False(reopened.FlashDisableOnFail);
                Assert.Equal("1.1.0.0", reopened.AvailablePackageVersion);
                Assert.Null(reopened.InstalledPackageVersion);
                Assert.Equal(installed, reopened.LastInstalled);

                reopened.Reset();
                Assert.Equal(0, registry.FlashAttemptCount);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(HPFirmwareWinRegistry.ROOT_KEY + @"\" + subKey, false);
            }
        }
    }
}
