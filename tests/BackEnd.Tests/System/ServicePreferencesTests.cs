/*
 * Exercises the service preferences file and its checks: XML write and read-back through
 * XmlReaderSafe, defaults when the file is missing, refusal of XML that carries a document type,
 * the field and port validator, change notification, and decryption of passwords in the legacy DES
 * format. Each instance works in its own temporary folder, and Dispose removes it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace BackEnd.Tests.System
{
    public class ServicePreferencesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so every test gets a distinct folder, and Dispose
        /// deletes it with its contents.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "PrefsTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(mFolder))
            {
                Directory.Delete(mFolder, true);
            }
        }

        [Fact]
        public void PreferencesWrittenToXmlReadBackUnchanged()
        {
            // The sub folder does not exist yet, so writing must create the parent directories
            // itself.
            string path = Path.Combine(mFolder, "sub", "ServicePreferences.xml");
            var written = new ServicePreferences
            {
                DatabaseServer = "127.0.0.1,14330",
                DatabaseName = "Tools",
                DatabaseUser = "svc",
                DatabasePassword_V9_0_6_X = "encrypted",
                ServicePort = 9100,
                IsHttpsServiceEnabled = true,
                IsServiceModelOverriddenByConfigFiles = true,
                FileServerPath = "/srv/files",
            };

            // Writing twice to the same path checks that an existing file is replaced and that no
            // .tmp file is left behind.
            XmlReaderSafe.WriteToXmlFile(written, path);
            written.ServicePort = 9200;
            XmlReaderSafe.WriteToXmlFile(written, path);
            var read = XmlReaderSafe.ReadFromXmlFile<ServicePreferences>(path);

            // LogInfo output is compared as a whole-object check, and the fields below are checked
            // directly as well.
            Assert.Equal(written.LogInfo(), read.LogInfo());
            Assert.Equal(9200, read.ServicePort);
            // The password is read back as the same stored text, not decrypted.
            Assert.Equal("encrypted", read.DatabasePassword_V9_0_6_X);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.tmp"));
        }

        [Fact]
        public void MissingFileReadsAsDefaults()
        {
            // A missing file yields a default object instead of an exception, and those defaults
            // are expected to enable TCP and pass validation.
            var read = XmlReaderSafe.ReadFromXmlFile<ServicePreferences>(Path.Combine(mFolder, "none.xml"));

            Assert.True(read.IsTcpServiceEnabled);
            Assert.Empty(ServicePreferencesValidator.Validate(read));
        }

        [Fact]
        public void XmlWithDocumentTypeIsRefused()
        {
            Directory.CreateDirectory(mFolder);
            string path = Path.Combine(mFolder, "evil.xml");
            // The document type declares an external entity used in a field, and the reader is
            // expected to throw instead of loading it.
            File.WriteAllText(path, "<?xml version=\"1.0\"?><!DOCTYPE x [<!ENTITY e SYSTEM \"file:///etc/passwd\">]><ServicePreferences><DatabaseName>&e;</DatabaseName></ServicePreferences>");

            Assert.ThrowsAny<Exception>(() => XmlReaderSafe.ReadFromXmlFile<ServicePreferences>(path));
        }

        [Fact]
        public void ValidatorReportsMissingDatabaseFieldsAndSharedPorts()
        {
            // A whitespace-only server and a null user both count as missing, and API HTTP is
            // turned on at port 8000.
            var preferences = new ServicePreferences { DatabaseServer = " ", DatabaseUser = null, IsApiHttpEnabled = true, ApiHttpPort = 8000 };

            var dbErrors = ServicePreferencesValidator.DbInfoValidate(preferences);
            var errors = ServicePreferencesValidator.Validate(preferences);

            // Database errors come back in field order: server first, then user.
            Assert.Equal(new[] { FieldTypes.DatabaseServer, FieldTypes.DatabaseUser }, dbErrors.ConvertAll(e => e.Field).ToArray());
            // The full validation is expected to include a Conflict error whose value is 8000.
            Assert.Contains(errors, e => e.Type == ValidationErrorTypes.Conflict && e.Value == "8000");
            preferences.DatabaseUseWindowsAuthentication = true;
            // With Windows authentication on, a missing database user is no longer reported.
            Assert.DoesNotContain(ServicePreferencesValidator.DbInfoValidate(preferences), e => e.Field == FieldTypes.DatabaseUser);
        }

        [Fact]
        public void PropertyChangesAreReported()
        {
            var preferences = new ServicePreferences();
            string changed = null;
            // Keeps the name of the last changed property, so the assertion sees only the property
            // set below.
            preferences.PropertyChanged += (s, e) => changed = e.PropertyName;

            preferences.IsApiHttpsEnabled = true;

            Assert.Equal(nameof(ServicePreferences.IsApiHttpsEnabled), changed);
        }

        [Fact]
        public void LegacyDesEncryptedPasswordDecrypts()
        {
            // UnicodeEncoding gives two bytes per character, so each four-character string becomes
            // the 8-byte key and IV that DES needs.
            var unicode = new UnicodeEncoding();
            string encrypted;
            using (var des = new DESCryptoServiceProvider())
            using (var encryptor = des.CreateEncryptor(unicode.GetBytes("KEY1"), unicode.GetBytes("IV01")))
            {
                // The plaintext is UTF-8 with a non-ASCII character, so the decryption must decode
                // the same way to give back an equal string.
                byte[] plain = Encoding.UTF8.GetBytes("s3cret-Pässword");
                encrypted = Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }

            Assert.Equal("s3cret-Pässword", Encryption.LegacyDesDecrypt(encrypted));
        }
    }
}
