/*
 * Points the program-data folder at a temporary folder, writes a licence there and checks what the
 * licensing helper reports for it. The folder override is static, so the class runs in the "Static
 * state" collection, which xUnit does not run in parallel with other tests. Each test instance
 * gets its own folder, and Dispose restores the earlier override and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace BackEnd.Tests.Web
{
    /// <summary>
    /// No licence validates here: a licence file issued for this very installation, granting
    /// everything, is still refused.
    /// </summary>
    [Collection("Static state")]
    public class LicensingTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder, so files left by one test never
        /// reach another.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "licensing-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The override is read in the field initializer, before the constructor replaces it, which
        /// is what lets Dispose restore the earlier value.
        /// </summary>
        private readonly string mPreviousOverride = FileTypesLocator.ProgramDataFolderOverride;

        public LicensingTests()
        {
            FileTypesLocator.ProgramDataFolderOverride = mFolder;
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = mPreviousOverride;
            if (Directory.Exists(mFolder))
            {
                Directory.Delete(mFolder, true);
            }
        }

        private static string WriteLicense()
        {
            // The path comes from FileTypesLocator, so the licence lands in the overridden folder
            // where the helper looks for it.
            var path = new FileTypesLocator(FileTypes.License).FullPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var license = new LicenseInfo
            {
                InstallationId = LicensingHelper.GetInstallationId(true),
                Products = new List<LicensedProduct> { new LicensedProduct { Name = "All", AllowSmartDevices = true } },
                NumberOfToolCribInstances = 100,
                NumberOfToolCribSeats = 100,
                CustomerApiEnabled = true,
                Signature = Convert.ToBase64String(new byte[256])
            };
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(LicenseInfo)).Serialize(stream, license);
            }
            return path;
        }

        [Fact]
        public void LicenseFileForThisInstallationIsInvalid()
        {
            var path = WriteLicense();
            // Reading the file back with CustomerApiEnabled set shows the XML was written and
            // parsed. The refusal that follows therefore does not come from an unreadable file.
            var license = XmlReaderSafe.ReadFromXmlFile<LicenseInfo>(path);
            Assert.True(license.CustomerApiEnabled);

            Assert.Equal(ConditionCodes.License_Invalid, LicensingHelper.LicenseValidationCheck(license, LicensingHelper.GetInstallationId(true)));
            // A null licence is reported as not found rather than invalid.
            Assert.Equal(ConditionCodes.LicenseNotFound, LicensingHelper.LicenseValidationCheck(null, LicensingHelper.GetInstallationId(true)));
        }

        [Fact]
        public void GetCurrentGivesNoLicenseForAnInstalledFile()
        {
            // The file is present, yet GetCurrent returns no licence for either argument value.
            Assert.True(File.Exists(WriteLicense()));

            Assert.Null(LicensingHelper.GetCurrent(false));
            Assert.Null(LicensingHelper.GetCurrent(true));
        }
    }
}
