/*
 * Reads and writes the service preferences XML at a path resolved once when the manager is built,
 * and upgrades an older stored database password into the current encrypted field. The conversion
 * runs only when Windows authentication is off and the newest field is empty, and the file is
 * saved only when a conversion took place.
 */
namespace ToolControlService.FileManagement;

using Common;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;

public class ServicePreferencesFileManager
{
    #region members
    private string mFilePath;
    #endregion

    #region constructor

    /***************************************************************************************
    * Description............. Locate the service preferences file 
    * Parameters.............. None
    * Return.................. Nothing
    ***************************************************************************************/
    public ServicePreferencesFileManager()
    {
        mFilePath = new FileTypesLocator(ToolControlSystem.Enums.FileTypes.ServicePreferences, constructingFileTransferrables: true).FullPath;
    }
    #endregion

    public ServicePreferences GetFromFile()
    {
        return XmlReaderSafe.ReadFromXmlFile<ServicePreferences>(path: mFilePath);
    }

    public void SaveToFile(ServicePreferences preferences)
    {
        XmlReaderSafe.WriteToXmlFile<ServicePreferences>(obj: preferences, path: mFilePath);
    }

    /// <summary>
    /// Prefers DatabasePassword_V9_0_5_X over the older DatabasePassword; the chosen value is
    /// decrypted with its own old scheme and re-encrypted with KeyManager into
    /// DatabasePassword_V9_0_6_X, while the old fields are left as they are.
    /// </summary>
    public void ConvertFromLegacyAndSave(ServicePreferences preferences)
    {
        if (!preferences.DatabaseUseWindowsAuthentication && string.IsNullOrEmpty(preferences.DatabasePassword_V9_0_6_X))
        {
            if (!string.IsNullOrEmpty(preferences.DatabasePassword_V9_0_5_X))
            {
                Log.Write("Converting V9.0.5.X Database Password");
                preferences.DatabasePassword_V9_0_6_X = ToolControlOperations.KeyManager.EncryptKey(ServiceKeyManager.DecryptKeyV9_0_5_X(preferences.DatabasePassword_V9_0_5_X));
                this.SaveToFile(preferences);
            }
            else if (!string.IsNullOrEmpty(preferences.DatabasePassword))
            {
                Log.Write("Converting Legacy Database Password");
                preferences.DatabasePassword_V9_0_6_X = ToolControlOperations.KeyManager.EncryptKey(Encryption.LegacyDesDecrypt(preferences.DatabasePassword));
                this.SaveToFile(preferences);
            }
        }
    }
}
