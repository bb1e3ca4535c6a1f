/*
 * Keeps one open registry key under HKLM, which starts at ROOT_KEY and is replaced by
 * SwitchToSubKey. Each property maps to one named value. While no key is open, reads return
 * defaults and writes do nothing. Numbers and flags are stored as DWORDs, with any nonzero value
 * reading as true. Dates are stored as round-trip "o" strings.
 */
namespace IXVEVO.FirmwareInstaller
{
    using System;
    using System.Globalization;

    using Microsoft.Win32;

    /// <summary>
    /// The installer's state under HKLM\SOFTWARE\IXVEVO\IXVEVO Firmware Installer, one subkey per
    /// package or device serial number. Each value is read and written through a property.
    /// </summary>
    public class HPFirmwareWinRegistry
    {
        /// <summary>
        /// This path is relative to HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string ROOT_KEY = @"SOFTWARE\IXVEVO\IXVEVO Firmware Installer";

        // Bits of UpdateFirmwareAutoShutdown.
        public readonly int SHUTDOWN_UPDATE_BIT = 1;
        /// <summary>
        /// This flag is a separate bit from SHUTDOWN_UPDATE_BIT (1), so a stored value of 3 means
        /// both are set and 2 means silent only.
        /// </summary>
        public readonly int SILENT_UPDATE_BIT = 2;

        /// <summary>
        /// This key stays null if the first open fails, and every read and write goes through it.
        /// </summary>
        private RegistryKey key;

        public HPFirmwareWinRegistry()
        {
            SwitchToSubKey(string.Empty);
        }

        public bool IsOpened
        {
            get { return key != null; }
        }

        public string LastError { get; private set; }

        // Opens, creating it when needed, the subkey of the root key; an empty name opens the root.
        public void SwitchToSubKey(string name)
        {
            try
            {
                // CreateSubKey opens the subkey if it exists and creates it otherwise. On failure,
                // for example without rights to write HKLM, the previous key stays open.
                RegistryKey subKey = Registry.LocalMachine.CreateSubKey(string.IsNullOrEmpty(name) ? ROOT_KEY : ROOT_KEY + @"\" + name);
                // The old key is closed only after the new one has opened.
                key?.Close();
                key = subKey;
                LastError = string.Empty;
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
        }

        // Clears the failed attempts that the device watcher counts.
        public void Reset()
        {
            // Only the attempt count is cleared; every other value is left as it is.
            FlashAttemptCount = 0;
        }

        public int UpdateFirmwareAutoShutdown
        {
            get { return GetInt("UpdateFirmwareAutoShutdown"); }
            set { SetValue("UpdateFirmwareAutoShutdown", value, RegistryValueKind.DWord); }
        }

        public bool Force
        {
            // Any nonzero DWORD counts as true.
            get { return GetInt("Force") != 0; }
            set { SetValue("Force", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public string LogFileLocation
        {
            get { return GetString("LogFileLocation"); }
            set { SetValue("LogFileLocation", value, RegistryValueKind.String); }
        }

        public bool FlashDisableOnSuccess
        {
            get { return GetInt("FlashDisableOnSuccess") != 0; }
            set { SetValue("FlashDisableOnSuccess", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        public bool FlashDisableOnFail
        {
            get { return GetInt("FlashDisableOnFail") != 0; }
            set { SetValue("FlashDisableOnFail", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        // Absent reads -1, which the view model's clamp takes as its default limit.
        public int FlashAttemptMax
        {
            get { return GetInt("FlashAttemptMax", -1); }
            set { SetValue("FlashAttemptMax", value, RegistryValueKind.DWord); }
        }

        public int FlashAttemptCount
        {
            get { return GetInt("FlashAttemptCount"); }
            set { SetValue("FlashAttemptCount", value, RegistryValueKind.DWord); }
        }

        public int PostponeCount
        {
            get { return GetInt("PostponeCount"); }
            set { SetValue("PostponeCount", value, RegistryValueKind.DWord); }
        }

        public string InstalledDock
        {
            get { return GetString("InstalledDock"); }
            set { SetValue("InstalledDock", value, RegistryValueKind.String); }
        }

        public string AvailablePackageVersion
        {
            get { return GetString("AvailablePackageVersion"); }
            set { SetValue("AvailablePackageVersion", value, RegistryValueKind.String); }
        }

        public string InstalledPackageVersion
        {
            get { return GetString("InstalledPackageVersion"); }
            set { SetValue("InstalledPackageVersion", value, RegistryValueKind.String); }
        }

        public string MACAddress
        {
            get { return GetString("MACAddress"); }
            set { SetValue("MACAddress", value, RegistryValueKind.String); }
        }

        public DateTime LastChecked
        {
            get { return GetDate("LastChecked"); }
            // The "o" format keeps full precision and the UTC or local kind, which GetDate reads
            // back with RoundtripKind.
            set { SetValue("LastChecked", value.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String); }
        }

        public DateTime LastInstalled
        {
            get { return GetDate("LastInstalled"); }
            set { SetValue("LastInstalled", value.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String); }
        }

        public int ErrorCode
        {
            get { return GetInt("ErrorCode"); }
            set { SetValue("ErrorCode", value, RegistryValueKind.DWord); }
        }

        private string GetString(string name)
        {
            // A value stored as another kind, such as a DWORD, reads as null, just like an absent
            // value or an unopened key.
            return key?.GetValue(name) as string;
        }

        private int GetInt(string name, int absent = 0)
        {
            // The absent value covers both a missing name and an unopened key, so a missing
            // FlashAttemptMax reads -1 and a missing FlashAttemptCount reads 0.
            return Convert.ToInt32(key?.GetValue(name, absent) ?? absent);
        }

        // An absent or unreadable date is DateTime.MinValue.
        private DateTime GetDate(string name)
        {
            DateTime value;
            // RoundtripKind restores the kind that was recorded when the value was written.
            return DateTime.TryParse(GetString(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : DateTime.MinValue;
        }

        // A value that cannot be written (the key is not open, or a null string) is left as it is.
        private void SetValue(string name, object value, RegistryValueKind kind)
        {
            if (key != null && value != null)
            {
                // Exceptions raised by the write itself are not caught here and reach the
                // property's caller.
                key.SetValue(name, value, kind);
            }
        }
    }
}
