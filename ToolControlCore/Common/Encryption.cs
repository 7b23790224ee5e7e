using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public static class Encryption
    {
        /// <summary>
        /// Decrypts a base-64 value stored by the legacy product (DES, CBC, with the legacy key and
        /// IV), such as a legacy database or certificate password.
        /// </summary>
        public static string LegacyDesDecrypt(string encrypted)
        {
            var unicode = new UnicodeEncoding();
            using (var provider = new DESCryptoServiceProvider())
            using (var transform = provider.CreateDecryptor(unicode.GetBytes("KEY1"), unicode.GetBytes("IV01")))
            using (var memory = new MemoryStream(Convert.FromBase64String(encrypted)))
            using (var crypto = new CryptoStream(memory, transform, CryptoStreamMode.Read))
            using (var reader = new StreamReader(crypto))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
