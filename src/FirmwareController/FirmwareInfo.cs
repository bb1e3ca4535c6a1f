namespace FirmwareController
{
    using IXVEVO;

    /// <summary>
    /// What a firmware plug-in reports of one firmware piece: its name, its version and the
    /// result of the call that read, installed or staged it.
    /// </summary>
    public class FirmwareInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public HPFI_RESULT Result { get; set; }
    }
}
