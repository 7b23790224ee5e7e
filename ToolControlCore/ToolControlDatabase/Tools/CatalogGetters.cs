/*
 * Reads the catalog's lookup items. Status types, units, maintenance types and verifications use
 * the paged getter, each joined to its CustomTexts rows; certifications, audit types and
 * user-defined fields are plain single-table selects. For the joined getters, DbRows.Map fills the
 * item's own properties from the select's columns. Read then adds the texts, picking each out by
 * the column prefix its join was given.
 */
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    public class WcfStatusTypeGetter : AbstractPagedGetter<WcfStatusType>
    {
        public WcfStatusTypeGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Both texts live in the same CustomTexts table, so each join gets its own alias and
        /// column prefix (N_ for the name, A_ for the abbreviation). LEFT JOIN keeps a status type
        /// whose text row is missing, with those text columns null.
        /// </summary>
        protected override string SelectSql =>
            $"SELECT st.ID, st.Background, st.Behavior, st.SupportedDevices, st.Protected, {CustomTextDb.Select("n", "N_")}, {CustomTextDb.Select("a", "A_")} "
            + "FROM StatusTypes AS st LEFT JOIN CustomTexts AS n ON n.ID = st.NameTextID LEFT JOIN CustomTexts AS a ON a.ID = st.AbbrevTextID";

        /// <summary>
        /// Qualified with the alias because the joined CustomTexts rows also have an ID column,
        /// which would make a bare ID ambiguous. The other joined getters qualify their keys and
        /// orders for the same reason.
        /// </summary>
        protected override string PrimaryKeyColumn => "st.ID";

        protected override string DefaultOrderBy => "st.ID";

        protected override WcfStatusType Read(DbDataReader reader)
        {
            // Map fills only the status type's own properties; the two texts are read afterwards
            // from their prefixed columns.
            var statusType = DbRows.Map<WcfStatusType>(reader);
            statusType.NameText = CustomTextDb.Read(reader, "N_");
            statusType.AbbrevText = CustomTextDb.Read(reader, "A_");
            return statusType;
        }

        /// <summary>
        /// The status type whose name uses the given custom text, or null when none does.
        /// </summary>
        public WcfStatusType GetByCustomTextNameId(int customTextId) => Filter("st.NameTextID = @id", "@id", customTextId).FirstOrDefault();

        /// <summary>
        /// The same lookup for the abbreviation's text.
        /// </summary>
        public WcfStatusType GetByCustomTextAbbrevId(int customTextId) => Filter("st.AbbrevTextID = @id", "@id", customTextId).FirstOrDefault();
    }

    public class WcfUnitGetter : AbstractPagedGetter<WcfUnit>
    {
        public WcfUnitGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => $"SELECT u.ID, u.AllowDecimals, {CustomTextDb.Select("c", "C_")} FROM Units AS u LEFT JOIN CustomTexts AS c ON c.ID = u.CustomTextID";

        protected override string PrimaryKeyColumn => "u.ID";

        protected override string DefaultOrderBy => "u.ID";

        protected override WcfUnit Read(DbDataReader reader)
        {
            var unit = DbRows.Map<WcfUnit>(reader);
            // The unit has a single text, read from the columns prefixed C_.
            unit.CustomText = CustomTextDb.Read(reader, "C_");
            return unit;
        }
    }

    public class WcfMaintenanceTypeGetter : AbstractPagedGetter<WcfMaintenanceType>
    {
        public WcfMaintenanceTypeGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => $"SELECT m.ID, {CustomTextDb.Select("c", "C_")} FROM MaintenanceTypes AS m LEFT JOIN CustomTexts AS c ON c.ID = m.CustomTextID";

        protected override string PrimaryKeyColumn => "m.ID";

        protected override string DefaultOrderBy => "m.ID";

        protected override WcfMaintenanceType Read(DbDataReader reader)
        {
            var type = DbRows.Map<WcfMaintenanceType>(reader);
            type.CustomText = CustomTextDb.Read(reader, "C_");
            return type;
        }
    }

    public class WcfVerificationGetter : AbstractPagedGetter<WcfVerification>
    {
        public WcfVerificationGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql =>
            $"SELECT v.ID, v.Name, v.Description, v.DualUserVerify, v.ImageUpdated, v.SoundUpdated, {CustomTextDb.Select("c", "C_")} "
            + "FROM Verifications AS v LEFT JOIN CustomTexts AS c ON c.ID = v.CustomTextID";

        protected override string PrimaryKeyColumn => "v.ID";

        protected override string DefaultOrderBy => "v.ID";

        protected override WcfVerification Read(DbDataReader reader)
        {
            var verification = DbRows.Map<WcfVerification>(reader);
            verification.CustomText = CustomTextDb.Read(reader, "C_");
            return verification;
        }
    }

    /// <summary>
    /// Certifications come from one table, so the plain getter and an unqualified ID order are
    /// enough.
    /// </summary>
    public class WcfCertificationGetter : AbstractGetter<WcfCertification>
    {
        public WcfCertificationGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, Name FROM Certifications";

        protected override string OrderBy => "ID";
    }

    public class WcfAuditTypeGetter : AbstractGetter<WcfAuditType>
    {
        public WcfAuditTypeGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, Name FROM AuditTypes";

        protected override string OrderBy => "ID";
    }

    /// <summary>
    /// UserDefinedFieldCacheManager loads every field through this getter and then picks the fields
    /// by TargetTable.
    /// </summary>
    public class WcfUserDefinedFieldGetter : AbstractGetter<WcfUserDefinedField>
    {
        public WcfUserDefinedFieldGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, Title, TargetTable, DataType FROM UserDefinedFields";

        protected override string OrderBy => "ID";
    }
}
