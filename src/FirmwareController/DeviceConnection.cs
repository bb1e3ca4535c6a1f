/*
 * Looks up USB devices and their network adapters through WMI by matching the text
 * "VID_{vid}&PID_{pid}" inside the WMI id, with letter case ignored. FindProperty runs one of two
 * fixed queries and returns a property of the first object that matches, or null. The public
 * lookups turn that null into false or an empty string. Poll repeats a check about once a second
 * until it succeeds or the deadline passes. Any WMI exception counts as "not found" and is never
 * raised to the caller.
 */
namespace FirmwareController
{
    using System;
    using System.Management;
    using System.Threading;

    /// <summary>
    /// Looks up connected USB devices and their network adapters through WMI.
    /// </summary>
    public static class DeviceConnection
    {
        /// <summary>
        /// DeviceID here is the device instance id, in the form
        /// "USB\VID_aaaa&amp;PID_bbbb\instance", and the LIKE filter keeps only USB-enumerated
        /// entities.
        /// </summary>
        private const string USB_DEVICE_QUERY = "SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'";
        /// <summary>
        /// PNPDeviceID carries the adapter's VID and PID for matching, and adapters with no MAC
        /// address are excluded by the query itself.
        /// </summary>
        private const string NETWORK_ADAPTER_QUERY = "SELECT PNPDeviceID, MACAddress FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL";

        public static bool IsUSBDeviceConnected(string vid, string pid, int seconds)
        {
            return Poll(() => FindProperty(USB_DEVICE_QUERY, "DeviceID", "DeviceID", vid, pid) != null, seconds);
        }

        public static bool IsUSBDeviceConnected(string wmiQuery, int seconds)
        {
            // Any query works here: the device counts as connected when the query returns at least
            // one object.
            return Poll(() => HasResults(wmiQuery), seconds);
        }

        public static string ReadSerialNumber(string vid, string pid)
        {
            string deviceId = FindProperty(USB_DEVICE_QUERY, "DeviceID", "DeviceID", vid, pid);
            // The serial number is the last backslash-separated part, so
            // "USB\VID_aaaa&PID_bbbb\SN01" gives "SN01". An id with no backslash is returned
            // whole, because LastIndexOf gives -1.
            return deviceId == null ? string.Empty : deviceId.Substring(deviceId.LastIndexOf('\\') + 1);
        }

        public static string ReadMACAddress(string vid, string pid)
        {
            return FindProperty(NETWORK_ADAPTER_QUERY, "PNPDeviceID", "MACAddress", vid, pid) ?? string.Empty;
        }

        // Checks about once a second until found or the time runs out.
        private static bool Poll(Func<bool> found, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                // The check runs before the deadline test, so a value of zero or less for seconds
                // still gets exactly one check.
                if (found())
                {
                    return true;
                }

                if (DateTime.Now >= end)
                {
                    return false;
                }

                // Each try takes one second plus the query time, so seconds = 3 gives at most
                // about four checks.
                Thread.Sleep(1000);
            }
        }

        private static bool HasResults(string wmiQuery)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQuery))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    return results.Count > 0;
                }
            }
            catch (Exception)
            {
                // A malformed query or an unavailable WMI service is reported as "no results".
                return false;
            }
        }

        // Runs a constant query and returns resultProperty of the first object whose
        // idProperty contains VID_{vid}&PID_{pid}, or null when there is none.
        private static string FindProperty(string query, string idProperty, string resultProperty, string vid, string pid)
        {
            string match = string.Format("VID_{0}&PID_{1}", vid, pid);
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject item in results)
                    {
                        using (item)
                        {
                            string id = item[idProperty] as string;
                            // This is a substring test, so the first object in WMI's order whose
                            // id contains the pair anywhere wins.
                            if (id != null && id.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // A property that is missing or not a string gives null, the same
                                // result as no match.
                                return item[resultProperty] as string;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // This line is reached both when nothing matches and after any WMI exception.
            return null;
        }
    }
}
