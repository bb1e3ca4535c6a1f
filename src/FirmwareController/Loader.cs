namespace FirmwareController
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Loads a package's device and firmware DLLs and creates the plug-in type each one holds.
    /// </summary>
    public class Loader
    {
        public IDevice Device { get; private set; }

        public List<IFirmware> FirmwareCollection { get; } = new List<IFirmware>();

        // True when any loaded firmware can be staged.
        public bool haveStage { get; private set; }

        public bool LoadDevice(DeviceDll device)
        {
            Device = Create<IDevice>(device.DevicePath);
            return Device != null;
        }

        // Fails when any of the DLLs cannot be loaded.
        public bool LoadFirmwareCollection(IEnumerable<FirmwareDll> firmwareDlls)
        {
            foreach (FirmwareDll dll in firmwareDlls)
            {
                IFirmware firmware = Create<IFirmware>(dll.FirmwarePath);
                if (firmware == null)
                {
                    return false;
                }

                FirmwareCollection.Add(firmware);
                haveStage |= firmware.CanStage;
            }

            return true;
        }

        // Returns null when the DLL is missing, cannot be loaded or holds no type implementing T.
        private static T Create<T>(string path) where T : class
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                Type type = Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes()
                    .FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
                return type == null ? null : (T)Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
