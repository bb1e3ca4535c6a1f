/*
 * Runs as the WPF application entry point. Application_Startup parses command-line switches into
 * private flags and sets up two logging paths: the static Log and
 * InstallLogWriter/CheckVersionLogWriter. It then loads configuration through MainViewModel and
 * takes a named mutex for each package. After that it either relaunches itself under the active
 * user with different switches, registers or removes a device watcher, or creates MainWindow and
 * hands the slow device and firmware work to a background task. That task reports through
 * ReturnCode and sends every window change and Shutdown call to the dispatcher. Application_Exit
 * turns ReturnCode into the process exit code and ends the process.
 */
#pragma warning disable 1591
#pragma warning disable 419
namespace IXVEVO
{
    using System;
    using System.Reflection;
    using System.Threading;
    using System.Windows;

    using FirmwareInstaller;

    using IXVEVO.Mobile.Shared;

    using Strings = global::FirmwareInstaller.Strings;

    public partial class App : Application
    {
        /// <summary>
        /// Created when the class is first used, with a fixed name and initial ownership requested.
        /// Application_Startup replaces it with a mutex whose name adds the configured package
        /// name, so the single-instance check is done per package.
        /// </summary>
        private static Mutex AppRunningMutex = new Mutex(true, @"Global\{db5aadcc-6c8b-4931-8ab3-507cfec4c277}");

        /// <summary>
        /// Controls whether InitLogs hands InstallLogWriter the resolved file path or an empty
        /// string. -trigger clears it, and the trigger-as-user path sets it back to true before
        /// calling InitLogs again.
        /// </summary>
        private bool log = true;

        /// <summary>
        /// Becomes the process exit code in Application_Exit. It is assigned on the UI thread and
        /// also from the background task started at the end of Application_Startup. Left
        /// unassigned, it stays at its default of 0, which is ERROR_SUCCESS.
        /// </summary>
        public App.ExitCode ReturnCode;
        private bool silent;
        private bool stage;
        private bool nonInteractive;
        private bool force;
        private bool check;
        private bool setupTrigger;
        private bool removeTrigger;
        private bool triggerEvent;
        private bool debugLog;
        private bool userNotify;
        private bool setpower;
        /// <summary>
        /// Set only by the -fatoryModeInstall switch and copied unchanged into
        /// VM.FactoryModeInstall.
        /// </summary>
        private bool fatoryModeInstall;
        /// <summary>
        /// Set by the -autoRelaunchSystem switch that a system-level instance passes when it
        /// relaunches under the user. It is later merged into autoLaunchAfterShutdownUpdate.
        /// </summary>
        private bool autoRelaunchSystem;
        private bool autoShutdown;
        /// <summary>
        /// Selects the auto-launch-after-shutdown path. It is passed to LoadConfiguration,
        /// MainWindow and CheckFirmware, and it suppresses the warning dialogs.
        /// </summary>
        private bool autoLaunchAfterShutdownUpdate;
        private string configPath = string.Empty;
        private string logFilePath = string.Empty;
        /// <summary>
        /// Default name for the version-check file, used when no -checkLogPath: switch is given. It
        /// is handed to CheckVersionLogWriter.InitializeLog together with the check flag.
        /// </summary>
        private string checkFilePath = "HPFI_Version_Check.txt";
        /// <summary>
        /// Raw text after "-p:" on the command line. It is never parsed here, only compared against
        /// VM.Configuration.AllowedValue before being passed to SetPowerSensitivity.
        /// </summary>
        private string powersensitivity = string.Empty;

        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE. EnableDebugRegistry creates it when -debugLog is given,
        /// and Application_Exit deletes the whole tree again.
        /// </summary>
        private const string DEBUG_REG_KEY = @"SOFTWARE\Policies\IXVEVO\IXVEVO Firmware Installer";
        // Exit codes
        public enum ExitCode
        {
            /// <summary>
            /// These numbers are what a caller sees as the process exit code. 0 is also the field
            /// default of ReturnCode, so any path that ends without assigning ReturnCode reports
            /// success.
            /// </summary>
            ERROR_SUCCESS = 0,
            ERROR_INSTALL_FAILED = 101,
            ERROR_LOADING_CONFIGURATION = 102,
            ERROR_LOADING_FIRMWARE_DLLS = 103,
            ERROR_CANNOT_INSTALL = 104,
            ERROR_FIRMWARE_OUT_OF_DATE = 105,
            ERROR_ALREADY_RUNING = 106,
            ERROR_DEVICE_NOT_CONNECTED = 107,
            ERROR_FORCE_NOT_ALLOWED = 108,
            ERROR_UPDATE_CAPACITY = 109,
            ERROR_INVALID_PARAM = 110,
            ERROR_SET_POWER_FAILED = 111,
        }

        // Public Properties

        public static IXVEVO.Mobile.Shared.hpLog Log
        {
            // Assigned only by InitializeLogging, which Application_Startup calls after parameter
            // parsing. Code that runs before that point must not use Log.
            get;
            private set;
        }

        /// <summary>
        /// Created in Application_Startup right after logging starts. It stays null when startup
        /// ends during parameter parsing, which is why Application_Exit checks it before use.
        /// </summary>
        public MainViewModel VM
        {
            get;
            private set;
        }


