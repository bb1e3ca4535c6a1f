namespace IXVEVO.FirmwareInstaller
{
    using System;
    using System.IO;

    /// <summary>
    /// A text file written line by line. It writes nothing when it is not enabled or has no path.
    /// </summary>
    public class LogWriter
    {
        private readonly object sync = new object();
        private readonly string path;

        protected LogWriter(string path, bool enabled, bool append)
        {
            this.path = enabled && !string.IsNullOrEmpty(path) ? path : null;
            if (this.path != null && !append)
            {
                File.WriteAllText(this.path, string.Empty);
            }
        }

        public void WriteLine(string line)
        {
            if (path == null)
            {
                return;
            }

            lock (sync)
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        public void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(format, args));
        }

        public void Error(string line)
        {
            WriteLine("ERROR: " + line);
        }
    }

    /// <summary>
    /// The install log, appended to run after run (-installLogPath: or the registry's LogFileLocation).
    /// </summary>
    public class InstallLogWriter : LogWriter
    {
        private InstallLogWriter(string path, bool enabled) : base(path, enabled, true)
        {
        }

        public static InstallLogWriter Log { get; private set; } = new InstallLogWriter(string.Empty, false);

        public static void InitializeLog(string path, bool enabled)
        {
            Log = new InstallLogWriter(path, enabled);
        }
    }

    /// <summary>
    /// The -check result file: "Name:InstalledVersion" lines and "Package Version:x", written anew
    /// by each run that checks.
    /// </summary>
    public class CheckVersionLogWriter : LogWriter
    {
        private CheckVersionLogWriter(string path, bool enabled) : base(path, enabled, false)
        {
        }

        public static CheckVersionLogWriter Log { get; private set; } = new CheckVersionLogWriter(string.Empty, false);

        public static void InitializeLog(string path, bool enabled)
        {
            Log = new CheckVersionLogWriter(path, enabled);
        }
    }
}
