using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlOperations
{
    /// <summary>
    /// RSA key files of the program data folder and the key encryption that anyone holding the
    /// public key may do; decryption with the private key is the service's (ServiceKeyManager).
    /// </summary>
    public class KeyManager
    {
        protected static readonly RSAEncryptionPadding mPaddingType = RSAEncryptionPadding.OaepSHA1;

        protected static RSA RsaNew() => new RSACryptoServiceProvider(2048);

        /// <summary>
        /// Loads the key kept as XML in the file of the given type.
        /// </summary>
        protected static RSA RsaLoadFromFile(FileTypes fileType)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(new FileTypesLocator(fileType, false).FullPath));
            return rsa;
        }

        /// <summary>
        /// The symmetric algorithm whose keys travel RSA-encrypted in encrypted files.
        /// </summary>
        protected static SymmetricAlgorithm GetSymmetric() => Aes.Create();

        public static RSA RsaPublic() => RsaLoadFromFile(FileTypes.RsaPublic);

        /// <summary>
        /// Encrypts the ASCII text with the public key; the result is Base64.
        /// </summary>
        public static string EncryptKey(string key)
        {
            using (var rsa = RsaPublic())
            {
                return Convert.ToBase64String(rsa.Encrypt(Encoding.ASCII.GetBytes(key), mPaddingType));
            }
        }
    }
}
