/*
 * Validates and writes the catalog items an editor changes: units, maintenance types, status
 * types, verifications, certifications, audit types and user-defined fields. Each updater gives
 * AbstractDbUpdater the item's event-log data type, id, delete flag, a reader of its stored state
 * and a one-line description. Its ValidateUpdate returns the problems it finds, and its Write
 * deletes, inserts or updates the rows. Database checks run only when checkDatabase is set. Items
 * with texts save the text first so their row can hold its id, and on delete the row goes before
 * its text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// The checks the tool-area updaters share.
    /// </summary>
    internal static class ToolUpdateErrors
    {
        /// <summary>
        /// Every caller in this file keeps the SerialNumber default for the field.
        /// </summary>
        public static ValidationError Error(int id, ValidationErrorTypes type, string value, string description, FieldTypes field = FieldTypes.SerialNumber) =>
            new ValidationError(id, type, field, value, description);

        public static IEnumerable<ValidationError> TextRequired(int id, WcfCustomText text, string what)
        {
            // Only the English text counts: a missing text object, a null en or one of blanks all
            // give a Required error. Being an iterator, the check runs only when the result is
            // enumerated.
            if (string.IsNullOrWhiteSpace(text?.en))
            {
                yield return Error(id, ValidationErrorTypes.Required, null, what + " needs a text");
            }
        }

        /// <summary>
        /// An error when the item to delete is still referred to by rows of the table.
        /// </summary>
        public static IEnumerable<ValidationError> InUse(DbConnection connection, int id, string table, string column, string what)
        {
            // Table and column go into the SQL text rather than being bound; every caller here
            // passes literal names. The query runs only when the caller enumerates the result.
            if (UpdateErrors.Any(connection, $"SELECT COUNT(*) FROM {table} WHERE {column} = @id", "@id", id))
            {
                yield return Error(id, ValidationErrorTypes.Conflict, id.ToString(), $"{what} {id} is still used by {table}");
            }
        }

        /// <summary>
        /// A missing text prints as an empty string in descriptions.
        /// </summary>
        public static string Text(WcfCustomText text) => text?.en ?? "";
    }

    public class UnitUpdater : AbstractDbUpdater<WcfUnit>
    {
        public UnitUpdater(WcfUnit update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Unit;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mUpdate.Delete;

        /// <summary>
        /// An id of zero or below marks a new unit, which has no stored state.
        /// </summary>
        protected override WcfUnit ReadStored(DbConnection dbConnection) => mUpdate.Id > 0 ? new WcfUnitGetter(dbConnection).GetByPrimaryKey(mUpdate.Id) : null;

        protected override string Describe(WcfUnit state) => $"Unit {state.Id} '{ToolUpdateErrors.Text(state.CustomText)}' decimals={state.AllowDecimals}";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            if (mUpdate.Delete)
            {
                // A unit still named by a master tool's IssueUnit is refused; without database
                // checks a delete meets no check at all.
                return mCheckDatabase ? ToolUpdateErrors.InUse(logInfo.DbConnection, mUpdate.Id, "MasterTools", "IssueUnit", "unit") : Enumerable.Empty<ValidationError>();
            }
            return ToolUpdateErrors.TextRequired(mUpdate.Id, mUpdate.CustomText, "a unit");
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            if (mUpdate.Delete)
            {
                // The row goes before its text because the row refers to the text's id. The text
                // removed is the one the stored unit pointed at.
                DbRows.Delete(connection, "Units", "ID", mUpdate.Id);
                CustomTextDb.Delete(connection, Previous?.CustomText?.Id);
                return;
            }
            // Save gets the incoming text and the stored text's id, and returns the id the unit's
            // row must hold.
            var textId = CustomTextDb.Save(connection, mUpdate.CustomText, Previous?.CustomText?.Id);
            if (Previous == null)
            {
                // SCOPE_IDENTITY in the same batch gives the identity this insert generated, cast
                // to INT; the new id is written back into the update.
                mUpdate.Id = Convert.ToInt32(DbRows.Scalar(connection, "INSERT INTO Units (CustomTextID, AllowDecimals) VALUES (@text, @decimals); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    "@text", textId, "@decimals", mUpdate.AllowDecimals));
            }
            else
            {
                DbRows.Execute(connection, "UPDATE Units SET CustomTextID = @text, AllowDecimals = @decimals WHERE ID = @id",
                    "@text", textId, "@decimals", mUpdate.AllowDecimals, "@id", mUpdate.Id);
            }
        }
    }

    public class MaintenanceTypeUpdater : AbstractDbUpdater<WcfMaintenanceType>
    {
        public MaintenanceTypeUpdater(WcfMaintenanceType update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.MaintenanceType;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mUpdate.Delete;

        protected override WcfMaintenanceType ReadStored(DbConnection dbConnection) =>
            mUpdate.Id > 0 ? new WcfMaintenanceTypeGetter(dbConnection).GetByPrimaryKey(mUpdate.Id) : null;

        protected override string Describe(WcfMaintenanceType state) => $"Maintenance type {state.Id} '{ToolUpdateErrors.Text(state.CustomText)}'";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            if (mUpdate.Delete)
            {
                // A maintenance type is refused while any MasterMaintenance schedule uses it.
                return mCheckDatabase
                    ? ToolUpdateErrors.InUse(logInfo.DbConnection, mUpdate.Id, "MasterMaintenance", "MaintenanceTypeID", "maintenance type")
                    : Enumerable.Empty<ValidationError>();
            }
            return ToolUpdateErrors.TextRequired(mUpdate.Id, mUpdate.CustomText, "a maintenance type");
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            if (mUpdate.Delete)
            {
                DbRows.Delete(connection, "MaintenanceTypes", "ID", mUpdate.Id);
                // Also takes the type out of every audit type's set, so AuditTypesMaintenanceTypes
                // keeps no pair naming it.
                new AuditTypesMaintenanceTypesDb(connection).RemoveItem(mUpdate.Id);
                CustomTextDb.Delete(connection, Previous?.CustomText?.Id);
                return;
            }
            var textId = CustomTextDb.Save(connection, mUpdate.CustomText, Previous?.CustomText?.Id);
            if (Previous == null)
            {
                mUpdate.Id = Convert.ToInt32(DbRows.Scalar(connection, "INSERT INTO MaintenanceTypes (CustomTextID) VALUES (@text); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    "@text", textId));
            }
            else
            {
                DbRows.Execute(connection, "UPDATE MaintenanceTypes SET CustomTextID = @text WHERE ID = @id", "@text", textId, "@id", mUpdate.Id);
            }
        }
    }

    /// <summary>
    /// Saves a status type with its texts; a new one takes the id after the highest stored. Built-in
    /// (protected) status types cannot be changed.
    /// </summary>
    public class StatusTypeUpdater : AbstractDbUpdater<WcfStatusType>
    {
        /// <summary>
        /// Permissions set and clear each status by a permission id within a block of 128.
        /// </summary>
        public const int MaxStatusTypeId = 128;

        public StatusTypeUpdater(WcfStatusType update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.StatusType;
        protected override int Id => mUpdate.Id;

        protected override WcfStatusType ReadStored(DbConnection dbConnection) => mUpdate.Id > 0 ? new WcfStatusTypeGetter(dbConnection).GetByPrimaryKey(mUpdate.Id) : null;

        protected override string Describe(WcfStatusType state) =>
            $"Status type {state.Id} '{ToolUpdateErrors.Text(state.NameText)}' ({ToolUpdateErrors.Text(state.AbbrevText)}) {state.Background} {state.Behavior} {state.SupportedDevices}";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // Only the name text is required; the abbreviation is not checked.
            var errors = ToolUpdateErrors.TextRequired(mUpdate.Id, mUpdate.NameText, "a status type").ToList();
            if (!mCheckDatabase)
            {
                return errors;
            }
            var stored = ReadStored(logInfo.DbConnection);
            // stored?.Protected is null when no row exists, and null compares unequal to true, so
            // a new status type passes this check.
            if (stored?.Protected == true)
            {
                errors.Add(ToolUpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.NotApplicable, mUpdate.Id.ToString(), "a built-in status type cannot be changed"));
            }
            // Only a status type with no stored row counts against the limit. With ids up to 127
            // stored, NextId gives 128 and passes; with 128 stored, it gives 129, which is over
            // 128 and is refused.
            if (stored == null && NextId(logInfo.DbConnection) > MaxStatusTypeId)
            {
                errors.Add(ToolUpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.kMaxSize, MaxStatusTypeId.ToString(), "no more status types can be added"));
            }
            return errors;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            // Both texts are saved before the row so that their ids can go into it.
            var nameId = CustomTextDb.Save(connection, mUpdate.NameText, Previous?.NameText?.Id);
            var abbrevId = CustomTextDb.Save(connection, mUpdate.AbbrevText, Previous?.AbbrevText?.Id);
            if (Previous == null)
            {
                // The table does not generate status type ids; the id comes from NextId.
                mUpdate.Id = NextId(connection);
            }
            // The same name/value pairs serve the insert, which supplies the id itself, and the
            // update, which keys on it.
            var values = new object[] { "@id", mUpdate.Id, "@name", nameId, "@abbrev", abbrevId, "@background", mUpdate.Background,
                "@behavior", mUpdate.Behavior, "@devices", mUpdate.SupportedDevices, "@protected", mUpdate.Protected };
            DbRows.Execute(connection, Previous == null
                ? "INSERT INTO StatusTypes (ID, NameTextID, AbbrevTextID, Background, Behavior, SupportedDevices, Protected) VALUES (@id, @name, @abbrev, @background, @behavior, @devices, @protected)"
                : "UPDATE StatusTypes SET NameTextID = @name, AbbrevTextID = @abbrev, Background = @background, Behavior = @behavior, SupportedDevices = @devices, Protected = @protected WHERE ID = @id",
                values);
        }

        /// <summary>
        /// COALESCE turns the MAX of an empty table, which is NULL, into 0, so the first id is 1;
        /// otherwise the new id is one above the highest stored.
        /// </summary>
        private static int NextId(DbConnection connection) => Convert.ToInt32(DbRows.Scalar(connection, "SELECT COALESCE(MAX(ID), 0) + 1 FROM StatusTypes"));
    }

    /// <summary>
    /// Saves a verification and makes the listed master tools the ones that ask for it on issue and
    /// on return.
    /// </summary>
    public class VerificationUpdater : AbstractDbUpdater<WcfVerificationUpdate>
    {
        public VerificationUpdater(WcfVerificationUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Verification;
        protected override int Id => mUpdate.Verification.Id;
        protected override bool IsDeleting => mUpdate.Delete;

        protected override WcfVerificationUpdate ReadStored(DbConnection dbConnection)
        {
            // A verification that is missing or has an id of zero or below is new and has no
            // stored state.
            var stored = mUpdate.Verification?.Id > 0 ? new WcfVerificationGetter(dbConnection).GetByPrimaryKey(mUpdate.Verification.Id) : null;
            if (stored == null)
            {
                return null;
            }
            // No field cache is passed because only the id queries are used. The stored state
            // collects the master tools that point at the verification for issue and for return.
            var masterToolDb = new MasterToolDb(dbConnection, true, null);
            return new WcfVerificationUpdate
            {
                Verification = stored,
                MasterToolIdsForIssue = masterToolDb.GetIdsForIssueVerification(stored.Id).ToArray(),
                MasterToolIdsForReturn = masterToolDb.GetIdsForReturnVerification(stored.Id).ToArray(),
            };
        }

        /// <summary>
        /// A null list prints as empty brackets.
        /// </summary>
        protected override string Describe(WcfVerificationUpdate state) =>
            $"Verification {state.Verification?.Id} '{state.Verification?.Name}' dual={state.Verification?.DualUserVerify} "
            + $"issue=[{string.Join(",", state.MasterToolIdsForIssue ?? new int[0])}] return=[{string.Join(",", state.MasterToolIdsForReturn ?? new int[0])}]";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var verification = mUpdate.Verification;
            if (verification == null)
            {
                // With no verification nothing else can be checked, so this single error is
                // returned under id -1.
                return new[] { ToolUpdateErrors.Error(-1, ValidationErrorTypes.Required, null, "no verification") };
            }
            if (mUpdate.Delete)
            {
                return Enumerable.Empty<ValidationError>();
            }
            var errors = new List<ValidationError>();
            if (string.IsNullOrWhiteSpace(verification.Name))
            {
                errors.Add(ToolUpdateErrors.Error(verification.Id, ValidationErrorTypes.Required, null, "a verification needs a name"));
            }
            if (mCheckDatabase)
            {
                // Every master tool listed for issue or return must exist. Both lists are checked
                // together, and a null list counts as empty.
                errors.AddRange(UpdateErrors.Missing(logInfo.DbConnection, verification.Id, "MasterTools",
                    (mUpdate.MasterToolIdsForIssue ?? new int[0]).Concat(mUpdate.MasterToolIdsForReturn ?? new int[0]), "master tool"));
            }
            return errors;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var verification = mUpdate.Verification;
            if (mUpdate.Delete)
            {
                // Master tools stop referring to the verification before its row is deleted, so no
                // IssueVerify or ReturnVerify still names it.
                SetMasterTools(connection, "IssueVerify", new int[0]);
                SetMasterTools(connection, "ReturnVerify", new int[0]);
                DbRows.Delete(connection, "Verifications", "ID", verification.Id);
                CustomTextDb.Delete(connection, Previous?.Verification.CustomText?.Id);
                return;
            }
            var textId = CustomTextDb.Save(connection, verification.CustomText, Previous?.Verification.CustomText?.Id);
            // The insert text does not use @id; it is bound anyway so the update can share these
            // pairs.
            var values = new object[] { "@id", verification.Id, "@name", verification.Name, "@description", verification.Description, "@text", textId,
                "@dual", verification.DualUserVerify, "@image", verification.ImageUpdated, "@sound", verification.SoundUpdated };
            if (Previous == null)
            {
                // The new id goes into the verification before SetMasterTools reads it.
                verification.Id = Convert.ToInt32(DbRows.Scalar(connection, "INSERT INTO Verifications (Name, Description, CustomTextID, DualUserVerify, ImageUpdated, SoundUpdated) "
                    + "VALUES (@name, @description, @text, @dual, @image, @sound); SELECT CAST(SCOPE_IDENTITY() AS INT)", values));
            }
            else
            {
                DbRows.Execute(connection, "UPDATE Verifications SET Name = @name, Description = @description, CustomTextID = @text, DualUserVerify = @dual, "
                    + "ImageUpdated = @image, SoundUpdated = @sound WHERE ID = @id", values);
            }
            // A null list leaves that column's master tools as they are; an empty list clears
            // them.
            if (mUpdate.MasterToolIdsForIssue != null)
            {
                SetMasterTools(connection, "IssueVerify", mUpdate.MasterToolIdsForIssue);
            }
            if (mUpdate.MasterToolIdsForReturn != null)
            {
                SetMasterTools(connection, "ReturnVerify", mUpdate.MasterToolIdsForReturn);
            }
        }

        private void SetMasterTools(DbConnection connection, string column, int[] masterToolIds)
        {
            int id = mUpdate.Verification.Id;
            // First clears the column on every master tool that names this verification, then sets
            // it on each listed id, writing duplicates once. Example: with 5 and 7 holding it and
            // [3, 5] given, 5 and 7 are cleared and 3 and 5 are set, leaving 7 with none. A listed
            // tool that pointed at another verification moves to this one.
            DbRows.Execute(connection, $"UPDATE MasterTools SET {column} = NULL WHERE {column} = @id", "@id", id);
            foreach (var masterToolId in masterToolIds.Distinct())
            {
                DbRows.Execute(connection, $"UPDATE MasterTools SET {column} = @id WHERE ID = @masterTool", "@id", id, "@masterTool", masterToolId);
            }
        }
    }

    /// <summary>
    /// Certifications and audit types have no event-log data type of their own; they are logged
    /// as definitions.
    /// </summary>
    public class CertificationUpdater : AbstractDbUpdater<WcfCertification>
    {
        public CertificationUpdater(WcfCertification update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Definition;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mUpdate.Delete;

        protected override WcfCertification ReadStored(DbConnection dbConnection) =>
            mUpdate.Id > 0 ? new WcfCertificationGetter(dbConnection).GetByPrimaryKey(mUpdate.Id) : null;

        protected override string Describe(WcfCertification state) => $"Certification {state.Id} '{state.Name}'";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // Only a certification that is being saved needs a name; a delete has no checks.
            if (!mUpdate.Delete && string.IsNullOrWhiteSpace(mUpdate.Name))
            {
                yield return ToolUpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.Required, null, "a certification needs a name");
            }
        }

        protected override void Write(LogInfo logInfo)
        {
            if (mUpdate.Delete)
            {
                DbRows.Delete(logInfo.DbConnection, "Certifications", "ID", mUpdate.Id);
            }
            else if (Previous == null)
            {
                mUpdate.Id = Convert.ToInt32(DbRows.Scalar(logInfo.DbConnection, "INSERT INTO Certifications (Name) VALUES (@name); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    "@name", mUpdate.Name));
            }
            else
            {
                DbRows.Execute(logInfo.DbConnection, "UPDATE Certifications SET Name = @name WHERE ID = @id", "@name", mUpdate.Name, "@id", mUpdate.Id);
            }
        }
    }

    /// <summary>
    /// Saves an audit type with the locations, maintenance types and status types it covers (a
    /// null list leaves that set as it is).
    /// </summary>
    public class AuditTypeUpdater : AbstractDbUpdater<WcfAuditTypeUpdate>
    {
        public AuditTypeUpdater(WcfAuditTypeUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Definition;
        protected override int Id => mUpdate.AuditType.Id;
        protected override bool IsDeleting => mUpdate.Delete;

        protected override WcfAuditTypeUpdate ReadStored(DbConnection dbConnection)
        {
            var stored = mUpdate.AuditType?.Id > 0 ? new WcfAuditTypeGetter(dbConnection).GetByPrimaryKey(mUpdate.AuditType.Id) : null;
            return stored == null ? null : new WcfAuditTypeUpdate
            {
                AuditType = stored,
                Locations = new AuditTypesLocationsDb(dbConnection).GetLocationsForAuditType(stored.Id).ToArray(),
                MaintenanceTypes = new AuditTypesMaintenanceTypesDb(dbConnection).GetMaintenanceTypesForAuditType(stored.Id).ToArray(),
                StatusTypes = new AuditTypesStatusTypesDb(dbConnection).GetStatusTypesForAuditType(stored.Id).ToArray(),
            };
        }

        protected override string Describe(WcfAuditTypeUpdate state) =>
            $"Audit type {state.AuditType?.Id} '{state.AuditType?.Name}' locations=[{Ids(state.Locations)}] maintenance types=[{Ids(state.MaintenanceTypes)}] "
            + $"status types=[{Ids(state.StatusTypes)}]";

        /// <summary>
        /// Null means the set is left as it is, so it prints as unchanged; ids are sorted so that
        /// equal sets read alike.
        /// </summary>
        private static string Ids(int[] ids) => ids == null ? "unchanged" : string.Join(",", ids.OrderBy(i => i));

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var auditType = mUpdate.AuditType;
            if (auditType == null)
            {
                return new[] { ToolUpdateErrors.Error(-1, ValidationErrorTypes.Required, null, "no audit type") };
            }
            if (mUpdate.Delete)
            {
                return Enumerable.Empty<ValidationError>();
            }
            var errors = new List<ValidationError>();
            if (string.IsNullOrWhiteSpace(auditType.Name))
            {
                errors.Add(ToolUpdateErrors.Error(auditType.Id, ValidationErrorTypes.Required, null, "an audit type needs a name"));
            }
            // Maintenance types and status types are checked for existence; locations are not.
            if (mCheckDatabase)
            {
                errors.AddRange(UpdateErrors.Missing(logInfo.DbConnection, auditType.Id, "MaintenanceTypes", mUpdate.MaintenanceTypes ?? new int[0], "maintenance type"));
                errors.AddRange(UpdateErrors.Missing(logInfo.DbConnection, auditType.Id, "StatusTypes", mUpdate.StatusTypes ?? new int[0], "status type"));
            }
            return errors;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var auditType = mUpdate.AuditType;
            if (mUpdate.Delete)
            {
                // Emptying each relation before deleting the row leaves no pair naming the deleted
                // audit type.
                new AuditTypesLocationsDb(connection).Set(auditType.Id, new int[0]);
                new AuditTypesMaintenanceTypesDb(connection).Set(auditType.Id, new int[0]);
                new AuditTypesStatusTypesDb(connection).Set(auditType.Id, new int[0]);
                DbRows.Delete(connection, "AuditTypes", "ID", auditType.Id);
                return;
            }
            if (Previous == null)
            {
                auditType.Id = Convert.ToInt32(DbRows.Scalar(connection, "INSERT INTO AuditTypes (Name) VALUES (@name); SELECT CAST(SCOPE_IDENTITY() AS INT)", "@name", auditType.Name));
            }
            else
            {
                DbRows.Execute(connection, "UPDATE AuditTypes SET Name = @name WHERE ID = @id", "@name", auditType.Name, "@id", auditType.Id);
            }
            // Each set is replaced only when its list is given. Set removes the audit type's pairs
            // first, then inserts each distinct id.
            if (mUpdate.Locations != null)
            {
                new AuditTypesLocationsDb(connection).Set(auditType.Id, mUpdate.Locations);
            }
            if (mUpdate.MaintenanceTypes != null)
            {
                new AuditTypesMaintenanceTypesDb(connection).Set(auditType.Id, mUpdate.MaintenanceTypes);
            }
            if (mUpdate.StatusTypes != null)
            {
                new AuditTypesStatusTypesDb(connection).Set(auditType.Id, mUpdate.StatusTypes);
            }
        }
    }

    /// <summary>
    /// Saves a user-defined field; deleting one also removes its values. Tools hold two values
    /// (User01, User02), so at most two fields can target tools.
    /// </summary>
    public class UserDefinedFieldUpdater : AbstractDbUpdater<WcfUserDefinedField>
    {
        /// <summary>
        /// This matches the two label parameters that StoreToolFieldTitles writes.
        /// </summary>
        public const int MaxToolFields = 2;

        public UserDefinedFieldUpdater(WcfUserDefinedField update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Definition;
        protected override int Id => mUpdate.ID;
        protected override bool IsDeleting => mUpdate.Delete;

        protected override WcfUserDefinedField ReadStored(DbConnection dbConnection) =>
            mUpdate.ID > 0 ? new WcfUserDefinedFieldGetter(dbConnection).GetByPrimaryKey(mUpdate.ID) : null;

        protected override string Describe(WcfUserDefinedField state) => $"User-defined field {state.ID} '{state.Title}' {state.TargetTable} {state.DataType}";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            if (mUpdate.Delete)
            {
                // A delete raises no errors.
                yield break;
            }
            if (string.IsNullOrWhiteSpace(mUpdate.Title))
            {
                yield return ToolUpdateErrors.Error(mUpdate.ID, ValidationErrorTypes.Required, null, "a user-defined field needs a title");
            }
            // Counts the tool fields other than this one, so editing a stored tool field does not
            // count against itself. With two others stored the CASE gives 1 and the field is
            // refused; with one other it gives 0.
            if (mCheckDatabase && mUpdate.TargetTable == UserDefinedFieldTargets.Tool
                && UpdateErrors.Any(logInfo.DbConnection, $"SELECT CASE WHEN COUNT(*) >= {MaxToolFields} THEN 1 ELSE 0 END FROM UserDefinedFields WHERE TargetTable = @target AND ID <> @id",
                    "@target", UserDefinedFieldTargets.Tool, "@id", mUpdate.ID))
            {
                yield return ToolUpdateErrors.Error(mUpdate.ID, ValidationErrorTypes.kMaxSize, MaxToolFields.ToString(), "tools have no room for another user-defined field");
            }
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            if (mUpdate.Delete)
            {
                // The master tools' values go first because they refer to the field.
                DbRows.Delete(connection, "MasterToolsUserDefinedFields", "UserDefinedFieldID", mUpdate.ID);
                DbRows.Delete(connection, "UserDefinedFields", "ID", mUpdate.ID);
            }
            else if (Previous == null)
            {
                // Delete is named as it is for Tag in MasterToolDb, keeping the request flag out
                // of the written columns.
                mUpdate.ID = DbRows.Insert(connection, "UserDefinedFields", mUpdate, "ID", nameof(WcfUserDefinedField.Delete));
            }
            else
            {
                DbRows.Update(connection, "UserDefinedFields", mUpdate, "ID", nameof(WcfUserDefinedField.Delete));
            }
            // Titles are rewritten when the field targets tools now or did before, so moving a
            // field off tools also updates the labels.
            if (mUpdate.TargetTable == UserDefinedFieldTargets.Tool || Previous?.TargetTable == UserDefinedFieldTargets.Tool)
            {
                StoreToolFieldTitles(connection);
            }
        }

        /// <summary>
        /// The titles of the tool fields (by id) are also the service parameters that label User01
        /// and User02, as the legacy web service and the REST API read them.
        /// </summary>
        private static void StoreToolFieldTitles(DbConnection connection)
        {
            // Ordered by id, so the lower-id tool field labels User01 and the next labels User02.
            // A label with no field left is set to null.
            var titles = DbRows.Values<string>(connection, "SELECT Title FROM UserDefinedFields WHERE TargetTable = @target ORDER BY ID", "@target", UserDefinedFieldTargets.Tool);
            var parameters = new ServiceParametersDb(connection);
            var names = new[] { ParameterNamesService.ToolUserDefined1LabelService, ParameterNamesService.ToolUserDefined2LabelService };
            for (int i = 0; i < names.Length; i++)
            {
                // Each parameter is read and written back whole, so only its ValueText changes.
                var parameter = parameters.Get(names[i]);
                parameter.ValueText = i < titles.Count ? titles[i] : null;
                parameters.Set(parameter);
            }
        }
    }
}
