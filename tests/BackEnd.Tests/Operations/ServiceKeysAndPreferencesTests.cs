/*
 * Tests how the service stores and reads secrets: it converts a DES-encrypted legacy database
 * password in the service preferences to the current RSA form, prefers an older RSA-encrypted
 * password when one is present, and round-trips a signed employee token. A class fixture generates
 * one RSA key pair into a temporary data folder. Each test points the static
 * FileTypesLocator.ProgramDataFolderOverride at that folder and restores the previous value on
 * Dispose. Because this is shared static state, the class sits in an xUnit collection, so it never
 * runs in parallel with other classes that use the same override.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ToolControlService;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Operations
{
    /// <summary>
    /// One data folder with one service key pair for the class: making RSA keys is slow on Mono.
    /// </summary>
    public class ServiceKeysFolder : IDisposable
    {
        /// <summary>
        /// A new folder name per fixture instance, from a GUID without hyphens, so concurrent runs
        /// never share key files.
        /// </summary>
        public string Data { get; } = Path.Combine(Path.GetTempPath(), "OpsKeys_" + Guid.NewGuid().ToString("N"));

        public ServiceKeysFolder()
        {
            // The override is swapped only while the keys are made, so MakeNewAsymmetricKeys
            // writes its key files into Data; the old value is put back because the override is
            // static and other classes read it.
            var oldOverride = FileTypesLocator.ProgramDataFolderOverride;
            FileTypesLocator.ProgramDataFolderOverride = Data;
            ServiceKeyManager.MakeNewAsymmetricKeys();
            FileTypesLocator.ProgramDataFolderOverride = oldOverride;
        }

        public void Dispose()
        {
            // The recursive delete removes the generated key files and any preferences file the
            // tests wrote.
            Directory.Delete(Data, true);
        }
    }

    [Collection("Static state")]
    public class ServiceKeysAndPreferencesTests : IClassFixture<ServiceKeysFolder>, IDisposable
    {
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;

        public ServiceKeysAndPreferencesTests(ServiceKeysFolder folder)
        {
            // From here on, every FileTypesLocator path in the test resolves inside the fixture
            // folder, including the key files the fixture made.
            FileTypesLocator.ProgramDataFolderOverride = folder.Data;
            // File.Delete does nothing when the file is absent, so this only clears preferences
            // saved by an earlier test in the class.
            File.Delete(new FileTypesLocator(FileTypes.ServicePreferences).FullPath);
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
        }

        /// <summary>
        /// Produces a password in the legacy form: DES with key and IV taken from the UTF-16 bytes
        /// of two four-character strings (8 bytes each), applied to the UTF-8 bytes of the text and
        /// Base64-encoded.
        /// </summary>
        private static string LegacyDesEncrypt(string text)
        {
            var unicode = new UnicodeEncoding();
            using (var des = new DESCryptoServiceProvider())
            using (var encryptor = des.CreateEncryptor(unicode.GetBytes("KEY1"), unicode.GetBytes("IV01")))
            {
                var plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        [Fact]
        public void LegacyDatabasePasswordIsConvertedAndSaved()
        {
            var manager = new ServicePreferencesFileManager();
            var preferences = new ServicePreferences { DatabaseServer = "127.0.0.1,14330", DatabasePassword = LegacyDesEncrypt("Legacy#Pw1") };

            // ConvertFromLegacyAndSave fills DatabasePassword_V9_0_6_X on the object it is given
            // as well as in the file, since the test compares the two.
            manager.ConvertFromLegacyAndSave(preferences);

            var saved = manager.GetFromFile();
            Assert.Equal("127.0.0.1,14330", saved.DatabaseServer);
            Assert.Equal(preferences.DatabasePassword_V9_0_6_X, saved.DatabasePassword_V9_0_6_X);
            Assert.Equal("Legacy#Pw1", ServiceKeyManager.DecryptKey(saved.DatabasePassword_V9_0_6_X));

            // A second conversion of already-converted preferences must not save: the changed
            // server name never reaches the file.
            saved.DatabaseServer = "other";
            manager.ConvertFromLegacyAndSave(saved);
            Assert.Equal("127.0.0.1,14330", manager.GetFromFile().DatabaseServer);
        }

        [Fact]
        public void V9052PasswordIsPreferredOverTheLegacyOne()
        {
            string v9052;
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The current private key is copied to the V9052 key location, so conversion can
                // decrypt the older RSA password, which is encrypted here with PKCS#1 padding
                // under that same key.
                var privateKey = File.ReadAllText(new FileTypesLocator(FileTypes.RsaPrivate).FullPath);
                File.WriteAllText(new FileTypesLocator(FileTypes.RsaPrivateV9052).FullPath, privateKey);
                rsa.FromXmlString(privateKey);
                v9052 = Convert.ToBase64String(rsa.Encrypt(Encoding.ASCII.GetBytes("V9052-pw"), RSAEncryptionPadding.Pkcs1));
            }
            var preferences = new ServicePreferences { DatabasePassword = LegacyDesEncrypt("old"), DatabasePassword_V9_0_5_X = v9052 };

            new ServicePreferencesFileManager().ConvertFromLegacyAndSave(preferences);

            // The V9.0.5 password wins even though a DES password is also present.
            Assert.Equal("V9052-pw", ServiceKeyManager.DecryptKey(new ServicePreferencesFileManager().GetFromFile().DatabasePassword_V9_0_6_X));
        }

        [Fact]
        public void ApiTokenSurvivesSigningAndValidation()
        {
            // The issue times are a fixed past moment, while the expiry is an hour after the test
            // runs, so the token is unexpired whenever the test runs.
            var issued = new DateTime(2024, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            var token = new WcfEmployeeToken(17, new DateTimeOffset(issued).ToUnixTimeSeconds(),
                new DateTimeOffset(issued).ToUnixTimeSeconds(), new DateTimeOffset(DateTime.UtcNow.AddHours(1)).ToUnixTimeSeconds());

            // Constructing from a token yields a signed string; constructing from that string
            // parses it and sets IsValid.
            var signed = new JwtManager(token);
            var received = new JwtManager(signed.Token);

            Assert.True(received.IsValid);
            Assert.Equal(17, received.EmployeeId);
            Assert.Equal(token.IssuedAt, received.WcfToken.IssuedAt);
            Assert.Equal(token.Expires, received.WcfToken.Expires);
            // Replacing the last four characters of the token must make validation fail.
            Assert.False(new JwtManager(signed.Token.Substring(0, signed.Token.Length - 4) + "AAAA").IsValid);
        }
    }
}
