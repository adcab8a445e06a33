using System;
using Microsoft.Win32;

namespace Britevex.Core
{
    public static class ComRegister
    {
        /// <summary>
        /// Leaves only this assembly version under the class's InprocServer32 key, so that COM
        /// clients always get the version just registered. COM and the registry exist on Windows
        /// only; elsewhere there is nothing to do.
        /// </summary>
        public static void RegisterSingleVersion(Type type)
        {
            if (!OperatingSystem.IsWindows())
                return;
            string version = type.Assembly.GetName().Version.ToString();
            using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + type.GUID.ToString().ToUpperInvariant() + @"}\InprocServer32", true))
            {
                if (server == null)
                    return;
                foreach (string name in server.GetSubKeyNames())
                    if (name != version)
                        server.DeleteSubKeyTree(name, false);
            }
        }
    }
}
