// Stand-in for the product-info interop library (outside code that can't be had here) that
// CumulativeUpdatesExtension creates. ProductVersion is the installed product's version, read from
// the registry: HKEY_LOCAL_MACHINE\SOFTWARE\ProductInfo, value "ProductVersion" (null when absent).
using Microsoft.Win32;

namespace Interop.PMLProductInfo
{
    public class ProductInfo
    {
        public const string RegistryKey = @"SOFTWARE\ProductInfo";

        public string ProductVersion
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey))
                {
                    return key == null ? null : key.GetValue("ProductVersion") as string;
                }
            }
        }
    }
}
