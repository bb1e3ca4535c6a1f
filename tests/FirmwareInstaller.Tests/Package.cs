using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareInstaller.Tests
{
    // The package that the build lays beside the tests: HPFIConfig.xml and the stand-in plug-ins.
    internal static class Package
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly string StatePath = Path.Combine(Folder, "SamplePeripheral.state");

        // Puts the simulated peripheral back in its first state: connected, firmware 1.0.0.
        public static void ResetPeripheral()
        {
            File.Copy(Path.Combine(Folder, "Initial", "SamplePeripheral.state"), StatePath, true);
        }
    }
}
