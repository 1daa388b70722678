// Stand-in for the key-retrieval library (outside code that can't be had here) that
// GlobalPropertyStore loads by name through MethodHandler.RunStaticMethod. RetrieveSystemKey returns
// the key stored under HKEY_LOCAL_MACHINE\<registryKey>, value "SystemKey", or null when there is none.
using Microsoft.Win32;

namespace ValreNex.Security.Cryptography
{
    public static class DorroRix
    {
        public static string RetrieveSystemKey(string registryKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                return key == null ? null : key.GetValue("SystemKey") as string;
            }
        }
    }
}
