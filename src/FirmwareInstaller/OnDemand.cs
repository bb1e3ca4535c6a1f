namespace IXVEVO.FirmwareInstaller
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Microsoft.Win32.TaskScheduler;

    /// <summary>
    /// Registers and removes the scheduled tasks that start the installer on device connection or after a shutdown update.
    /// </summary>
    public static class OnDemand
    {
        private const string FOLDER_NAME = "IXVEVO Firmware Installer";

        // Well-known SID of the INTERACTIVE group (users logged on interactively).
        private const string INTERACTIVE_GROUP = "S-1-5-4";

        // Event 400 of this log: a device was configured.
        private const string PNP_LOG = "Microsoft-Windows-Kernel-PnP/Configuration";
        private const string PNP_SOURCE = "Microsoft-Windows-Kernel-PnP";
        private const int DEVICE_CONFIGURED_EVENT = 400;

        // Event queries cannot match part of a device id, so the task fires on every configured
        // device and the -trigger run itself looks for this VID and PID.
        public static bool Setup(string packageName, string vid, string pid)
        {
            string taskName = string.Format("{0} VID_{1} PID_{2}", packageName, vid, pid);
            return Register(taskName, "-trigger", new EventTrigger(PNP_LOG, PNP_SOURCE, DEVICE_CONFIGURED_EVENT), true);
        }

        public static bool Remove(string packageName)
        {
            return Delete(name => name.StartsWith(packageName + " VID_", StringComparison.OrdinalIgnoreCase));
        }

        public static bool SetupSchedulerTask(string packageName, bool runAsSystem, bool silent)
        {
            string arguments = silent ? "-autoLaunchAfterShutdownUpdate -s" : "-autoLaunchAfterShutdownUpdate";
            return Register(ShutdownTaskName(packageName, runAsSystem), arguments, new LogonTrigger(), runAsSystem);
        }

        public static bool RemoveSchedulerTask(string packageName, bool runAsSystem)
        {
            string taskName = ShutdownTaskName(packageName, runAsSystem);
            return Delete(name => string.Equals(name, taskName, StringComparison.OrdinalIgnoreCase));
        }

        private static string ShutdownTaskName(string packageName, bool runAsSystem)
        {
            return packageName + " Shutdown Update" + (runAsSystem ? " (System)" : string.Empty);
        }

        // Creates or updates a task in the installer's folder that runs this exe with the given arguments.
        private static bool Register(string taskName, string arguments, Trigger trigger, bool runAsSystem)
        {
            try
            {
                string exePath = Assembly.GetEntryAssembly().Location;
                using (TaskService service = new TaskService())
                {
                    TaskDefinition task = service.NewTask();
                    task.Triggers.Add(trigger);
                    task.Actions.Add(new ExecAction(exePath, arguments, Path.GetDirectoryName(exePath)));
                    task.Principal.RunLevel = TaskRunLevel.Highest;
                    task.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    task.Settings.DisallowStartIfOnBatteries = false;
                    task.Settings.StopIfGoingOnBatteries = false;

                    TaskFolder folder = service.RootFolder.CreateFolder(FOLDER_NAME, null, false);
                    folder.RegisterTaskDefinition(
                        taskName,
                        task,
                        TaskCreation.CreateOrUpdate,
                        runAsSystem ? "SYSTEM" : INTERACTIVE_GROUP,
                        null,
                        runAsSystem ? TaskLogonType.ServiceAccount : TaskLogonType.Group);
                }

                return true;
            }
            catch (Exception ex)
            {
                IXVEVO.App.Log.Error("Could not register task {0}: {1}", taskName, ex.Message);
                return false;
            }
        }

        // Deletes the tasks in the installer's folder whose names match; true when none are left.
        private static bool Delete(Func<string, bool> match)
        {
            try
            {
                using (TaskService service = new TaskService())
                {
                    TaskFolder folder = service.GetFolder("\\" + FOLDER_NAME);
                    if (folder != null)
                    {
                        foreach (string name in folder.Tasks.Select(t => t.Name).Where(match).ToList())
                        {
                            folder.DeleteTask(name, false);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                IXVEVO.App.Log.Error("Could not delete tasks: {0}", ex.Message);
                return false;
            }
        }
    }
}
