// ReSharper disable once InconsistentNaming
namespace Installer.Msi {
    internal sealed class MsiAdvertiseProductFlag {
        private MsiAdvertiseProductFlag() { }

        /// <summary>
        /// Each value is a one-character string made from character code 0 or 1, not from the digit
        /// characters.
        /// </summary>
        public static readonly string MachineAssign = ((char)0).ToString();
        public static readonly string UserAssign = ((char)1).ToString();
    }
}
