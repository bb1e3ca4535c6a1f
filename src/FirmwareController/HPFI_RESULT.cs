namespace IXVEVO
{
    /// <summary>
    /// Result that a firmware plug-in reports for a read, an install or a stage.
    /// </summary>
    public enum HPFI_RESULT
    {
        HPFI_SUCCESS = 0,
        HPFI_SUCCESS_REBOOT = 1,
        HPFI_E_FAIL = 2,
        HPFI_E_SAME_VERSION = 3,
        HPFI_E_DEVICE_NOT_CONNECTED = 4,
    }
}
