namespace IXVEVO.FirmwareInstaller
{
    using System;
    using System.Windows.Forms;

    public partial class MainViewModel
    {
        // Depth below node of the tree node whose device has the instance id; false when none has.
        private bool FindLevel(string instance, TreeNode node, out int level)
        {
            level = 0;
            UsbTreeNode usbNode = node as UsbTreeNode;
            if (usbNode != null && usbNode.Device != null && string.Equals(usbNode.Device.InstanceId, instance, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (TreeNode child in node.Nodes)
            {
                if (FindLevel(instance, child, out level))
                {
                    level++;
                    return true;
                }
            }

            return false;
        }
    }
}
