using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ToolControlSystem
{
    /// <summary>
    /// A licence as stored in the licence file (XML). It grants nothing until
    /// <see cref="LicensingHelper.LicenseValidationCheck"/> accepts it.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>The installation the licence was issued for (see <see cref="LicensingHelper.GetInstallationId"/>).</summary>
        public string InstallationId { get; set; }
        public List<LicensedProduct> Products { get; set; } = new List<LicensedProduct>();
        public int NumberOfToolCribInstances { get; set; }
        public int NumberOfToolCribSeats { get; set; }
        public bool CustomerApiEnabled { get; set; }
        /// <summary>The licence vendor's signature of <see cref="SignedContent"/>.</summary>
        public string Signature { get; set; }

        /// <summary>
        /// The licence as XML without its signature: the text the signature covers.
        /// </summary>
        internal string SignedContent()
        {
            var unsigned = (LicenseInfo)MemberwiseClone();
            unsigned.Signature = null;
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(LicenseInfo)).Serialize(writer, unsigned);
                return writer.ToString();
            }
        }
    }

    public class LicensedProduct
    {
        public string Name { get; set; }
        /// <summary>Kiosks and attendant consoles may join the service.</summary>
        public bool AllowSmartDevices { get; set; }
    }
}
