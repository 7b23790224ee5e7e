/*
 * Saves the contents of a LegacyServiceData to a directory as binary-formatted files and loads
 * them back. WriteToFiles stores the caller's identifier in ID.bin and each of the 22 lists in its
 * own file. ReadFromFiles opens the same names, casts each file back to its list type and puts the
 * identifier into ServiceName. The private file-name constants are the only link between the two
 * sides, so a name or type changed on one side must change on the other. Employee ID mappings use
 * a separate pair of methods and their own file, which the bulk writer and reader never touch.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService
{
    /// <summary>
    ///  Provides methods to serialize and deserialize lists of legacy objects to and from bin files.
    /// Each list of legacy objects is saved in a separate bin file with the appropriate name.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// One BinaryFormatter with default settings serves every method here, so all files written
        /// and read by this class share one format.
        /// </summary>
        private static readonly BinaryFormatter mFormatter = new BinaryFormatter(); 

        /// <summary>
        /// This constant is public so other code can locate this file by name. The file's content
        /// is a single serialized string.
        /// </summary>
        public const string ID_FILE_NAME = "ID.bin";
        /// <summary>
        /// Only SerializeEmployeeMappingData writes this file, and only
        /// DeserializeEmployeeMappingData reads it.
        /// </summary>
        public const string EMPLOYEE_MAPPING_FILE_NAME = "EmployeeMapping.bin";

        /// <summary>
        /// Renaming any of these changes both the writer and the reader, and directories written
        /// under the old name can no longer be read.
        /// </summary>
        private const string ADMINPROFILES_FILE_NAME = "adminProfiles.bin";
        private const string APPLYTOALLPARTS_FILE_NAME = "applyToAllParts.bin";
        private const string BOXES_FILE_NAME = "boxes.bin";
        private const string BOXPROFILES_FILE_NAME = "boxProfiles.bin";
        private const string BOX_GROUPS_FILE_NAME = "boxGroups.bin";
        private const string BOX_PARENTLOCATIONS_FILE_NAME = "boxParentLocations.bin";
        private const string CHILDLOCATIONS_FILE_NAME = "childLocations.bin";
        private const string COMBINEDMAINTENANCE_FILE_NAME = "combinedMaintenance.bin";
        private const string EMPLOYEES_FILE_NAME = "employees.bin";
        private const string EMPLOYEE_BOXES_FILE_NAME = "employeesBoxes.bin";
        private const string EMPLOYEE_GROUPS_FILE_NAME = "employeesGroups.bin";
        private const string GROUPS_FILE_NAME = "groups.bin";
        private const string GROUP_PARENTLOCATIONS_FILE_NAME = "groupParentLocations.bin";
        private const string LOCALFILESERVERS_FILE_NAME = "localFileServers.bin";
        private const string NOTIFICATIONS_FILE_NAME = "notifications.bin";
        private const string PARAMETERS_FILE_NAME = "parameters.bin";
        private const string PARENTLOCATION_FILE_NAME = "parentLocations.bin";
        private const string PARENT_CHILD_FILE_NAME = "parentChildLocations.bin";
        private const string STATUSTYPES_FILE_NAME = "statusTypes.bin";
        private const string TOOLORIGINALPARTNUMBERS_FILE_NAME = "toolOriginalPartNumbers.bin";
        private const string USER_DOMAINS_FILE_NAME = "userDomains.bin";
        private const string ZONES_FILE_NAME = "zones.bin";

        /// <summary>
        /// Overwrites rather than merges: each file is opened with FileMode.Create, which truncates
        /// an existing file, and each stream is closed before the next file is opened. If a write
        /// throws partway, the files already written keep the new data and the later ones keep
        /// whatever was there before.
        /// </summary>
        public static void WriteToFiles(string identifier, LegacyServiceData data, string directoryPath)
        {
            // Creates the whole path, including missing parent directories, so a fresh location
            // can be targeted.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            // ID.bin is written first and read first, though no step depends on that.
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, ID_FILE_NAME),
                    FileMode.Create))
            {
                // The identifier is serialized as a string object, which ReadFromFiles casts back
                // with (string).
                mFormatter.Serialize(stream, identifier);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, ADMINPROFILES_FILE_NAME),
                    FileMode.Create))
            {
                // Each list is serialized as one object graph, so every element type it contains
                // must be marked serializable or Serialize throws. An empty list still produces a
                // file.
                mFormatter.Serialize(stream, data.AdminProfileList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, APPLYTOALLPARTS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.ApplyToAllPartList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOXES_FILE_NAME), FileMode.Create))
            {
                // The boxes file keeps every Box field, including the nullable ones that the
                // database reader left null.
                mFormatter.Serialize(stream, data.BoxList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOXPROFILES_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.BoxProfileList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOX_GROUPS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.Box_GroupList);
            }
            // This list is written here, between the box-group and box-parent-location files, but
            // read later in ReadFromFiles. Since each list has its own file, the order of these
            // blocks does not matter.
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEE_GROUPS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.Employee_GroupList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOX_PARENTLOCATIONS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.Box_ParentLocationList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, CHILDLOCATIONS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.ChildLocationList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, COMBINEDMAINTENANCE_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.CombinedMaintenanceList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEES_FILE_NAME), FileMode.Create))
            {
                mFormatter.Serialize(stream, data.EmployeeList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEE_BOXES_FILE_NAME),
                    FileMode.Create))
            {
                // Employee_BoxList goes to employeesBoxes.bin, whose name differs from the
                // property name; the constant, not the property, decides the file.
                mFormatter.Serialize(stream, data.Employee_BoxList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, GROUPS_FILE_NAME), FileMode.Create))
            {
                mFormatter.Serialize(stream, data.GroupList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, GROUP_PARENTLOCATIONS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.Group_ParentLocationList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, LOCALFILESERVERS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.LocalFileServerList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, NOTIFICATIONS_FILE_NAME), FileMode.Create))
            {
                mFormatter.Serialize(stream, data.NotificationList);
            }
            using (Stream stream = File.Open(Path.Combine(directoryPath, PARAMETERS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.ParameterList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, PARENTLOCATION_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.ParentLocationList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, PARENT_CHILD_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.ParentLocation_ChildLocationList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, STATUSTYPES_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.StatusTypeList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, TOOLORIGINALPARTNUMBERS_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, data.ToolOriginalPartNumberList);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, USER_DOMAINS_FILE_NAME), FileMode.Create))
            {
                mFormatter.Serialize(stream, data.UserDomainList);
            }
            using (Stream stream = File.Open(Path.Combine(directoryPath, ZONES_FILE_NAME), FileMode.Create))
            {
                // This is the last of the 23 files this method creates.
                mFormatter.Serialize(stream, data.ZoneList);
            }
        }

        /// <summary>
        /// Expects a directory fully written by WriteToFiles. Each file is opened with
        /// FileMode.Open, so a missing one throws FileNotFoundException and no partial result is
        /// returned. The identifier is not a parameter here; it is read from ID.bin.
        /// </summary>
        public static LegacyServiceData ReadFromFiles( string directoryPath)
        {
            // Starts from a fresh object, so nothing from an earlier read carries over.
            var data = new LegacyServiceData();

            using (
                Stream stream = File.Open(Path.Combine(directoryPath, ID_FILE_NAME),
                    FileMode.Open))
            {
                // The value written as the identifier comes back as ServiceName.
                data.ServiceName = (string) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, ADMINPROFILES_FILE_NAME),
                    FileMode.Open))
            {
                // Each cast must name the exact type the writer put in that file. A mismatch, such
                // as one list's file swapped with another's, throws InvalidCastException.
                data.AdminProfileList = (List<AdminProfile>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, APPLYTOALLPARTS_FILE_NAME),
                    FileMode.Open))
            {
                data.ApplyToAllPartList = (List<ApplyToAllPart>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOXES_FILE_NAME),
                    FileMode.Open))
            {
                // Box fields that were null when written, such as InactivityTimeout from a table
                // without that column, stay null after reading.
                data.BoxList = (List<Box>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOXPROFILES_FILE_NAME),
                    FileMode.Open))
            {
                data.BoxProfileList = (List<BoxProfile>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOX_GROUPS_FILE_NAME),
                    FileMode.Open))
            {
                // Each read block opens, deserializes and closes its file before the next one, so
                // no two files are open at once.
                data.Box_GroupList =
                    (List<Box_Group>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, BOX_PARENTLOCATIONS_FILE_NAME),
                    FileMode.Open))
            {
                data.Box_ParentLocationList =
                    (List<Box_ParentLocation>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, CHILDLOCATIONS_FILE_NAME),
                    FileMode.Open))
            {
                data.ChildLocationList =
                    (List<ChildLocation>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, COMBINEDMAINTENANCE_FILE_NAME),
                    FileMode.Open))
            {
                data.CombinedMaintenanceList =
                    (List<CombinedMaintenance>)mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEES_FILE_NAME),
                    FileMode.Open))
            {
                data.EmployeeList =
                    (List<Employee>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEE_BOXES_FILE_NAME),
                    FileMode.Open))
            {
                data.Employee_BoxList =
                    (List<Employee_Box>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEE_GROUPS_FILE_NAME),
                    FileMode.Open))
            {
                // This list is read after Employee_BoxList although WriteToFiles wrote it earlier;
                // the file name, not the position, ties the two together.
                data.Employee_GroupList =
                    (List<Employee_Group>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, GROUPS_FILE_NAME),
                    FileMode.Open))
            {
                data.GroupList =
                    (List<Group>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, GROUP_PARENTLOCATIONS_FILE_NAME),
                    FileMode.Open))
            {
                data.Group_ParentLocationList =
                    (List<Group_ParentLocation>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, LOCALFILESERVERS_FILE_NAME),
                    FileMode.Open))
            {
                data.LocalFileServerList =
                    (List<LocalFileServer>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, NOTIFICATIONS_FILE_NAME),
                    FileMode.Open))
            {
                data.NotificationList =
                    (List<Notification>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, PARAMETERS_FILE_NAME),
                    FileMode.Open))
            {
                data.ParameterList =
                    (List<Parameter>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, PARENTLOCATION_FILE_NAME),
                    FileMode.Open))
            {
                data.ParentLocationList =
                    (List<ParentLocation>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, PARENT_CHILD_FILE_NAME),
                    FileMode.Open))
            {
                data.ParentLocation_ChildLocationList =
                    (List<ParentLocation_ChildLocation>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, STATUSTYPES_FILE_NAME),
                    FileMode.Open))
            {
                data.StatusTypeList =
                    (List<StatusType>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, TOOLORIGINALPARTNUMBERS_FILE_NAME),
                    FileMode.Open))
            {
                data.ToolOriginalPartNumberList =
                    (List<ToolOriginalPartNumber>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, USER_DOMAINS_FILE_NAME),
                    FileMode.Open))
            {
                data.UserDomainList =
                    (List<UserDomain>) mFormatter.Deserialize(stream);
            }
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, ZONES_FILE_NAME),
                    FileMode.Open))
            {
                // This is the last read; if any earlier file were missing, execution would not
                // reach this line.
                data.ZoneList =
                    (List<Zone>) mFormatter.Deserialize(stream);
            }
            // By this point ServiceName and all 22 list properties have been filled from disk.
            return data;
        }

        /// <summary>
        /// Stores the dictionary as a list of IdMapping objects built from each Key and Value.
        /// Unlike WriteToFiles, it does not create directoryPath, so the directory must already
        /// exist or File.Open throws DirectoryNotFoundException.
        /// </summary>
        public static void SerializeEmployeeMappingData(Dictionary<int, int> mappingData,
            string directoryPath)
        {
            // For example, {5: 12, 7: 3} becomes [IdMapping(5, 12), IdMapping(7, 3)], in the
            // dictionary's enumeration order. An empty dictionary gives an empty list.
            var dataToSerialize =
                mappingData.Select(lem => new IdMapping(lem.Key, lem.Value)).ToList();
            // FileMode.Create replaces any earlier mapping file in the directory.
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEE_MAPPING_FILE_NAME),
                    FileMode.Create))
            {
                mFormatter.Serialize(stream, dataToSerialize);
            }
        }
        /// <summary>
        /// Returns the pairs as a list, not a dictionary, so a caller that needs key lookup must
        /// rebuild one. A missing file throws FileNotFoundException.
        /// </summary>
        public static List<IdMapping> DeserializeEmployeeMappingData(string directoryPath)
        {
            using (
                Stream stream = File.Open(Path.Combine(directoryPath, EMPLOYEE_MAPPING_FILE_NAME),
                    FileMode.Open))
            {
                // The cast matches the List<IdMapping> written by SerializeEmployeeMappingData.
                return (List<IdMapping>) mFormatter.Deserialize(stream);
            }
        }
    }
}
