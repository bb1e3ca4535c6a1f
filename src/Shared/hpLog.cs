namespace IXVEVO.Mobile.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Levels in rising order: a listener writes a message whose level is at least its own.
    /// </summary>
    public enum Level
    {
        TraceIn,
        Verbose,
        Information,
        Error,
    }

    /// <summary>
    /// The application log: hands each message to every listener whose level lets it through.
    /// </summary>
    public class hpLog
    {
        public List<LogListener> Listeners { get; } = new List<LogListener>();

        public void TraceIn()
        {
            Write(Level.TraceIn, "Enter " + new StackFrame(1).GetMethod().Name);
        }

        public void TraceOut()
        {
            Write(Level.TraceIn, "Exit " + new StackFrame(1).GetMethod().Name);
        }

        public void Verbose(string format, params object[] args)
        {
            Write(Level.Verbose, format, args);
        }

        public void Information(string format, params object[] args)
        {
            Write(Level.Information, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(Level.Error, format, args);
        }

        private void Write(Level level, string format, params object[] args)
        {
            string message = args.Length == 0 ? format : string.Format(format, args);
            foreach (LogListener listener in Listeners)
            {
                if (level >= listener.Level)
                {
                    listener.Write(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message));
                }
            }
        }
    }

    public abstract class LogListener
    {
        public Level Level { get; protected set; }

        public abstract void Write(string line);
    }

    /// <summary>
    /// Writes to System.Diagnostics.Trace.
    /// </summary>
    public class LogListenerTrace : LogListener
    {
        public LogListenerTrace(Level level)
        {
            Level = level;
        }

        public override void Write(string line)
        {
            Trace.WriteLine(line);
        }
    }

    /// <summary>
    /// Writes to a file in the temp folder. Its level and size cap come from the policy key
    /// HKLM\SOFTWARE\Policies\IXVEVO\&lt;appName&gt;; without the key the given level is used.
    /// A file that has reached the cap is started anew.
    /// </summary>
    public class LogListenerFile : LogListener
    {
        private const long DEFAULT_MAX_SIZE = 10 * 1024 * 1024;
        private readonly object sync = new object();
        private readonly long maxSize = DEFAULT_MAX_SIZE;
        private readonly string filePath;

        public LogListenerFile(Level level, string appName, string levelValueName, string fileName, string maxSizeValueName)
        {
            Level = level;
            filePath = Path.Combine(Path.GetTempPath(), fileName);
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\IXVEVO\" + appName))
            {
                if (key != null)
                {
                    Level policyLevel;
                    if (Enum.TryParse(Convert.ToString(key.GetValue(levelValueName)), out policyLevel))
                    {
                        Level = policyLevel;
                    }

                    maxSize = Convert.ToInt64(key.GetValue(maxSizeValueName, DEFAULT_MAX_SIZE));
                }
            }
        }

        public override void Write(string line)
        {
            lock (sync)
            {
                try
                {
                    if (File.Exists(filePath) && new FileInfo(filePath).Length >= maxSize)
                    {
                        File.Delete(filePath);
                    }

                    File.AppendAllText(filePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // Logging never stops the installer.
                }
            }
        }
    }
}
