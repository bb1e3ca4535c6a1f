/*
 * Checks three logging paths. InstallLogWriter appends and stops once reinitialised with an empty
 * path, CheckVersionLogWriter writes nothing when disabled and starts the file over when enabled,
 * and hpLog filters messages by each listener's level. The last test creates a policy key under
 * HKLM, so it needs rights to write there, and deletes the key in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.FirmwareInstaller;
using IXVEVO.Mobile.Shared;
using Microsoft.Win32;
using Xunit;

namespace FirmwareInstaller.Tests
{
    public class LogTests
    {
        [Fact]
        public void TheInstallLogWritesOnlyWithAPath()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            File.WriteAllText(path, "earlier run" + Environment.NewLine);

            InstallLogWriter.InitializeLog(path, true);
            InstallLogWriter.Log.WriteLine("Installed package version: {0}", "1.1.0.0");
            InstallLogWriter.Log.Error("failed");
            InstallLogWriter.InitializeLog(string.Empty, true);
            InstallLogWriter.Log.WriteLine("not written");

            // Error lines are expected with an ERROR: prefix, while WriteLine text goes in
            // unchanged.
            Assert.Equal(new[] { "earlier run", "Installed package version: 1.1.0.0", "ERROR: failed" }, File.ReadAllLines(path));
            File.Delete(path);
        }

        [Fact]
        public void TheCheckFileIsWrittenAnewOnlyWhenEnabled()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

            CheckVersionLogWriter.InitializeLog(path, false);
            CheckVersionLogWriter.Log.WriteLine("Sample:1.0.0");
            Assert.False(File.Exists(path));

            File.WriteAllText(path, "earlier run" + Environment.NewLine);
            CheckVersionLogWriter.InitializeLog(path, true);
            CheckVersionLogWriter.Log.WriteLine("Package Version:1.1.0.0");
            Assert.Equal(new[] { "Package Version:1.1.0.0" }, File.ReadAllLines(path));
            File.Delete(path);
        }

        /// <summary>
        /// Keeps formatted lines in memory so the test can see what each level filter let through.
        /// </summary>
        private class ListListener : LogListener
        {
            public readonly List<string> Lines = new List<string>();

            public ListListener(Level level)
            {
                Level = level;
            }

            public override void Write(string line)
            {
                Lines.Add(line);
            }
        }

        [Fact]
        public void EachListenerWritesOnlyMessagesAtOrAboveItsLevel()
        {
            hpLog log = new hpLog();
            ListListener information = new ListListener(Level.Information);
            ListListener traceIn = new ListListener(Level.TraceIn);
            log.Listeners.Add(information);
            log.Listeners.Add(traceIn);

            // TraceIn logs at the lowest level, so only the TraceIn listener gets it; the
            // Information listener takes just the Error message, the only one at or above its
            // level.
            log.TraceIn();
            // The braces would break string.Format, but with no arguments hpLog passes the text
            // through as it is.
            log.Verbose("{ raw output }");
            log.Error("Exception: {0}", "disk full");

            Assert.Single(information.Lines);
            Assert.EndsWith("[Error] Exception: disk full", information.Lines[0]);
            Assert.Equal(3, traceIn.Lines.Count);
            // TraceIn names its caller through StackFrame(1), here the test method itself.
            Assert.EndsWith("Enter EachListenerWritesOnlyMessagesAtOrAboveItsLevel", traceIn.Lines[0]);
            Assert.EndsWith("{ raw output }", traceIn.Lines[1]);
        }

        [Fact]
        public void TheFileListenerTakesItsLevelFromThePolicyKey()
        {
            string appName = "Test " + Guid.NewGuid();
            // A fresh GUID name leaves no policy key to read, so the level passed in stands.
            Assert.Equal(Level.Information, new LogListenerFile(Level.Information, appName, "MinLogLevel", appName + ".log", "MaxLogSize").Level);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\IXVEVO\" + appName))
            {
                // The value is matched against the Level names by Enum.TryParse.
                key.SetValue("MinLogLevel", "TraceIn");
            }

            try
            {
                Assert.Equal(Level.TraceIn, new LogListenerFile(Level.Information, appName, "MinLogLevel", appName + ".log", "MaxLogSize").Level);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\IXVEVO\" + appName);
            }
        }
    }
}
