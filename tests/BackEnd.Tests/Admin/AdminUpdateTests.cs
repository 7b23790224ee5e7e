using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Admin
{
    public partial class AdminTests
    {
        private IAdminClientService Admin => mService.Admin;

        private static WcfCustomText Text(string en) => new WcfCustomText { en = en };

        private T Read<T>(Func<DbConnection, T> read)
        {
            using (var c = mService.Open())
                return read(c);
        }

        /// <summary>
        /// The change was logged (the event log holds it and connected admins were sent it), the
        /// connected admin was called back with it and the offline device has it queued.
        /// </summary>
        private void Check<T>(string callback, Func<T, bool> match, string logged, PendingUpdateTypes? pending = null, int id = 0)
        {
            mService.AdminHeard.Await(callback, match);
            mService.AdminHeard.Await<WcfEventLog[]>("OnEventLogsUpdated", logs => logs.Any(l => l.Data?.Contains(logged) == true));
            Assert.True(Convert.ToInt32(mService.Scalar("SELECT COUNT(*) FROM EventLog WHERE Data LIKE @d", "@d", "%" + logged + "%")) > 0, logged);
            if (pending.HasValue)
                Assert.True(mService.Pending(pending.Value, id), $"{pending} {id} not queued");
        }

        /// <summary>The update is refused with the validation errors, through WCF.</summary>
        private ValidationErrorTypes[] Invalid(Action<IAdminClientService> update)
        {
            var fault = Fault(() => update(mService.Checked));
            Assert.Equal(ConditionCodes.ValidationFailed, fault.Condition.Condition);
            return fault.ValidationErrors.Select(e => e.Type).ToArray();
        }

        [Fact]
        public void CatalogEntriesAreSavedCalledBackAndQueued()
        {
            var unit = Admin.UnitUpdate(new WcfUnit { CustomText = Text("Newton metre"), AllowDecimals = true });
            Check<WcfUnit>("OnUnitUpdated", u => u.Id == unit.Id, "Newton metre", PendingUpdateTypes.kUnit, unit.Id);
            Assert.True(Read(c => new WcfUnitGetter(c).GetByPrimaryKey(unit.Id)).AllowDecimals);

            var maintenance = Admin.MaintenanceTypeUpdate(new WcfMaintenanceType { CustomText = Text("Recalibrate") });
            Check<WcfMaintenanceType>("OnMaintenanceTypeUpdated", m => m.Id == maintenance.Id, "Recalibrate", PendingUpdateTypes.MaintenanceType, maintenance.Id);
            var status = Admin.StatusTypeUpdate(new WcfStatusType { NameText = Text("Quarantined"), AbbrevText = Text("QRT"), Background = "#FF0000" });
            Check<WcfStatusType>("OnStatusTypeUpdated", s => s.Id == status.Id, "Quarantined", PendingUpdateTypes.StatusType, status.Id);
            Assert.Equal("QRT", Read(c => new WcfStatusTypeGetter(c).GetByPrimaryKey(status.Id)).AbbrevText.en);

            var audit = Admin.AuditTypeUpdate(new WcfAuditTypeUpdate
            {
                AuditType = new WcfAuditType { Name = "Yearly audit" }, Locations = new[] { 1 }, MaintenanceTypes = new[] { maintenance.Id }, StatusTypes = new[] { status.Id },
            });
            Check<WcfAuditTypeUpdate>("OnAuditTypeUpdated", a => a.AuditType.Id == audit.AuditType.Id, "Yearly audit", PendingUpdateTypes.AuditType, audit.AuditType.Id);
            Assert.Equal("Yearly audit", Read(c => new WcfAuditTypeGetter(c).GetByPrimaryKey(audit.AuditType.Id)).Name);

            var certification = Admin.CertificationUpdate(new WcfCertification { Name = "Torque licence" });
            Check<WcfCertification>("OnCertificationUpdated", x => x.Id == certification.Id, "Torque licence", PendingUpdateTypes.Certification, certification.Id);
            var shift = Admin.ShiftUpdate(new WcfShift { Name = "Night shift" });
            Check<WcfShift>("OnShiftUpdated", x => x.Id == shift.Id, "Night shift", PendingUpdateTypes.Shift, shift.Id);
            Assert.Equal("Night shift", Read(c => new WcfShiftGetter(c).GetByPrimaryKey(shift.Id)).Name);

            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.UnitUpdate(new WcfUnit { CustomText = Text(" ") })));
            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.ShiftUpdate(new WcfShift())));
            var builtIn = Convert.ToInt32(mService.Scalar("SELECT MIN(ID) FROM StatusTypes WHERE Protected = 1"));
            Assert.Equal(new[] { ValidationErrorTypes.NotApplicable }, Invalid(a => a.StatusTypeUpdate(new WcfStatusType { Id = builtIn, NameText = Text("Renamed") })));
        }
    }
}
