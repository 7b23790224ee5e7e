/*
 * Loads the WCF service certificate from a PFX file named in configuration, and accepts only
 * client certificates that are byte-for-byte identical to it. The configuration element reads the
 * location and credential attributes and hands them to ServiceCredentialsFromFile. That class's
 * constructor loads the certificate and gives it to CustomCertificateValidator, which then checks
 * every client certificate against it.
 */
using System;
using System.Configuration;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Net.Security;
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using Common;

namespace System.ServiceModel.Configuration
{
    
    /// <summary>
    /// Configuration element that WCF config uses to add the behavior. Both attributes are
    /// required, so a behavior entry that omits either one fails when the configuration is loaded.
    /// </summary>
    public class ServiceCredentialsFromFileElement : BehaviorExtensionElement
    {
        protected override object CreateBehavior()
        {
            return new System.ServiceModel.Description.ServiceCredentialsFromFile(Location, Credential);
        }

        public override Type BehaviorType
        {
            get { return typeof(System.ServiceModel.Description.ServiceCredentialsFromFile); }
        }

        [ConfigurationProperty("location", IsRequired = true)]
        public string Location 
        {
            get { return base["location"] as string; }
            set { base["location"] = value; }
        }

        [ConfigurationProperty("credential", IsRequired = true)]
        public string Credential
        {
            get { return base["credential"] as string; }
            set { base["credential"] = value; }
        }
        
    }
}
namespace System.ServiceModel.Description
{
    public class ServiceCredentialsFromFile : ServiceCredentials
    {
        private readonly string mCertificateFileName;
        private readonly string mCredentialAccess;

        public ServiceCredentialsFromFile(string fileName, string credentialAccess)
        {
            mCertificateFileName = fileName;
            mCredentialAccess = credentialAccess;
            // The certificate is loaded in the constructor, so a missing file or a wrong password
            // throws as soon as the behavior is created.
            ServiceCertificate.Certificate = GetCertificateFromFile(fileName, credentialAccess);

            // Get rid of default certificate authentication checks
            ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            // The validator gets the service's own certificate, so a client must present that same
            // certificate to be accepted.
            ClientCertificate.Authentication.CustomCertificateValidator = new CustomCertificateValidator(ServiceCertificate.Certificate);
        }

        /// <summary>
        /// The credential goes through LegacyDesDecrypt and the result is the PFX password.
        /// Exportable is needed for the Export call below, and EphemeralKeySet keeps the private
        /// key in memory. The returned certificate is a new import of the exported bytes, so it
        /// does not depend on temp, which is disposed here.
        /// </summary>
        private static X509Certificate2 GetCertificateFromFile(string fileName, string credential)
        {
            using (var temp = new X509Certificate2(
                fileName,
                Common.Encryption.LegacyDesDecrypt(credential), 
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet))
            {
                // An empty (not absent) password: Mono cannot import a PFX exported without one.
                return new X509Certificate2(temp.Export(X509ContentType.Pfx, string.Empty), string.Empty);
            }
        }
        
        /// <summary>
        /// A clone rebuilds itself from the stored file name and credential, so the file is read
        /// again and each clone gets its own certificate object.
        /// </summary>
        protected override ServiceCredentials CloneCore()
        {
            return new ServiceCredentialsFromFile(mCertificateFileName, mCredentialAccess);
        }
    }

    public class CustomCertificateValidator : System.IdentityModel.Selectors.X509CertificateValidator
    {
        public CustomCertificateValidator(X509Certificate2 validCert)
        {
            ValidCertificate = validCert;
        }

        public X509Certificate2 ValidCertificate { get; set; }

        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null) throw new ArgumentNullException("certificate");

            // Check that the certificate is our expected certificate, byte for byte (Equals compares
            // only the issuer and the serial number)
            if (!certificate.RawData.SequenceEqual(ValidCertificate.RawData))
                throw new System.Security.SecurityException("The provided certificate does not match!");
        }
    }
}
