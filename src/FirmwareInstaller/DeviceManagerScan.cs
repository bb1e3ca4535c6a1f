/*
 * Asks the Windows configuration manager (cfgmgr32) to re-enumerate the device tree from its root
 * node, so that newly attached or changed devices are detected again.
 */
namespace IXVEVO.FirmwareInstaller
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Re-enumerates the whole device tree, like Device Manager's "Scan for hardware changes".
    /// </summary>
    public static class DeviceManagerScan
    {
        private const int CM_LOCATE_DEVNODE_NORMAL = 0;
        private const int CR_SUCCESS = 0;

        public static void RescanAllDevices()
        {
            uint root;
            // A null device id locates the root node of the tree, and if that lookup fails nothing
            // is rescanned.
            if (CM_Locate_DevNode(out root, null, CM_LOCATE_DEVNODE_NORMAL) == CR_SUCCESS)
            {
                // The result of the re-enumeration is ignored, and zero means no flags.
                CM_Reenumerate_DevNode(root, 0);
            }
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Locate_DevNodeW")]
        private static extern int CM_Locate_DevNode(out uint devInst, string deviceId, int flags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Reenumerate_DevNode(uint devInst, int flags);
    }
}