        #region Initialization
        /// <summary>
        /// Matches each argument case-insensitively against the known switches and sets the
        /// matching flags. An argument that matches nothing is skipped without an error. The method
        /// returns false only when no argument matched at all or when -h/-help is seen. With no
        /// arguments at all it returns true, and the app runs interactively with every flag at its
        /// default.
        /// </summary>
        private bool ParseParams(StartupEventArgs e)
        {
            bool validParam = false;
            if (e.Args.Length == 0)
            {
                return true;
            }

            foreach (string arg in e.Args)
            {
                if (string.Compare(arg, "-s", true) == 0
                        || string.Compare(arg, "-silent", true) == 0)
                {
                    // Each match also sets validParam. The later validParam check therefore fails
                    // only when every argument was unknown.
                    validParam = silent = true;
                }
                else if (string.Compare(arg, "-st", true) == 0
                        || string.Compare(arg, "-stage", true) == 0)
                {
                    validParam = stage = true;
                }
                else if (string.Compare(arg, "-ni", true) == 0
                        || string.Compare(arg, "-noninteractive", true) == 0)
                {
                    validParam = nonInteractive = true;
                }
                else if (string.Compare(arg, "-f", true) == 0
                        || string.Compare(arg, "-force", true) == 0)
                {
                    validParam = force = true;
                }
                else if (string.Compare(arg, "-c", true) == 0
                        || string.Compare(arg, "-check", true) == 0)
                {
                    // -check also forces silent mode. This lets "-c -f" or "-c -st" pass the later
                    // rule that force, stage and autoShutdown need silent or non-interactive mode.
                    validParam = check = true;
                    silent = true;
                }
                else if (string.Compare(arg, "-usernotify", true) == 0)
                {
                    validParam = userNotify = true;
                }
                else if (string.Compare(arg, "-setup", true) == 0)
                {
                    validParam = setupTrigger = true;
                }
                else if (string.Compare(arg, "-remove", true) == 0)
                {
                    validParam = removeTrigger = true;
                }
                else if (string.Compare(arg, "-debugLog", true) == 0)
                {
                    validParam = debugLog = true;
                }
                else if (string.Compare(arg, "-trigger", true) == 0)
                {
                    // -trigger implies silent and turns off the install log file. When the
                    // instance turns out to run as the user, the trigger-as-user branch in
                    // Application_Startup undoes both.
                    validParam = triggerEvent = true;
                    silent = true;
                    log = false;
                }
                else if (string.Compare(arg, "-fatoryModeInstall", true) == 0)
                {
                    validParam = fatoryModeInstall = true;
                }
                else if (string.Compare(arg, "-as", true) == 0
                        || string.Compare(arg, "-autoShutdown", true) == 0)
                {
                    validParam = autoShutdown = true;
                }
                else if (string.Compare(arg, "-h", true) == 0
                    || string.Compare(arg, "-help", true) == 0)
                {
                    // The help text goes to the console, and parsing stops here. Switches after -h
                    // are not examined, and the caller sees ERROR_INVALID_PARAM (110).
                    Console.WriteLine("IXVEVO Firmware One Click Installer: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –noninteractive or –ni");
                    Console.WriteLine("     Runs the installer without user interaction, but still displays the UI.");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –silent or –s");
                    Console.WriteLine("     Runs the installer in silent mode.");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –force or –f");
                    Console.WriteLine("     Forces the installer to flash each firmware piece to the version included in the package, whether that is an upgrade, downgrade, or a re-flash of the same version.");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –check or –c");
                    Console.WriteLine("     Checks if any firmware is out-of-date.Only returns success if all firmware is up-to-date.");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: -stage or - st");
                    Console.WriteLine("Stage firmware on devices and then install firmware while the device is disconnected");
                    Console.WriteLine("");
                    Console.WriteLine("Arguments: -p:< parameter >");
                    Console.WriteLine("Set the time that's required to have the power button pressed before it is registered as a button press (in milliseconds).");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –autoShutDown or -as");
                    Console.WriteLine("Automatically shutdown system after firmware update process is complete.");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –configPath: < filePath >");
                    Console.WriteLine("Specify the path of the configuration file to use instead of looking for HPFIConfig.xml next to the executable.");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –installLogPath: < filePath >");
                    Console.WriteLine("Specify the path of the log file generated during installation");
                    Console.WriteLine("");
                    Console.WriteLine("Argument: –debugLog");
                    Console.WriteLine("Enables Debug Logging for the installer application.");
                    Console.WriteLine("");
                    Console.WriteLine("");
                    // help parameter does not return 'validParam'
                    return false;
                }
                else if (string.Compare(arg, "-autoLaunchAfterShutdownUpdate", true) == 0)
                {
                    validParam = autoLaunchAfterShutdownUpdate = true;
                }
                else if (string.Compare(arg, "-autoRelaunchSystem", true) == 0)
                {
                    validParam = autoRelaunchSystem = true;
                }
                else if (arg.StartsWith("-configPath:", StringComparison.CurrentCultureIgnoreCase))
                {
                    validParam = true;
                    // Splitting on ':' only finds where the switch name ends; the value is taken
                    // as everything after the first colon. For "-configPath:C:\cfg\a.xml",
                    // param1[0] is "-configPath" (11 characters), so Substring(12) returns
                    // "C:\cfg\a.xml" with its drive colon intact. A bare "-configPath:" splits
                    // into two parts and yields an empty path.
                    string[] param1 = arg.Split(':');
                    if (param1.Length >= 2)
                    {
                        configPath = arg.Substring(param1[0].Length + 1);
                    }
                }
                else if (arg.StartsWith("-installLogPath:", StringComparison.CurrentCultureIgnoreCase))
                {
                    validParam = true;
                    string[] param1 = arg.Split(':');
                    if (param1.Length >= 2)
                    {
                        logFilePath = arg.Substring(param1[0].Length + 1);
                    }
                }
                else if (arg.StartsWith("-checkLogPath:", StringComparison.CurrentCultureIgnoreCase))
                {
                    validParam = true;
                    string[] param1 = arg.Split(':');
                    if (param1.Length >= 2)
                    {
                        checkFilePath = arg.Substring(param1[0].Length + 1);
                    }
                }
                else if (arg.StartsWith("-p", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Any argument that starts with -p falls into this branch, case-insensitively,
                    // because it is tested last. It turns on silent mode and the set-power path.
                    // "-p:500" gives powersensitivity "500". A bare "-p" splits into one part and
                    // leaves powersensitivity empty, so the later AllowedValue check decides what
                    // happens.
                    validParam = silent = true;
                    setpower = true;
                    string[] param1 = arg.Split(':');
                    if (param1.Length >= 2)
                    {
                        powersensitivity = arg.Substring(param1[0].Length + 1);
                    }
                }
            }

            if (!validParam)
            {
                Console.WriteLine("Invalid parameter, please type -h or -help for more information");
            }

            return validParam;
        }

        /// <summary>
        /// Works out the final install log path and starts InstallLogWriter. It then writes a
        /// header and one line for each switch that is set, and starts CheckVersionLogWriter.
        /// Application_Startup calls it only after logFilePath may have been filled from the
        /// registry. The trigger-as-user branch calls it a second time after it turns logging back
        /// on.
        /// </summary>
        private void InitLogs()
        {
            if (logFilePath.Length == 0)
            {
                // Use the default path
                logFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log");
            }
            else
            {
                // Environment variables are expanded first. If the result names an existing
                // directory, the process-named file is placed inside it. For example,
                // "%TEMP%\logs" that exists as a folder becomes "<temp>\logs\<process>.log". Any
                // other value is used as a file path as given.
                logFilePath = Environment.ExpandEnvironmentVariables(logFilePath);
                if (System.IO.Directory.Exists(logFilePath))
                {
                    logFilePath = System.IO.Path.Combine(logFilePath, System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log");
                }
            }

            // When log is false (the -trigger case), InstallLogWriter gets an empty path instead
            // of logFilePath.
            InstallLogWriter.InitializeLog(log ? logFilePath : "", true);

            InstallLogWriter.Log.WriteLine("------------------------------------------------------------");
            InstallLogWriter.Log.WriteLine(string.Format("IXVEVO Firmware Installer Version {0}", Assembly.GetExecutingAssembly().GetName().Version));
            if (silent)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Silent]");
            }

            if (nonInteractive)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Non-interactive]");
            }

