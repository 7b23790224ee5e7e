/*
 * Handles the service's RSA keys. It creates a key pair as XML files and decrypts base64
 * RSA-encrypted keys with the current private key, or with the RsaPrivateV9052 key using PKCS#1.
 * It also decrypts files stored as two lengths, an RSA-encrypted symmetric key, an IV and
 * ciphertext. The shared padding mode, key creation, file loading and symmetric algorithm come
 * from the KeyManager base.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using ToolControlSystem.Enums;
using System.IO;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;

namespace ToolControlService
{
    public class ServiceKeyManager : ToolControlOperations.KeyManager
    {
        /// <summary>
        /// Loads a fresh RSA instance from the key file on every call; callers dispose it.
        /// </summary>
        protected static RSA RsaPrivate() => 
            RsaLoadFromFile(FileTypes.RsaPrivate);
       
        private static RSA RsaPrivateV9_0_5_X() =>
            RsaLoadFromFile(FileTypes.RsaPrivateV9052);

        /// <summary>
        /// Does nothing if the private key file exists. Otherwise it writes the public key XML,
        /// then the private key XML, overwriting any public file already there.
        /// </summary>
        public static void MakeNewAsymmetricKeys()
        {
            try
            {
                var privateKeyLocator = new FileTypesLocator(FileTypes.RsaPrivate, false);

                if (File.Exists(privateKeyLocator.FullPath))
                {
                    Log.Write("Already Exists");
                    return;
                }

                var publicKeyLocator = new FileTypesLocator(FileTypes.RsaPublic, false);
                using (RSA rsa = RsaNew())
                {
                    //-------Creating and Writing Public Key File
                    using (StreamWriter sw2 = new StreamWriter(publicKeyLocator.FullPath, false))
                    { 
                        sw2.Write(rsa.ToXmlString(false));
                        sw2.Close();
                    }
                    //-------Creating and Writing Private Key File
                    using (StreamWriter sw1 = new StreamWriter(privateKeyLocator.FullPath, false))
                    {
                        sw1.Write(rsa.ToXmlString(true));
                        sw1.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                // The original exception is only logged; callers receive a ToolControlException
                // with location ServerSetup.
                throw new ToolControlException(
                    new ConditionInfo(ConditionCodes.Exception,
                        ConditionLocations.ServerSetup, null), null);
            }
            finally
            {
                // Logged on every path, including the early return and failures.
                Log.Write("Done");
            }
        }

        /// <summary>
        /// Base64 text is decoded, RSA-decrypted with the current private key and base padding, and
        /// returned as ASCII.
        /// </summary>
        public static string DecryptKey(string keyEncrypted)
        {
            var bytes = DecryptKey(Convert.FromBase64String(keyEncrypted));
            return Encoding.ASCII.GetString(bytes);
        }

        static byte[] DecryptKey(byte[] keyEncryptedBytes)
        {
            using (var rsa = RsaPrivate())
            {
                return rsa.Decrypt(keyEncryptedBytes, mPaddingType);
            }
        }

        /// <summary>
        /// Uses the older key file and always PKCS#1 padding, regardless of mPaddingType.
        /// </summary>
        public static string DecryptKeyV9_0_5_X(string keyEncrypted)
        { 
            var keyEncryptedBytes = Convert.FromBase64String(keyEncrypted);

            using (var rsa = RsaPrivateV9_0_5_X())
            {
                var key = rsa.Decrypt(keyEncryptedBytes, RSAEncryptionPadding.Pkcs1);
                return Encoding.ASCII.GetString(key);
            }
        }

        /// <summary>
        /// Reads int32 key and IV lengths at offsets 0 and 4, then the encrypted key, the IV and
        /// the ciphertext. The key is RSA-decrypted, then the data is decrypted into a new
        /// MemoryStream at position 0, which the caller owns.
        /// </summary>
        public static MemoryStream LoadEncryptedFile(string inFile)
        {
            using (var symmetric = GetSymmetric())
            {
                byte[] keyLenBytes = new byte[4] {0, 0, 0, 0};
                byte[] ivLenBytes = new byte[4] {0, 0, 0, 0};

                using (var file = new FileStream(inFile, FileMode.Open))
                {
                    file.Seek(0, System.IO.SeekOrigin.Begin);

                    //read the length of the key
                    file.Seek(0, System.IO.SeekOrigin.Begin);
                    file.Read(keyLenBytes, 0, 4);

                    //then the length of the iv
                    file.Seek(4, System.IO.SeekOrigin.Begin);
                    file.Read(ivLenBytes, 0, 4);

                    // BitConverter uses the machine's byte order, so the lengths must have been
                    // written with the same order.
                    var encKeyLength = BitConverter.ToInt32(keyLenBytes, 0);
                    var encivLength = BitConverter.ToInt32(ivLenBytes, 0);

                    // Example: key length 256 and IV length 16 put the key at bytes 8–263, the IV
                    // at 264–279 and the data from 280.
                    var dataStart = 8 + encKeyLength + encivLength;
                    var dataLength = file.Length - dataStart;

                    //now read the key.  the file starts at byte 8, after the two lenghts of the key and iv
                    var encKeyBytes = new byte[encKeyLength];
                    var encivBytes = new byte[encivLength];

                    file.Seek(8, System.IO.SeekOrigin.Begin);
                    file.Read(encKeyBytes, 0, encKeyLength);

                    file.Seek(8 + encKeyLength, System.IO.SeekOrigin.Begin);
                    file.Read(encivBytes, 0, encivLength);

                    //rsa decrypt the key
                    var key = DecryptKey(encKeyBytes);

                    //create the in/out streams
                    var inStream = new MemoryStream();
                    using (var outStream = new MemoryStream())
                    {
                        using (var decryptor = symmetric.CreateDecryptor(key, encivBytes))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(
                                outStream,
                                decryptor,
                                CryptoStreamMode.Write))
                            {
                                // One block per read, e.g. a 128-bit block size gives a 16-byte
                                // buffer.
                                int bufferLength = symmetric.BlockSize / 8;
                                var block = new byte[bufferLength];

                                file.Seek(dataStart, System.IO.SeekOrigin.Begin);
                                var bytesRead = 0;
                                var totalBytes = 0;
                                // The loop ends when Read returns 0; the final zero-length write
                                // adds nothing.
                                do
                                {
                                    bytesRead = file.Read(block, 0, bufferLength);
                                    totalBytes += bytesRead;
                                    cryptoStream.Write(block, 0, bytesRead);
                                } while (bytesRead > 0);

                                // Completes decryption and strips padding; a wrong key or corrupt
                                // data surfaces here as a CryptographicException.
                                cryptoStream.FlushFinalBlock();

                                // The result is copied out before the CryptoStream closes, since
                                // closing it also closes outStream.
                                outStream.Seek(0, System.IO.SeekOrigin.Begin);
                                outStream.CopyTo(inStream);

                                inStream.Seek(0, SeekOrigin.Begin);
                                cryptoStream.Close();
                            }
                        }
                        outStream.Close();
                    }
                    file.Close();
                    return inStream;
                }
            }
        }
    }
}
