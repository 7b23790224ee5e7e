using System;
using System.IO;
using Common;
using ToolControlSystem;

namespace ToolControlGUI.Licensing
{
    /// <summary>
    /// The licence shown on the licensing page, read from a licence file.
    /// </summary>
    public class LicenseInfoVM : NotifyPropertyChangedBase
    {
        private LicenseInfo mLicenseInfo;

        /// <summary>
        /// Null when no readable licence file was loaded.
        /// </summary>
        public LicenseInfo LicenseInfo
        {
            get => mLicenseInfo;
            private set
            {
                mLicenseInfo = value;
                OnPropertyChanged(nameof(LicenseInfo));
            }
        }

        /// <summary>
        /// A missing or unreadable file leaves no licence, which then fails validation.
        /// </summary>
        public void LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Log.Write($"{path}: no licence file");
                LicenseInfo = null;
                return;
            }
            try
            {
                LicenseInfo = XmlReaderSafe.ReadFromXmlFile<LicenseInfo>(path);
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, $"{path}: licence file unreadable: {e.Message}");
                LicenseInfo = null;
            }
        }
    }
}
