using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using BackEnd.Tests.Background;
using ToolControlSystem.Wcf.Reports;
using Xunit;

namespace BackEnd.Tests.Admin
{
    public partial class AdminTests
    {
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
            mHeard.Await(callback, match);
            Logged(logged);
            if (pending.HasValue)
                Assert.True(mService.Pending(pending.Value, id), $"{pending} {id} not queued");
        }

        private void Logged(string logged)
        {
            mHeard.Await<WcfEventLog[]>("OnEventLogsUpdated", logs => logs.Any(l => l.Data?.Contains(logged) == true));
            Assert.True(Convert.ToInt32(mService.Scalar("SELECT COUNT(*) FROM EventLog WHERE Data LIKE @d", "@d", "%" + logged + "%")) > 0, logged);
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
            var unit = mAdmin.UnitUpdate(new WcfUnit { CustomText = Text("Newton metre"), AllowDecimals = true });
            Check<WcfUnit>("OnUnitUpdated", u => u.Id == unit.Id, "Newton metre", PendingUpdateTypes.kUnit, unit.Id);
            Assert.True(Read(c => new WcfUnitGetter(c).GetByPrimaryKey(unit.Id)).AllowDecimals);

            var maintenance = mAdmin.MaintenanceTypeUpdate(new WcfMaintenanceType { CustomText = Text("Recalibrate") });
            Check<WcfMaintenanceType>("OnMaintenanceTypeUpdated", m => m.Id == maintenance.Id, "Recalibrate", PendingUpdateTypes.MaintenanceType, maintenance.Id);
            var status = mAdmin.StatusTypeUpdate(new WcfStatusType { NameText = Text("Quarantined"), AbbrevText = Text("QRT"), Background = "#FF0000" });
            Check<WcfStatusType>("OnStatusTypeUpdated", s => s.Id == status.Id, "Quarantined", PendingUpdateTypes.StatusType, status.Id);
            Assert.Equal("QRT", Read(c => new WcfStatusTypeGetter(c).GetByPrimaryKey(status.Id)).AbbrevText.en);

            var audit = mAdmin.AuditTypeUpdate(new WcfAuditTypeUpdate
            {
                AuditType = new WcfAuditType { Name = "Yearly audit" }, Locations = new[] { 1 }, MaintenanceTypes = new[] { maintenance.Id }, StatusTypes = new[] { status.Id },
            });
            Check<WcfAuditTypeUpdate>("OnAuditTypeUpdated", a => a.AuditType.Id == audit.AuditType.Id, "Yearly audit", PendingUpdateTypes.AuditType, audit.AuditType.Id);
            Assert.Equal("Yearly audit", Read(c => new WcfAuditTypeGetter(c).GetByPrimaryKey(audit.AuditType.Id)).Name);

            var certification = mAdmin.CertificationUpdate(new WcfCertification { Name = "Torque licence" });
            Check<WcfCertification>("OnCertificationUpdated", x => x.Id == certification.Id, "Torque licence", PendingUpdateTypes.Certification, certification.Id);
            var shift = mAdmin.ShiftUpdate(new WcfShift { Name = "Night shift" });
            Check<WcfShift>("OnShiftUpdated", x => x.Id == shift.Id, "Night shift", PendingUpdateTypes.Shift, shift.Id);
            Assert.Equal("Night shift", Read(c => new WcfShiftGetter(c).GetByPrimaryKey(shift.Id)).Name);

            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.UnitUpdate(new WcfUnit { CustomText = Text(" ") })));
            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.ShiftUpdate(new WcfShift())));
            var builtIn = Convert.ToInt32(mService.Scalar("SELECT MIN(ID) FROM StatusTypes WHERE Protected = 1"));
            Assert.Equal(new[] { ValidationErrorTypes.NotApplicable }, Invalid(a => a.StatusTypeUpdate(new WcfStatusType { Id = builtIn, NameText = Text("Renamed") })));
        }
    
        [Fact]
        public void PeopleAreSavedCalledBackAndQueuedAndATokenIsIssued()
        {
            var setStatus = (Permissions)ProfilePermissions.StatusSetBase;
            var profile = mAdmin.ProfileUpdate(new WcfProfile { Name = "Crib keeper", Permissions = new[] { new WcfPermission(Permissions.CreateCompleteToolSessions, true), new WcfPermission(setStatus, true) } });
            Check<WcfProfile>("OnProfileUpdated", p => p.Id == profile.Id && p.Permissions.Any(x => x.Task == setStatus), "Crib keeper", PendingUpdateTypes.Profile, profile.Id);
            Assert.True(Read(c => new WcfProfileGetter(c).GetByPrimaryKey(profile.Id)).Permissions.Single(p => p.Task == setStatus).Allowed);
            mAdmin.ProfilesGrantingUpdate(new WcfProfilesGrantingUpdate { ProfileId = profile.Id, ProfilesGranted = new WcfProfileGranted[] { new WcfProfileGranted { TargetProfileId = profile.Id } } });
            Check<WcfProfilesGrantingUpdate>("OnProfilesGrantingUpdated", g => g.ProfileId == profile.Id, $"grants [{profile.Id}]", PendingUpdateTypes.ProfilesGranting, profile.Id);
            Assert.Equal(profile.Id, Read(c => new ProfilesGrantingDb(c).GetProfilesGrantingForId(profile.Id)).Single().TargetProfileId);

            var group = mAdmin.GroupUpdate(new WcfGroupUpdate
            {
                Group = new WcfGroup { Name = "Crib team", HomeLocationId = 1 }, LocationProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { TargetID = 1, ProfileID = profile.Id } },
            }).Group;
            Check<WcfGroupUpdate>("OnGroupUpdated", g => g.Group.Id == group.Id, "Crib team", PendingUpdateTypes.kGroup, group.Id);
            var ada = mAdmin.EmployeeUpdates(new List<WcfEmployeeUpdate>
            {
                new WcfEmployeeUpdate
                {
                    Employee = new WcfEmployee { FirstName = "Ada", LastName = "Lovelace", UserName = "ada", HomeLocationId = 1 },
                    EmployeeAccess = new WcfEmployeeAccess { PwHash = "first-pw", ForcePwChange = true }, Groups = new List<int> { group.Id },
                },
            })[0].Employee;
            Check<WcfEmployeeUpdate>("OnEmployeeUpdated", e => e.Employee.Id == ada.Id, "Ada Lovelace", PendingUpdateTypes.kEmployee, ada.Id);
            Assert.Equal(new[] { ada.Id }, Read(c => new WcfGroupUpdateGetter(c).GetByPrimaryKey(group.Id)).Employees);
            Assert.Equal(AuthenticationResult.SuccessRenewalPeriodExpired, Own(mService.Plain()).AdminLogIn("ada", "first-pw", null));

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            mAdmin.EmployeeTokenUpdate(new WcfEmployeeToken(ada.Id, now, now, now + 3600));
            Logged($"API token of employee {ada.Id}");
            var token = new JwtManager(mAdmin.GetEmployeeToken(new WcfEmployeeToken(ada.Id, 0, 0, 0)));
            Assert.True(token.IsValid);
            Assert.Equal((ada.Id, now + 3600), (token.EmployeeId.Value, token.WcfToken.Expires));

            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.GroupUpdate(new WcfGroupUpdate { Group = new WcfGroup { Name = "", HomeLocationId = 1 } })));
            Assert.NotEmpty(Invalid(a => a.EmployeeUpdates(new List<WcfEmployeeUpdate> { new WcfEmployeeUpdate { Employee = new WcfEmployee { LastName = "Nowhere", HomeLocationId = 999 } } })));
            Assert.NotEmpty(Invalid(a => a.ProfileUpdate(new WcfProfile { Name = "Crib keeper" })));
            Assert.Equal(new[] { ValidationErrorTypes.OutOfRange }, Invalid(a => a.EmployeeTokenUpdate(new WcfEmployeeToken(ada.Id, now, now + 7200, now + 3600))));
        }

        [Fact]
        public void LocationsAreSavedCalledBackAndQueuedAndADeactivatedDeviceLeavesItsToolsForScrap()
        {
            var generic = mAdmin.LocationGenericUpdate(new WcfLocationGeneric(0, "Wing assembly", LocationGenericTypes.Process));
            Check<WcfLocationGeneric>("OnLocationGenericUpdate", g => g.Id == generic.Id, "Wing assembly", PendingUpdateTypes.pupLocationConfig, generic.Id);
            var template = mAdmin.TemplateUpdate(new WcfTemplateUpdate { Name = "Hangar bay", Generics = new[] { new WcfTemplateGenericJunction(generic.Id, true) } });
            Check<WcfTemplateUpdate>("OnLocationTemplateUpdated", t => t.Id == template.Id, "Hangar bay", PendingUpdateTypes.LocationTemplate, template.Id);
            var hangar = mAdmin.LocationUpdate(new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Area) { Name = "Hangar 7", TemplateId = template.Id }, ParentId = 1 }).Location;
            Check<WcfLocationUpdate>("OnLocationUpdated", l => l.Location.Id == hangar.Id, "Hangar 7", PendingUpdateTypes.Location, hangar.Id);
            Assert.Equal(template.Id, Read(c => new WcfLocationGetter(c).GetByPrimaryKey(hangar.Id)).TemplateId);
            Assert.Equal(generic.Id, Read(c => new LocationTemplateDb(c, true).GetById(template.Id)).Generics.Single().GenericId);

            var box = mService.Join("T24CA003");
            var boxTool = mService.AddTool(box);
            var location = Read(c => new WcfLocationGetter(c).GetByPrimaryKey(box));
            location.Deactivated = true;
            mAdmin.LocationUpdate(new WcfLocationUpdate { Location = location, ParentId = 1 });
            Check<WcfLocationUpdate>("OnLocationUpdated", l => l.Location.Id == box && l.Location.Deactivated, "T24CA003");
            Assert.Equal(1, Read(c => new WcfToolGetter(c).GetByPrimaryKey(boxTool)).DeviceLocationID);

            var scrapped = mAdmin.ToolScrapAtOrgLoc(new List<int> { boxTool });
            Assert.True(Assert.Single(scrapped).Tool.Deactivated);
            Assert.True(Read(c => new WcfToolGetter(c).GetByPrimaryKey(boxTool)).Deactivated);
            var connectedTool = Read(c => new WcfDeviceGetter(c).GetByInventoryLocationId(mService.ConnectedDevice)).ToolId.Value;
            Assert.Equal(new[] { ValidationErrorTypes.ToolControlled }, Invalid(a => a.ToolScrapAtOrgLoc(new List<int> { connectedTool })));

            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.LocationGenericUpdate(new WcfLocationGeneric(0, " ", LocationGenericTypes.Kit))));
            Assert.Equal(new[] { ValidationErrorTypes.StaleUpdate }, Invalid(a => a.TemplateUpdate(new WcfTemplateUpdate { Name = "Ghost", Generics = new[] { new WcfTemplateGenericJunction(999, false) } })));
            Assert.NotEmpty(Invalid(a => a.LocationUpdate(new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Area) { Name = "Orphan" } })));
        }

        [Fact]
        public void ToolCatalogIsSavedCalledBackAndQueued()
        {
            var unit = mAdmin.UnitUpdate(new WcfUnit { CustomText = Text("Piece") });
            var field = mAdmin.UserDefinedFieldUpdates(new List<WcfUserDefinedField> { new WcfUserDefinedField { Title = "Supplier", TargetTable = UserDefinedFieldTargets.MasterTool } })[0];
            Check<WcfUserDefinedField>("OnUserDefinedFieldUpdated", f => f.ID == field.ID, "Supplier", PendingUpdateTypes.kUserDefinedField, field.ID);
            var master = new WcfMasterTool { PartNumber = "PN-4711", Description = "Torque wrench", IssueBehavior = IssueBehavior.Durable, IssueUnit = unit.Id };
            var saved = mAdmin.MasterToolsUpdate(new List<WcfMasterToolUpdate>
            {
                new WcfMasterToolUpdate(0) { MasterTool = master, UserDefinedFieldValues = new Dictionary<int, string> { { field.ID, "ACME" } } },
            })[0];
            Check<List<WcfMasterToolUpdate>>("OnMasterToolsUpdated", l => l[0].MasterToolId == saved.MasterToolId, "PN-4711");
            Assert.Equal("Torque wrench", Read(c => new WcfMasterToolGetter(c, mService.Mediator.UserDefinedFieldCache).GetByPrimaryKey(saved.MasterToolId)).Description);
            Assert.Equal("ACME", Read(c => new MasterToolDb(c, true, mService.Mediator.UserDefinedFieldCache).GetUserDefinedFieldValues(saved.MasterToolId))[field.ID]);

            var defaultTool = mAdmin.DefaultToolsUpdate(new List<WcfDefaultTool> { new WcfDefaultTool(0, "PN-4711", "Torque wrench", saved.MasterToolId, IssueBehavior.Durable) })[0];
            Check<List<WcfDefaultTool>>("OnDefaultToolsUpdated", l => l[0].Id == defaultTool.Id, "Default tool " + defaultTool.Id);
            Assert.Equal(saved.MasterToolId, Read(c => new WcfDefaultToolGetter(c).GetByPrimaryKey(defaultTool.Id)).MasterIdDefault);
            var verification = mAdmin.VerificationUpdate(new WcfVerificationUpdate
            {
                Verification = new WcfVerification { Name = "Check torque", CustomText = Text("Check the setting") }, MasterToolIdsForIssue = new[] { saved.MasterToolId },
            }).Verification;
            Check<WcfVerificationUpdate>("OnVerificationUpdated", v => v.Verification.Id == verification.Id, "Check torque", PendingUpdateTypes.kVerification, verification.Id);
            Assert.Equal("Check torque", Read(c => new WcfVerificationGetter(c).GetByPrimaryKey(verification.Id)).Name);

            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.MasterToolsUpdate(new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate(0) })));
            Assert.Equal(new[] { ValidationErrorTypes.Conflict }, Invalid(a => a.DefaultToolsUpdate(new List<WcfDefaultTool> { new WcfDefaultTool(0, "PN-4711", "Again", saved.MasterToolId, IssueBehavior.Durable) })));
            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.UserDefinedFieldUpdates(new List<WcfUserDefinedField> { new WcfUserDefinedField { Title = "" } })));
            Assert.NotEmpty(Invalid(a => a.VerificationUpdate(new WcfVerificationUpdate { Verification = new WcfVerification { Name = "Lost" }, MasterToolIdsForReturn = new[] { 999 } })));
        }
    
        [Fact]
        public void SettingsReportsAndNotificationsAreSavedCalledBackAndQueued()
        {
            var customization = mAdmin.CustomizationUpdate(new WcfCustomizationUpdate { Customization = new WcfCustomization { Name = "Crib layout", Data = "<layout/>" } }).Customization;
            Logged("Crib layout");
            Assert.True(mService.Pending(PendingUpdateTypes.Customization, customization.ID));
            Assert.Equal("<layout/>", Read(c => new WcfCustomizationGetter(c).GetByPrimaryKey(customization.ID)).Data);

            var notification = mAdmin.NotificationUpdate(new WcfNotificationUpdate { LocationId = 1, StatusTypeId = 2, EmployeeId = mService.SuperuserId });
            Check<WcfNotificationUpdate>("OnNotificationsUpdated", n => n.Id == notification.Id, $"Notification {notification.Id}:");
            Assert.Equal(mService.SuperuserId, Read(c => new NotificationsDb(c, true).GetListOfAll()).Single(n => n.Id == notification.Id).EmployeeId);
            var report = mAdmin.ReportUpdate(new WcfReport { ReportType = ReportTypes.Tools, Data = "<report name='Crib tools'/>" });
            Check<WcfReport>("OnReportUpdated", r => r.Id == report.Id, $"Report {report.Id}:");
            Assert.Equal(report.Data, Read(c => new WcfReportGetter(c).GetByPrimaryKey(report.Id)).Data);
            var schedule = mAdmin.ScheduledReportUpdate(new WcfScheduledReport
            {
                Description = "Weekly crib tools", ReportCustomId = report.Id, LocationId = 1, DestEmployeeId = mService.SuperuserId, TimeZoneId = "UTC",
                FirstRunTime = new DateTime(2100, 1, 1), Frequency = ReportScheduleFrequency.Weekly, RepeatEvery = 1, DateTimeFormat = "en-US",
            });
            Check<WcfScheduledReport>("OnScheduledReportsUpdated", r => r.Id == schedule.Id, "Weekly crib tools");
            Assert.Equal(report.Id, Read(c => new WcfScheduledReportGetter(c).GetByPrimaryKey(schedule.Id)).ReportCustomId);
            var server = mAdmin.LocalFileServerUpdate(new WcfLocalFileServer { ServerPath = "/srv/tool-files", Notes = "Hangar" });
            Check<WcfLocalFileServer>("OnLocalFileServerUpdated", f => f.Id == server.Id, "/srv/tool-files", PendingUpdateTypes.pupLocalFileServer, server.Id);

            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.CustomizationUpdate(new WcfCustomizationUpdate { Customization = new WcfCustomization() })));
            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.NotificationUpdate(new WcfNotificationUpdate { LocationId = 1, StatusTypeId = 2 })));
            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.ReportUpdate(new WcfReport())));
            Assert.Equal(new[] { ValidationErrorTypes.InvalidFormat }, Invalid(a => a.ScheduledReportUpdate(new WcfScheduledReport
            {
                ReportStandardId = ReportTypes.Tools, LocationId = 1, DestEmployeeId = mService.SuperuserId, TimeZoneId = "Nowhere/Else", RepeatEvery = 1,
            })));
            Assert.Equal(new[] { ValidationErrorTypes.Required }, Invalid(a => a.LocalFileServerUpdate(new WcfLocalFileServer { Notes = "no path" })));
        }

        [Fact]
        public void MailSettingsAreSavedAndAnAdminsMailGoesOutThroughThem()
        {
            using (var smtp = new SmtpSink())
            {
                var parameters = new WcfServiceParameters
                {
                    SmtpParams = new SmtpParameters { HostName = "127.0.0.1", HostPort = smtp.Port, FromAddress = "tools@example.com", FromName = "Tool service" },
                    DeviceBanner = "Hangar 7",
                };
                mAdmin.ParametersUpdate(parameters, null);
                Check<WcfServiceParameters>("OnParametersUpdated", p => p.DeviceBanner == "Hangar 7", "banner=Hangar 7", PendingUpdateTypes.ServiceParameters, 0);
                var stored = Read(c => new ServiceParametersDb(c).GetServiceParameters());
                Assert.Equal(("127.0.0.1", smtp.Port, "Hangar 7"), (stored.SmtpParams.HostName, stored.SmtpParams.HostPort, stored.DeviceBanner));

                mAdmin.SendEmail("Crib report", "All tools are back.", new[] { "lead@example.com" });
                var mail = smtp.WaitFor("lead@example.com", TimeSpan.FromSeconds(30));
                Assert.Equal("Crib report", mail?.Subject);
                Assert.Contains("All tools are back.", mail.Text);
            }
            Assert.Equal(new[] { ValidationErrorTypes.InvalidFormat }, Invalid(a => a.ParametersUpdate(new WcfServiceParameters
            {
                SmtpParams = new SmtpParameters { HostName = "127.0.0.1", FromAddress = "not an address" },
            }, null)));
        }
    
        /// <summary>
        /// Asks the connected device, as an admin must: again while the device's channel is busy
        /// sending it pending updates (UnableToSendCallback), on the session without callbacks.
        /// </summary>
        private void AskDevice(Action<IAdminClientService> request)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    request(mService.Checked);
                    return;
                }
                catch (FaultException<CustomFault> e) when (e.Detail.Condition.Condition == ConditionCodes.UnableToSendCallback && i < 240)
                {
                    Thread.Sleep(250);
                }
            }
        }

        [Fact]
        public void ChangesAskedOfADeviceReachTheConnectedDevice()
        {
            var device = mService.ConnectedDevice;
            var tool = mService.AddTool(device);
            var heard = mService.DeviceHeard;
            AskDevice(a => a.ToolChangeUpdate(new List<WcfToolChangeUpdate> { new WcfToolChangeUpdate(tool, new WcfTool(tool) { SerialNumber = "SN-9" }) }, device));
            var change = heard.Await("OnToolChangeUpdate", a => ((List<WcfToolChangeUpdate>)a[0])[0].ToolChange.SerialNumber == "SN-9");
            Assert.Equal((mService.SuperuserId, device), ((int)change[1], ((EventLogInfo)change[2]).DeviceLocationId));
            AskDevice(a => Assert.True(a.ToolInstanceChangeMasterToolUpdate(tool, 1, device)));
            heard.Await("OnToolInstanceMasterUpdate", a => (int)a[0] == tool && (int)a[1] == 1 && (int)a[2] == mService.SuperuserId);
            AskDevice(a => a.ToolResponsibilityUpdate(new WcfToolResponsibilityUpdate { ToolId = tool, EmployeeId = mService.SuperuserId }, device));
            heard.Await<WcfToolResponsibilityUpdate>("OnToolResponsibilityUpdate", u => u.ToolId == tool);
            AskDevice(a => a.PocketChangeUpdate(new WcfPocket { ID = 5, DeviceLocationID = device, Drawer = 2 }, device));
            heard.Await<WcfPocket>("OnPocketChangeUpdate", p => p.ID == 5 && p.Drawer == 2);

            var offline = Fault(() => mService.Checked.ToolResponsibilityUpdate(new WcfToolResponsibilityUpdate { ToolId = tool }, mService.OfflineDevice));
            Assert.Equal(ConditionCodes.EndPointDeviceNotConnected, offline.Condition.Condition);
        }

        [Fact]
        public void TrackingBagsAndPersonalToolsAreSavedAndLogged()
        {
            var bag = mAdmin.TrackingBagUpdate("BAG-0042", false);
            Assert.Equal("BAG-0042", Read(c => new WcfTrackingBagGetter(c).GetByPrimaryKey(bag)).Tag);
            var personal = mAdmin.PersonalToolUpdate(new List<WcfPersonalTool> { new WcfPersonalTool { OwnerId = mService.SuperuserId, Description = "Own multimeter", Statuses = new ToolStatuses[0] } }, false)[0];
            Logged("Own multimeter");
            Assert.Equal("Own multimeter", mAdmin.GetPersonalTool(personal.Id).Description);
            mAdmin.PersonalToolUpdate(new List<WcfPersonalTool> { personal }, true);
            Assert.Null(Read(c => new WcfPersonalToolGetter(c).GetByPrimaryKey(personal.Id)));
            mAdmin.TrackingBagUpdate("BAG-0042", true);
            Assert.Null(Read(c => new WcfTrackingBagGetter(c).GetByTag("BAG-0042")));
            Assert.NotEmpty(Invalid(a => a.TrackingBagUpdate("", false)));
        }
    }
}
