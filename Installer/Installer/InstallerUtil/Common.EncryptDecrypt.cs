using System;
using System.Text;
using System.Security.Cryptography;

namespace Installer.InstallerUtil
{

    // This static class encrypts/decrypts strings used by the installer,
    // e.g. the password in a connection string.
    // This uses TripleDESCryptoServiceProvider class of the framework.
    public static class EncryptDecrypt
    {
        /// <summary>
        /// TripleDES accepts only a 16- or 24-byte key, so this string must encode to one of those
        /// lengths or setting Key throws.
        /// </summary>
        private static readonly byte[] TdesKey = Encoding.UTF8.GetBytes("REPLACE_WITH_KEY");
        
        // Converts a message string to encrypted byte code
        // and again converts it into base64 friendly string
        public static string EncryptString(string message)
        {
            UTF8Encoding enc = new UTF8Encoding();
            byte[] encBytes;

            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            DES.Key = TdesKey;
            DES.Mode = CipherMode.ECB;
            // Key, mode and padding must match DecryptString exactly. PKCS7 pads to 8-byte blocks,
            // so a 5-byte message becomes 8 bytes, or 12 Base64 characters.
            DES.Padding = PaddingMode.PKCS7;

            byte[] messageBytes = enc.GetBytes(message);

            try
            {
                encBytes = DES.CreateEncryptor().TransformFinalBlock(messageBytes, 0, messageBytes.Length);
            }
            finally
            {
                // Runs even when the transform throws, clearing the provider's key material.
                DES.Clear();
            }

            return System.Convert.ToBase64String(encBytes);
        }

        // Converts the base64 friendly encrypted password to
        // decrypted byte code and again converts it into string
        public static string DecryptString(string message)
        {
            byte[] decBytes;
            UTF8Encoding enc = new UTF8Encoding();
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            DES.Key = TdesKey;
            DES.Mode = CipherMode.ECB;
            DES.Padding = PaddingMode.PKCS7;

            // Invalid Base64 throws here, before the try block.
            byte[] encByte = System.Convert.FromBase64String(message);

            try
            {
                // Create the decryptor from our triple DES Key.
                decBytes = DES.CreateDecryptor().TransformFinalBlock(encByte, 0, encByte.Length);
            }
            finally
            {
                DES.Clear();
            }

            return enc.GetString(decBytes);
        }
    }
}