            if (force)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Force]");
            }

            if (stage)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Stage]");
            }

            if (check)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Check]");
                if (checkFilePath.Length != 0)
                {
                    InstallLogWriter.Log.WriteLine(string.Format("Check File Path: {0}", checkFilePath));
                }
            }

            if (setupTrigger)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Setup]");
            }

            if (removeTrigger)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Remove]");
            }

            if (triggerEvent)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [Trigger]");
            }

            if (debugLog)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [debugLog]");
            }

            if (autoShutdown)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [AutoShutdown]");
            }

            if (userNotify)
            {
                InstallLogWriter.Log.WriteLine("Command-line argument set [UserNotify]");
            }

            if (configPath.Length != 0)
            {
                InstallLogWriter.Log.WriteLine(string.Format("Command-line argument set [Config Path: {0}]", configPath));
            }

            // The check flag goes along with the path, so CheckVersionLogWriter knows whether this
            // run is a -check run.
            CheckVersionLogWriter.InitializeLog(checkFilePath, check);
        }

        /// <summary>
        /// Builds the static Log with two listeners: a trace listener from level TraceIn and a file
        /// listener from level Information. The file listener gets a name, the value name
        /// "MinLogLevel", a file name and the value name "MaxLogSize". "MinLogLevel" is the same
        /// value name that EnableDebugRegistry writes, and EnableDebugRegistry runs before this
        /// method when -debugLog is given.
        /// </summary>
        private static void InitializeLogging()
        {
            Log = new hpLog();
            Log.Listeners.Add(new LogListenerTrace(Level.TraceIn));
            Log.Listeners.Add(new LogListenerFile(Level.Information, "IXVEVO Firmware Installer", "MinLogLevel", "HPFirmwareInstaller.log", "MaxLogSize"));
        }

        /// <summary>
        /// Writes the message at Error level and the source, stack trace and top-frame details at
        /// Verbose. StackTrace(ex, true) reads file information, so frame 0 gives the type of the
        /// method that threw. Its line and column come out as 0 when no symbol information is
        /// available.
        /// </summary>
        public static void LogException(Exception ex)
        {
            Log.Error("Exception: {0}", ex.Message.ToString().Trim());
            Log.Verbose("Source: {0}", ex.Source.ToString().Trim());
            Log.Verbose("Stack Trace: {0}", ex.StackTrace.ToString().Trim());
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex, true);
            Log.Verbose("Method: {0}", st.GetFrame(0).GetMethod().ReflectedType.FullName);
            Log.Verbose("Line: {0}", st.GetFrame(0).GetFileLineNumber());
            Log.Verbose("Col: {0}", st.GetFrame(0).GetFileColumnNumber());
        }

        /// <summary>
        /// Opens the debug key for writing, or creates it when missing, and sets the LoggingType
        /// and MinLogLevel values as strings. Any failure, such as missing rights to
        /// HKEY_LOCAL_MACHINE, is reported on the console only, and startup goes on.
        /// </summary>
        private static void EnableDebugRegistry()
        {
            try
            {
                Microsoft.Win32.RegistryKey debugKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DEBUG_REG_KEY, true);
                if (debugKey == null)
                {
                    debugKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DEBUG_REG_KEY);
                }

                debugKey.SetValue("LoggingType", "File", Microsoft.Win32.RegistryValueKind.String);
                debugKey.SetValue("MinLogLevel", "TraceIn", Microsoft.Win32.RegistryValueKind.String); // we can have trace in app temporarily for debug
                debugKey.Close();
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to enable Debug Registry. Debug logs may not be generated.");
            }
        }

        /// <summary>
        /// Writes the assembly path, assembly and file versions, and the file's last write time to
        /// Log, between separator lines. It runs right after InitializeLogging, so every run's log
        /// starts with this block.
        /// </summary>
        private static void LogStartupInfo()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            Log.Information("---------------------------------------------------------------------------------------------------");
            Log.Information("Assembly Location  : {0}", asm.Location);
            Log.Information("Assembly Version   : {0}", asm.GetName().Version);
            Log.Information("File Version       : {0}", System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).FileVersion);
            Log.Information("Assembly Timestamp : {0}", new System.IO.FileInfo(asm.Location).LastWriteTime);
            Log.Information("---------------------------------------------------------------------------------------------------");
        }

        // Event handler for the Application startup event
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // A false result covers both bad switches and -h. In both cases the app exits with
            // code 110 before any logging or configuration is set up.
            if (!this.ParseParams(e))
            {
                ReturnCode = ExitCode.ERROR_INVALID_PARAM;
                Shutdown();
                return;
            }

            // The debug key is written before InitializeLogging creates the listeners.
            if (debugLog)
            {
                EnableDebugRegistry();
            }

            InitializeLogging();
            LogStartupInfo();

            VM = new MainViewModel();

            // Check force combined with other incompatible options
            if ((force || stage || autoShutdown) && !(silent || nonInteractive))
            {
                Log.Error("The -st, -f, and -autoShutdown command line parameters are only supported for -silent mode or -nonInteractive mode, not interactive mode. Exiting. ");
                ReturnCode = ExitCode.ERROR_INVALID_PARAM;
                Shutdown();
                return;
            }

            // Check that windows registry was opened/create and in the same time log version info
            if (!VM.WinRegistry.IsOpened)
            {
                Log.Error(string.Format("Failed to open/create application Windows registry key - {0}", VM.WinRegistry.LastError));
            }

            // A log location from the registry is used only when the command line gave none. This
            // has to happen before InitLogs, which fixes the path.
            if (logFilePath.Length == 0 && VM.WinRegistry.LogFileLocation != null && VM.WinRegistry.LogFileLocation.Length != 0)
            {
                logFilePath = VM.WinRegistry.LogFileLocation;
            }

            InitLogs();
            // Loads the configuration from configPath, or from the default place when configPath
            // is empty. On failure, the message box appears only in a fully interactive run;
            // silent, non-interactive, setup and remove runs just exit with 102.
            bool success = VM.LoadConfiguration(configPath, autoLaunchAfterShutdownUpdate);

            if (!success)
            {
                if (!(silent || nonInteractive || setupTrigger || removeTrigger))
                {
                    MessageBox.Show(Strings.Error_Configuration, "IXVEVO Firmware Installer", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                ReturnCode = ExitCode.ERROR_LOADING_CONFIGURATION;
                Shutdown();
                return;
            }

            // The registry can turn force on but never off. This happens after the silent-mode
            // rule above, so a registry force value is not tied to silent or non-interactive mode.
            // It is still checked against ForceAllowed below.
            if (!force && VM.WinRegistry.Force)
            {
                // Apply force option from registry
                force = true;
            }

            try
            {
                // Check for existing instance of app
                AppRunningMutex = new Mutex(true, @"Global\{db5aadcc-6c8b-4931-8ab3-507cfec4c277}" + VM.Configuration.PackageName);
                if (!(AppRunningMutex.WaitOne(TimeSpan.Zero, true) || userNotify))
                {
                    ReturnCode = ExitCode.ERROR_ALREADY_RUNING;
                    Shutdown();
                    return;
                }
            }
            catch (Exception)
            {
                // Already an instance of HPFirmwareInstaller Running.
                ReturnCode = ExitCode.ERROR_ALREADY_RUNING;
                Shutdown();
                return;
            }

            /* We had admin rights. try to launch as user.
            */
            if (setupTrigger && !ProcessLauncher.IsRunningAsSystem())
            {
                // The mutex is released first so the new process can take it in its own check. The
                // exit code only says whether the launch succeeded, not how the relaunched
                // instance ends.
                AppRunningMutex.ReleaseMutex();  //Release Mutex before starting another instance of Install Application 
                bool res = ProcessLauncher.LaunchProcessAsActiveUserWithAdminRights(String.Format("\"{0}\" -setup", Assembly.GetEntryAssembly().Location));
                this.ReturnCode = res ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                Shutdown();
                return;
            }

            // Comes after the registry merge, so force from either source is refused with 108 when
            // the configuration does not allow it.
            if (force && !this.VM.Configuration.ForceAllowed)
            {
                InstallLogWriter.Log.Error("Force option disabled. Firmware downgrade or re-flash not possible on this device.");
                ReturnCode = ExitCode.ERROR_FORCE_NOT_ALLOWED;
                Shutdown();
                return;
            }

            VM.Force = force;
            VM.Radio_UpdateOffline = stage; // Initial setting if supported
            VM.FactoryModeInstall = fatoryModeInstall;
            // Setup and remove runs only register or unregister the device watcher and then exit.
            // If both switches are given, setup wins. The exit code is 0 or 101 based on success.
            if (setupTrigger || removeTrigger)
            {
                if (setupTrigger)
                {
                    InstallLogWriter.Log.WriteLine("Setting up device watcher");
                    // Registry state is reset before new watchers are added. DeviceVID and
                    // DevicePID are read at the same index i, so DevicePID needs at least as many
                    // entries as DeviceVID.
                    VM.WinRegistry.Reset();

                    for (int i = 0; i < VM.Configuration.DeviceVID.Count; ++i)
                    {
                        success = OnDemand.Setup(VM.Configuration.PackageName, VM.Configuration.DeviceVID[i], VM.Configuration.DevicePID[i]);
                    }
                }
                else if (removeTrigger)
                {
                    InstallLogWriter.Log.WriteLine("Removing device watcher");
                    success = OnDemand.Remove(VM.Configuration.PackageName);
                }

                ReturnCode = success ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                Shutdown();
                return;
            }

            // The masking keeps only the shutdown-update bit. For example, if
            // UpdateFirmwareAutoShutdown holds both SHUTDOWN_UPDATE_BIT and SILENT_UPDATE_BIT, the
            // AND leaves SHUTDOWN_UPDATE_BIT and the test passes. A value without that bit gives 0
            // and skips this block.
            if (autoLaunchAfterShutdownUpdate && (VM.WinRegistry.UpdateFirmwareAutoShutdown & VM.WinRegistry.SHUTDOWN_UPDATE_BIT) == VM.WinRegistry.SHUTDOWN_UPDATE_BIT)
            {
                // check from the Windows event logs whether the system sleep state was S4/S5,
                // even the device without S4 or S5, it also log event
                if (VM.ReadKernelPowerEventLog() || VM.ReadPowerTroubleshooterEventLog())
                {
                    Log.Information("Get S4 S5 from Windows Event log and auto launch from system");
                    if (ProcessLauncher.IsRunningAsSystem())
                    {
                        // A system-level instance cannot show UI to the user. It hands the run to
                        // a user-level copy started with -autoRelaunchSystem, which skips this
                        // event-log block because that switch does not set
                        // autoLaunchAfterShutdownUpdate until the merge below.
                        AppRunningMutex.ReleaseMutex();
                        bool res = ProcessLauncher.LaunchProcessAsActiveUserWithAdminRights(String.Format("\"{0}\" -autoRelaunchSystem", Assembly.GetEntryAssembly().Location));
                        ReturnCode = res ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                        Shutdown();
                        return;
                    }
                }
                else
                {
                    // With no matching event found, the app exits without assigning ReturnCode, so
                    // the exit code is 0. When events are found but the instance is not running as
                    // system, execution goes on past this block.
                    Log.Information("Didn't get S4 S5 from Windows Event log");
                    Shutdown();
                    return;
                }
            }

            // A trigger that finds the shutdown-update bit set does no device work itself. It
            // starts a user-level instance with -autoLaunchAfterShutdownUpdate and adds -s when
            // SILENT_UPDATE_BIT is also set.
            if (triggerEvent && (VM.WinRegistry.UpdateFirmwareAutoShutdown & VM.WinRegistry.SHUTDOWN_UPDATE_BIT) == VM.WinRegistry.SHUTDOWN_UPDATE_BIT)
            {
                Log.Verbose("Will relaunch as auto launch after shutdown.");
                AppRunningMutex.ReleaseMutex();
                if ((VM.WinRegistry.UpdateFirmwareAutoShutdown & VM.WinRegistry.SILENT_UPDATE_BIT) == VM.WinRegistry.SILENT_UPDATE_BIT)
                {
                    success = ProcessLauncher.LaunchProcessAsActiveUserWithAdminRights(String.Format("\"{0}\" -autoLaunchAfterShutdownUpdate -s", Assembly.GetEntryAssembly().Location));
                }
                else
                {
                    success = ProcessLauncher.LaunchProcessAsActiveUserWithAdminRights(String.Format("\"{0}\" -autoLaunchAfterShutdownUpdate", Assembly.GetEntryAssembly().Location));
                }
                ReturnCode = success ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                Shutdown();
                return;
            }

            // Merged only after the event-log and trigger relaunch checks. A -autoRelaunchSystem
            // instance therefore skips those checks but then behaves like an auto-launch run for
            // the window, the CheckFirmware call and the scheduler-task cleanup.
            autoLaunchAfterShutdownUpdate |= autoRelaunchSystem;

            if (triggerEvent)
            {
                // From here on, a trigger run always has userNotify set, silent cleared and file
                // logging back on. The log is started again because -trigger had turned file
                // logging off during the first InitLogs call.
                if (!ProcessLauncher.IsRunningAsSystem())
                {
                    // We are running in a trigger as a the user, so set up the command line arguments for userNotify only, and then proceed below
                    userNotify = true;
                    silent = false;
                    log = true;
                    InitLogs();
                }
                else
                {
                    // Otherwise we're running in a trigger as system. Need to relaunch with special argument for user notification.
                    InstallLogWriter.Log.WriteLine("Device connected and version out of date. Relaunch and display to user.");
                    Log.Verbose("Will relaunch as user notification.");
                    AppRunningMutex.ReleaseMutex();  //Release Mutex before starting another instance of Install Application
                    bool res = ProcessLauncher.LaunchProcessAsActiveUserWithAdminRights(String.Format("\"{0}\" -usernotify", Assembly.GetEntryAssembly().Location));
                    ReturnCode = res ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;
                    Shutdown();
                    return;
                }
            }

            // Platform and battery details are logged once per run. The warning logic below uses
            // the same IsNoBatteryOnSystem query.
            Log.Information("Platform :" + VM.GetCurrentChassisType().ToString());
            Log.Information("Run on Battery :" + VM.IsRunningOnBattery().ToString());
            Log.Information("Battery Charge Status : " + VM.GetBatteryChargeStatus());
            Log.Information("No battery on System : " + VM.IsNoBatteryOnSystem().ToString());
            // Create main window
            MainWindow wnd = new MainWindow(VM, nonInteractive, userNotify, autoLaunchAfterShutdownUpdate);
            // if -s -silent, skip this step
            if (!silent && !userNotify)
            {
                string title = Strings.Warning_Title_Peripheral;
                string product = VM.Configuration.ProjectName;
                // 3 cases of packages update in shutdown when a battery does not exist on system:
                // 1. package requires shutdown update and "DetectPlatformForUpdateMode"= true
                // 2. package requires shutdown update and "AllowedFirmwareUpdateMode"=true
                // 3. package requires shutdown update and "DetectPlatformForUpdateMode"=false and "AllowedFirmwareUpdateMode"=false
                if ((VM.Configuration.DetectPlatformForUpdateMode && VM.IsNoBatteryOnSystem()) // case 1
                 || (VM.Configuration.AllowedFirmwareUpdateMode && !VM.Configuration.DetectPlatformForUpdateMode)) // case 2&3
                {
                    if (!autoLaunchAfterShutdownUpdate)
                    {
                        if (VM.Configuration.PopupAllowed && (!nonInteractive)) //Single or combined
                        {
                            WindowWarning warningWindow = new WindowWarning(Strings.Warning_GenericMessage
                                                                        + " "
                                                                        + Strings.Warning_Message_Display_Shutdown_Update,
                                                                        title, product);
                            warningWindow.ShowDialog();
                            // A ret of 1 from the dialog ends the app without changing ReturnCode,
                            // so the exit code is 0.
                            if (warningWindow.ret == 1)
                            {
                                Shutdown();
                                return;
                            }
                        }
                    }
                }
                else if (VM.Configuration.DetectPlatformForUpdateMode && !VM.IsNoBatteryOnSystem() // shutdown update support with battery 
                        && !autoLaunchAfterShutdownUpdate)
                {
                    if (VM.Configuration.PopupAllowed && (!nonInteractive)) //Single or combined
                    {
                        WindowWarning warningWindow = new WindowWarning(Strings.Warning_GenericMessage, title, product);
                        warningWindow.ShowDialog();
                        if (warningWindow.ret == 1)
                        {
                            Shutdown();
                            return;
                        }
                    }
                }
                else if (VM.Configuration.PopupAllowed && (!nonInteractive) && !autoLaunchAfterShutdownUpdate) //Single or combined
                {
                    string message = Strings.Warning_GenericMessage;
                    if (VM.Configuration.PopupMessage != null)
                    {
                        message = VM.Configuration.PopupMessage;
                    }
                    WindowWarning warningWindow = new WindowWarning(message, title, product);
                    warningWindow.ShowDialog();
                    if (warningWindow.ret == 1)
                    {
                        Shutdown();
                        return;
                    }
                }
                // Reached on every path of the interactive block that does not exit, including
                // auto-launch runs where no dialog was shown.
                wnd.Show();
            }

            // Only a trigger run that became a user notification gets here. Its userNotify flag
            // kept it out of the block above, so the window is shown here instead.
            if (triggerEvent)
            {
                wnd.Show();
            }

            // Device checks, firmware loading and installing run off the UI thread. For that
            // reason every window access and every Shutdown call below goes through
            // App.Current.Dispatcher.Invoke. Interactive runs that reach the end of this task
            // simply leave the window open for the user.
            System.Threading.Tasks.Task.Run(() =>
            {
                this.VM.CanOfflineVisible = this.VM.Configuration.HideStageOption == true ? Visibility.Hidden : Visibility.Visible;

                success = this.VM.CheckForDevice();
                if (!success)
                {
                    InstallLogWriter.Log.WriteLine("Device not connected.");
                    // Only unattended or notify runs exit with 107. In an interactive run the
                    // window stays open, and the task ends without touching ReturnCode.
                    if (userNotify || nonInteractive || silent)
                    {
                        ReturnCode = ExitCode.ERROR_DEVICE_NOT_CONNECTED;
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            Shutdown();
                        });
                    }

                    return;
                }

                // Notify and trigger runs first check whether the package is newer than the
                // installed firmware. When nothing is out of date they exit with 0 before doing
                // any capacity check or install work.
                if (triggerEvent || userNotify)
                {
                    if (triggerEvent)
                    {
                        // Wait 30 seconds for device to enumerate before continuing for trigger.
                        System.Threading.Thread.Sleep(30 * 1000);
                    }

                    this.VM.LoadFirmwareDLLs();

                    this.VM.CheckFirmware(false);
                    this.VM.CheckPackageFirmware(true);
                    if (!this.VM.PackageVersionOutOfDate)
                    {
                        Log.Verbose("Package version up-to-date");
                        InstallLogWriter.Log.WriteLine("Package version up-to-date");
                        // With FlashDisableOnSuccess set, an up-to-date trigger run also clears
                        // the registry state and removes the device watcher, so it does not fire
                        // again.
                        if (triggerEvent && VM.WinRegistry.FlashDisableOnSuccess)
                        {
                            VM.WinRegistry.Reset();
                            InstallLogWriter.Log.WriteLine("Removing device watcher");
                            OnDemand.Remove(VM.Configuration.PackageName);
                        }
                        ReturnCode = ExitCode.ERROR_SUCCESS;
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            Shutdown();
                        });
                        return;
                    }

                    Log.Verbose("Package version out-of-date");
                    InstallLogWriter.Log.WriteLine("Package version out-of-date");
                }

                // check if update is allowed
                success = this.VM.CheckUpdateCapacity();
                // A host that fails CheckUpdateCapacity makes unattended and notify runs exit with
                // 109. An interactive run keeps its window open.
                if (!success)
                {
                    InstallLogWriter.Log.WriteLine("The host PC can not update firmware.");
                    if (userNotify || nonInteractive || silent)
                    {
                        ReturnCode = ExitCode.ERROR_UPDATE_CAPACITY;
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            Shutdown();
                        });
                    }

                    return;
                }

                // While StartHookFM0Workaround runs, the progress bar is shown. It is hidden again
                // afterwards on the dispatcher, because this code runs on the worker thread.
                success = VM.IsHookFM0Workaround();
                if (success)
                {
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = System.Windows.Visibility.Visible;
                    });
                    this.VM.StartHookFM0Workaround();
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = System.Windows.Visibility.Hidden;
                    });
                }

                // Loaded again here even if the notify branch already loaded them. A failure
                // always exits with 103, and the message box is added only in a fully interactive
                // run.
                success = this.VM.LoadFirmwareDLLs();
                if (!success)
                {
                    if (!silent && !nonInteractive && !userNotify)
                    {
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Strings.Error_LoadFirmware, "IXVEVO Firmware Installer", MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                    }

                    InstallLogWriter.Log.WriteLine("Error loading firmware DLLs");
                    ReturnCode = ExitCode.ERROR_LOADING_FIRMWARE_DLLS;
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                    return;
                }

                App.Current.Dispatcher.Invoke(() =>
                {
                    wnd.Table.Items.Refresh();
                });

                this.VM.AddVersionInfo();

                // A notify run stops here. It shows the estimated time and the window, leaves
                // ReturnCode unset and lets the user decide from the UI.
                if (userNotify)
                {
                    InstallLogWriter.Log.WriteLine("Displaying user notification dialog");
                    this.VM.ShowApproximateTime();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.Show();
                    });
                    return;
                }

                VM.CheckFirmware(autoLaunchAfterShutdownUpdate);

                // After an auto-launch run has checked firmware, the shutdown-update flag is
                // cleared to 0 and the scheduler task is removed. This keeps the next shutdown
                // from starting the update again.
                if (autoLaunchAfterShutdownUpdate && (VM.WinRegistry.UpdateFirmwareAutoShutdown & VM.WinRegistry.SHUTDOWN_UPDATE_BIT) == VM.WinRegistry.SHUTDOWN_UPDATE_BIT)
                {
                    VM.WinRegistry.UpdateFirmwareAutoShutdown = 0;
                    // remove Scheule task and system will sleep normally when this update is over
                    success = OnDemand.RemoveSchedulerTask(VM.Configuration.PackageName, true);
                }

                // -check never installs. It exits with 105 when any firmware is out of date and
                // otherwise leaves ReturnCode at 0.
                if (check)
                {
                    InstallLogWriter.Log.WriteLine("Checking firmware versions");
                    this.VM.SetAndVerifyPackageVersion(true);
                    if (this.VM.AnyOutOfDate)
                    {
                        InstallLogWriter.Log.WriteLine("Some firmware out-of-date");
                        ReturnCode = ExitCode.ERROR_FIRMWARE_OUT_OF_DATE;
                    }
                    else
                    {
                        InstallLogWriter.Log.WriteLine("Firmware up-to-date");
                    }

                    App.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                    return;
                }

                if (setpower)
                {
                    InstallLogWriter.Log.WriteLine("Set Power Sensitivity");

                    // Install a supported/out-of-date dmc first
                    if (this.VM.PackageVersionOutOfDate)
                    {
                        InstallLogWriter.Log.WriteLine("Some firmware out-of-date");
                        success = this.VM.Install(false);
                        System.Threading.Thread.Sleep(25 * 1000);
                        success = this.VM.CheckForDevice();
                    }

                    if (!this.VM.Configuration.AllowedValue.Contains(powersensitivity))
                    {
                        Log.Error(string.Format("Invalid value for set power sensitivity ({0}) ...", this.VM.Configuration.AllowedValue));
                        ReturnCode = ExitCode.ERROR_INVALID_PARAM;
                    }
                    else
                    {
                        foreach (FirmwareDisplay fw in this.VM.DisplayList)
                        {
                            // Version.Parse compares the parts as numbers. For example, installed
                            // "1.2.3" against required "1.10.0" gives 2 < 10, so the run exits
                            // with 105 and the power setting is not applied.
                            if (fw.DisplayName == this.VM.Configuration.DMCDisplayName &&
                                Version.Parse(fw.InstalledVersion) < Version.Parse(this.VM.Configuration.DMCVersion))
                            {
                                Log.Error("Some firmware out-of-date");
                                ReturnCode = ExitCode.ERROR_FIRMWARE_OUT_OF_DATE;
                                break;
                            }
                        }

                        // ReturnCode is only ever 105 at this point when the loop above found an
                        // old firmware piece.
                        if (ReturnCode != ExitCode.ERROR_FIRMWARE_OUT_OF_DATE)
                        {
                            if (!this.VM.SetPowerSensitivity(powersensitivity))
                            {
                                ReturnCode = ExitCode.ERROR_SET_POWER_FAILED;
                            }
                        }
                    }
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                    return;
                }

                // Unattended install: 104 when not every item can be installed. Otherwise the exit
                // code is 0 or 101 from Install. The progress bar is visible only while Install
                // runs.
                if (nonInteractive || silent)
                {
                    if (!this.VM.CanInstallAll)
                    {
                        InstallLogWriter.Log.WriteLine("Cannot install");
                        ReturnCode = ExitCode.ERROR_CANNOT_INSTALL;
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            Shutdown();
                        });
                        return;
                    }

                    App.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = System.Windows.Visibility.Visible;
                    });
                    success = this.VM.Install(false);
                    ReturnCode = success ? ExitCode.ERROR_SUCCESS : ExitCode.ERROR_INSTALL_FAILED;

                    App.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.ProgressBarStatus.Visibility = System.Windows.Visibility.Hidden;
                    });
                    // When the install leaves work for a shutdown update, SetUpdateShutDown
                    // receives the -autoShutdown flag, and only then does the app exit.
                    if (this.VM.RemainUserToShutDownUpdate)
                    {
                        this.VM.SetUpdateShutDown(this.autoShutdown);
                    }
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        Shutdown();
                    });
                    return;
                }
            });
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // The debug key is removed together with everything under it, including values that
            // existed before this run. Debug logging set up by -debugLog therefore lasts for this
            // run only.
            if (debugLog)
            {
                using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DEBUG_REG_KEY))
                {
                    if (registryKey != null)
                    {
                        registryKey.Close();
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(DEBUG_REG_KEY);
                    }
                }
            }

            // Environment.Exit ends the process without waiting for the worker thread, and reports
            // the return code set on e.
            e.ApplicationExitCode = (int)this.ReturnCode;
            // For 106 and 110 the method only sets the exit code. The install-log line, the
            // registry error code, mutex disposal and Environment.Exit are all skipped, and the
            // normal Shutdown path returns the code.
            if (this.ReturnCode != ExitCode.ERROR_ALREADY_RUNING && this.ReturnCode != ExitCode.ERROR_INVALID_PARAM)
            {
                InstallLogWriter.Log.WriteLine("Application Exiting. Return code: {0}", e.ApplicationExitCode);
                try
                {
                    if (this.VM != null)
                    {
                        // The final code is also stored through WinRegistryWithSerial. This
                        // happens before the mutex is disposed and the process ends.
                        this.VM.WinRegistryWithSerial.ErrorCode = (int)this.ReturnCode;
                    }
                    AppRunningMutex.Dispose();
                    Current.Shutdown();
                    Environment.Exit(e.ApplicationExitCode);
                }
                catch (Exception ex)
                {
                    Log.Error("Exception while closing Application : {0}", ex.ToString());
                }
            }
        }
        #endregion
    }
}
#pragma warning restore 419
#pragma warning restore 1591
