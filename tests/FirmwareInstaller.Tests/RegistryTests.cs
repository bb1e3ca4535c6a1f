/*
 * Checks the registry wrapper against HKEY_LOCAL_MACHINE: one instance writes values under a fresh
 * subkey, a second instance switches between that subkey and another to show the values stay
 * apart, and Reset is then checked through the first instance.
 */
using System;
using IXVEVO.FirmwareInstaller;
using Microsoft.Win32;
using Xunit;

namespace FirmwareInstaller.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void SubKeysKeepTheirValuesApartAndResetClearsTheAttemptCount()
        {
            // A new GUID gives each run its own subkey, so values left by an earlier run cannot
            // affect the reads.
            string subKey = "Test " + Guid.NewGuid();
            string other = subKey + " other";
            DateTime installed = new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Local);
            try
            {
                HPFirmwareWinRegistry registry = new HPFirmwareWinRegistry();
                Assert.True(registry.IsOpened, registry.LastError);
                registry.SwitchToSubKey(subKey);
                Assert.Equal(DateTime.MinValue, registry.LastInstalled);
                registry.UpdateFirmwareAutoShutdown = registry.SHUTDOWN_UPDATE_BIT | registry.SILENT_UPDATE_BIT;
                registry.FlashAttemptCount = 2;
                registry.LastInstalled = installed;

                HPFirmwareWinRegistry reopened = new HPFirmwareWinRegistry();
                reopened.SwitchToSubKey(other);
                Assert.Equal(0, reopened.FlashAttemptCount);
                // An absent limit reads below zero, which the view model takes as its default.
                Assert.Equal(-1, reopened.FlashAttemptMax);
                reopened.FlashAttemptCount = 1;

                reopened.SwitchToSubKey(subKey);
                // The two bits written above together read back as 3.
                Assert.Equal(3, reopened.UpdateFirmwareAutoShutdown);
                // Writing 1 under the other subkey left this subkey's count at 2.
                Assert.Equal(2, reopened.FlashAttemptCount);
                Assert.Equal(installed, reopened.LastInstalled);

                reopened.Reset();
                // Reset was called on the second instance, but the first still sees 0, so the
                // count is read from the registry rather than held in the instance.
                Assert.Equal(0, registry.FlashAttemptCount);
            }
            finally
            {
                // Passing false means no exception is thrown if the subkey was never created.
                Registry.LocalMachine.DeleteSubKeyTree(HPFirmwareWinRegistry.ROOT_KEY + @"\" + subKey, false);
                Registry.LocalMachine.DeleteSubKeyTree(HPFirmwareWinRegistry.ROOT_KEY + @"\" + other, false);
            }
        }
    }
}
