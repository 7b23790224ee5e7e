/*
 * Holds the program's English user-interface texts as static string properties, each returning a
 * fixed literal. ResourceManager is a TextResourceManager given this class's type. Its
 * GetString(name) uses reflection to find a public static string property with that exact,
 * case-sensitive name, and returns the property's value for any culture. A name with no such
 * property is not an error. The part after the first underscore, or the whole name, is split where
 * a lower-case letter or digit meets a capital. So GetString("Reports") returns "Reports", while
 * GetString("Foo_NotFound") returns "Not Found". Code that reads a text directly and code that
 * asks the manager by key get the same string.
 */
using System.Resources;

namespace ToolControlSystem.LocalizedText
{
    /// <summary>
    /// The program's user-interface texts (English). <see cref="ResourceManager"/> serves the same
    /// texts by property name.
    /// </summary>
    public static class GUIStrings
    {
        /// <summary>
        /// Built once, when the class is first used. Renaming a property here changes the key the
        /// manager answers to. A caller still using the old key, or a misspelled one, gets the
        /// readable-key text rather than an exception: "ServiceRuning" quietly returns "Service
        /// Runing".
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new TextResourceManager(typeof(GUIStrings));

        public static string ArchiveImage => "Archive image";
        public static string AreYouSure => "Are you sure?";
        public static string AttemptingRecovery => "Attempting recovery";
        public static string Cancelled => "Cancelled";
        public static string CheckingForDatabase => "Checking for database";
        public static string CheckingForLogin => "Checking for login";
        public static string Clear => "Clear";
        public static string Copy => "Copy";
        public static string Count => "Count";
        /// <summary>
        /// Looked up as a whole name, so GetString("CreateBlankDbAreYouSure") returns this full
        /// sentence. Without the property, the key would only yield "Create Blank Db Are You Sure".
        /// </summary>
        public static string CreateBlankDbAreYouSure => "A new blank database will be created. Are you sure?";
        public static string CreatingBlankDatabase => "Creating blank database";
        public static string CreatingDatabaseLogin => "Creating database login";
        public static string CreatingDatabaseTables => "Creating database tables";
        public static string CreatingDatabaseUser => "Creating database user";
        public static string Data => "Data";
        public static string DataRetention => "Data retention";
        public static string Database => "Database";
        public static string DatabaseAlreadyExists => "The database already exists";
        public static string DatabaseLoginAlreadyExists => "The database login already exists";
        public static string DbAdminAccountLoginType => "Database administrator account login type";
        public static string Delete => "Delete";
        public static string Deleted => "Deleted";
        public static string Deleting => "Deleting";
        public static string Device => "Device";
        public static string Devices => "Devices";
        public static string Diagnostics => "Diagnostics";
        public static string EmailFailed => "E-mail failed";
        public static string Employee => "Employee";
        public static string EmployeeImage => "Employee image";
        public static string EnableHttpsServiceWarning => "Enabling the HTTPS service requires a server certificate bound to the HTTPS port. Continue?";
        public static string Error => "Error";
        public static string ErrorAtService => "Error at service";
        public static string ExceedsSize => "Exceeds size";
        public static string Failed => "Failed";
        public static string FailedDbDelete => "Failed to delete the database";
        public static string Finished => "Finished";
        public static string GrantingDatabaseUserPrivileges => "Granting database user privileges";
        public static string Group => "Group";
        public static string History => "History";
        /// <summary>
        /// Spelled in capitals. Without this property, the key "Https" would come back as "Https",
        /// because the fallback only inserts spaces and never changes case.
        /// </summary>
        public static string Https => "HTTPS";
        public static string Import => "Import";
        public static string Importing => "Importing";
        public static string Info => "Info";
        /// <summary>
        /// Found by its full name before any underscore splitting, so
        /// GetString("LegacyImport_AreYouSure") returns this sentence. If the property were
        /// removed, the same key would yield only "Are You Sure".
        /// </summary>
        public static string LegacyImport_AreYouSure => "Data from the legacy database will be imported into the current database. Are you sure?";
        public static string License => "License";
        public static string Licensing => "Licensing";
        public static string LocalFileServers => "Local file servers";
        public static string NewPassword => "New password";
        public static string OK => "OK";
        public static string OutOfMemory => "Out of memory";
        public static string Parameters => "Parameters";
        public static string QueueOverflow => "Queue overflow";
        public static string Reports => "Reports";
        public static string ScheduleReport => "Scheduled report";
        public static string Select => "Select";
        public static string ServiceConnection => "Service connection";
        public static string ServiceName => "Service name";
        public static string ServiceRunning => "Service running";
        public static string Set => "Set";
        public static string SqlServerAdminCredentialsPrompt => "Enter the credentials of a SQL Server administrator";
        public static string SqlServerLogin => "SQL Server login";
        public static string StartingService => "Starting service";
        public static string Status => "Status";
        public static string StatusTypes => "Status types";
        public static string StoppingService => "Stopping service";
        public static string StreamingPort => "Streaming port";
        public static string Success => "Success";
        public static string SystemConfiguration => "System configuration";
        public static string Tcp => "TCP";
        /// <summary>
        /// Lower-case, unlike the other texts. Both the property and GetString("TextEvents") return
        /// it unchanged.
        /// </summary>
        public static string TextEvents => "events";
        public static string TimeSync => "Time synchronization";
        public static string Tool => "Tool";
        public static string ToolControlSystemNotification => "Tool control system notification";
        public static string WindowsAuthentication => "Windows authentication";
        public static string WorkLocationTemplates => "Work location templates";
    }
}
