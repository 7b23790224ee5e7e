/*
 * Exercises the admin update operations end to end. Each test saves catalogue entries, people,
 * locations, tool records, settings or device changes through mAdmin. It hands each result to
 * Check with a predicate on the payload, a text and, in most cases, a PendingUpdateTypes value and
 * key, then reads the row back through a getter to confirm the stored fields. Every test ends by
 * sending bad inputs through Refused with the ValidationErrorTypes value the call must fail with.
 * Ids created early in a test feed later calls, so the order of steps within a test matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BackEnd.Tests.Background;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.Reports;
using Xunit;
using static ToolControlSystem.Enums.PendingUpdateTypes;
using static ToolControlSystem.Enums.ValidationErrorTypes;

namespace BackEnd.Tests.Admin;
public partial class AdminTests
{
    /// <summary>
    /// Covers units, maintenance types, status types, audit types, certifications and shifts. The
    /// audit type links the maintenance type and status type saved above it, so those two must be
    /// created first.
    /// </summary>
    [Fact]
    public void CatalogEntriesAreSavedCalledBackAndQueued()
    {
        var unit = mAdmin.UnitUpdate(new WcfUnit { CustomText = Text("Newton metre"), AllowDecimals = true });
        Check<WcfUnit>(u => u.Id == unit.Id, "Newton metre", kUnit, unit.Id);
        // AllowDecimals is read back to show that a non-text flag was persisted along with the
        // name.
        Assert.True(Read(c => new WcfUnitGetter(c).GetByPrimaryKey(unit.Id)).AllowDecimals);
        var maintenance = mAdmin.MaintenanceTypeUpdate(new WcfMaintenanceType { CustomText = Text("Recalibrate") });
        Check<WcfMaintenanceType>(m => m.Id == maintenance.Id, "Recalibrate", MaintenanceType, maintenance.Id);
        var status = mAdmin.StatusTypeUpdate(new WcfStatusType { NameText = Text("Quarantined"), AbbrevText = Text("QRT"), Background = "#FF0000" });
        Check<WcfStatusType>(s => s.Id == status.Id, "Quarantined", StatusType, status.Id);
        // The abbreviation is stored as localized text and is compared through its en member.
        Assert.Equal("QRT", Read(c => new WcfStatusTypeGetter(c).GetByPrimaryKey(status.Id)).AbbrevText.en);
        // Only the AuditType of the returned wrapper is kept. Check is typed on the wrapper, so
        // its predicate reaches the id through a.AuditType. Location 1 serves as an existing
        // location here and in the later tests.
        var audit = mAdmin.AuditTypeUpdate(new WcfAuditTypeUpdate { AuditType = new WcfAuditType { Name = "Yearly audit" }, Locations = new[] { 1 },
            MaintenanceTypes = new[] { maintenance.Id }, StatusTypes = new[] { status.Id } }).AuditType;
        Check<WcfAuditTypeUpdate>(a => a.AuditType.Id == audit.Id, "Yearly audit", AuditType, audit.Id);
        Assert.Equal("Yearly audit", Read(c => new WcfAuditTypeGetter(c).GetByPrimaryKey(audit.Id)).Name);
        var certification = mAdmin.CertificationUpdate(new WcfCertification { Name = "Torque licence" });
        Check<WcfCertification>(x => x.Id == certification.Id, "Torque licence", Certification, certification.Id);
        var shift = mAdmin.ShiftUpdate(new WcfShift { Name = "Night shift" });
        Check<WcfShift>(x => x.Id == shift.Id, "Night shift", Shift, shift.Id);
        Assert.Equal("Night shift", Read(c => new WcfShiftGetter(c).GetByPrimaryKey(shift.Id)).Name);

        // A custom text of only a space counts as missing, just like the absent names in the next
        // three calls; all four expect Required.
        Refused(Required, a => a.UnitUpdate(new WcfUnit { CustomText = Text(" ") }));
        Refused(Required, a => a.ShiftUpdate(new WcfShift()));
        Refused(Required, a => a.CertificationUpdate(new WcfCertification()));
        Refused(Required, a => a.MaintenanceTypeUpdate(new WcfMaintenanceType()));
        // Status type 999 is expected not to exist, so the link fails with NotApplicable rather
        // than Required.
        Refused(NotApplicable, a => a.AuditTypeUpdate(new WcfAuditTypeUpdate { AuditType = new WcfAuditType { Name = "Lost" }, StatusTypes = new[] { 999 } }));
        // Takes the lowest id among status types flagged Protected, so the test needs at least one
        // such row in the database; renaming it must be refused.
        var builtIn = Convert.ToInt32(mService.Scalar("SELECT MIN(ID) FROM StatusTypes WHERE Protected = 1"));
        Refused(NotApplicable, a => a.StatusTypeUpdate(new WcfStatusType { Id = builtIn, NameText = Text("Renamed") }));
    }

    /// <summary>
    /// Covers profiles, profile grants, groups, employees and API tokens, each built on the one
    /// before. The employee joins the group, and the group refers to the profile.
    /// </summary>
    [Fact]
    public void PeopleAreSavedCalledBackAndQueuedAndATokenIsIssued()
    {
        // The raw StatusSetBase value is cast to Permissions, so it is saved beside an ordinary
        // permission; the predicate checks that it reached the payload.
        var setStatus = (Permissions)ProfilePermissions.StatusSetBase;
        var profile = mAdmin.ProfileUpdate(new WcfProfile { Name = "Crib keeper", Permissions = new[] { new WcfPermission(Permissions.CreateCompleteToolSessions, true), new WcfPermission(setStatus, true) } });
        Check<WcfProfile>(p => p.Id == profile.Id && p.Permissions.Any(x => x.Task == setStatus), "Crib keeper", PendingUpdateTypes.Profile, profile.Id);
        Assert.True(Read(c => new WcfProfileGetter(c).GetByPrimaryKey(profile.Id)).Permissions.Single(p => p.Task == setStatus).Allowed);
        // The profile is granted itself as target, which the read-back below expects as the only
        // grant.
        mAdmin.ProfilesGrantingUpdate(new WcfProfilesGrantingUpdate { ProfileId = profile.Id, ProfilesGranted = new[] { new WcfProfileGranted { TargetProfileId = profile.Id } } });
        // The expected text wraps the profile id: for id 12 it is "grants [12]".
        Check<WcfProfilesGrantingUpdate>(g => g.ProfileId == profile.Id, $"grants [{profile.Id}]", ProfilesGranting, profile.Id);
        Assert.Equal(profile.Id, Read(c => new ProfilesGrantingDb(c).GetProfilesGrantingForId(profile.Id)).Single().TargetProfileId);

        // The relation ties location 1 to the new profile, and the group's home location is also
        // 1.
        var group = mAdmin.GroupUpdate(new WcfGroupUpdate { Group = new WcfGroup { Name = "Crib team", HomeLocationId = 1 },
            LocationProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { TargetID = 1, ProfileID = profile.Id } } }).Group;
        Check<WcfGroupUpdate>(g => g.Group.Id == group.Id, "Crib team", kGroup, group.Id);
        // EmployeeUpdates takes and returns a list, and only the first entry's Employee is kept.
        // PwHash carries the password the login below uses.
        var ada = mAdmin.EmployeeUpdates(new List<WcfEmployeeUpdate> { new WcfEmployeeUpdate { Employee = new WcfEmployee { FirstName = "Ada", LastName = "Lovelace", UserName = "ada",
            HomeLocationId = 1 }, EmployeeAccess = new WcfEmployeeAccess { PwHash = "first-pw", ForcePwChange = true }, Groups = new List<int> { group.Id } } })[0].Employee;
        Check<WcfEmployeeUpdate>(e => e.Employee.Id == ada.Id, "Ada Lovelace", kEmployee, ada.Id);
        // Membership is read back from the group side: its Employees must hold exactly Ada's id.
        Assert.Equal(new[] { ada.Id }, Read(c => new WcfGroupUpdateGetter(c).GetByPrimaryKey(group.Id)).Employees);
        // For this account, saved with ForcePwChange set, the login is expected to return
        // SuccessRenewalPeriodExpired rather than plain success.
        Assert.Equal(AuthenticationResult.SuccessRenewalPeriodExpired, Own(mService.Plain()).AdminLogIn("ada", "first-pw", null));

        // Token times are Unix seconds. The token starts now and its last argument ends it one
        // hour later: for now = 1000 that is 4600, the Expires compared below.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        mAdmin.EmployeeTokenUpdate(new WcfEmployeeToken(ada.Id, now, now, now + 3600));
        Logged($"API token of employee {ada.Id}");
        // The lookup passes zero times. The returned string is parsed by JwtManager, and its
        // validity, employee id and expiry must match what was stored.
        var token = new JwtManager(mAdmin.GetEmployeeToken(new WcfEmployeeToken(ada.Id, 0, 0, 0)));
        Assert.Equal((true, ada.Id, now + 3600), (token.IsValid, token.EmployeeId.Value, token.WcfToken.Expires));

        Refused(Required, a => a.GroupUpdate(new WcfGroupUpdate { Group = new WcfGroup { Name = "", HomeLocationId = 1 } }));
        // A refused update undoes the ones before it in the same list.
        Refused(NotApplicable, a => a.EmployeeUpdates(new List<WcfEmployeeUpdate> { new WcfEmployeeUpdate { Employee = new WcfEmployee { LastName = "Undone", HomeLocationId = 1 } },
            new WcfEmployeeUpdate { Employee = new WcfEmployee { LastName = "Nowhere", HomeLocationId = 999 } } }));
        // Confirms the rollback: no "Undone" row exists, even though that entry on its own was
        // valid.
        Assert.Equal(0, Convert.ToInt32(mService.Scalar("SELECT COUNT(*) FROM Employees WHERE LastName = 'Undone'")));
        // Saving a second profile named "Crib keeper" must give Conflict.
        Refused(Conflict, a => a.ProfileUpdate(new WcfProfile { Name = "Crib keeper" }));
        // ProfileId is left at 0 and the grant list is empty; the call expects Required.
        Refused(Required, a => a.ProfilesGrantingUpdate(new WcfProfilesGrantingUpdate { ProfilesGranted = new WcfProfileGranted[0] }));
        // Here the third time (now + 7200) lies after the last one (now + 3600), a combination
        // expected to fail with OutOfRange.
        Refused(OutOfRange, a => a.EmployeeTokenUpdate(new WcfEmployeeToken(ada.Id, now, now + 7200, now + 3600)));
    }

    /// <summary>
    /// Covers generics, templates and locations, then deactivates a device location holding a tool
    /// and a department without one.
    /// </summary>
    [Fact]
    public void LocationsAreSavedCalledBackAndQueuedAndADeactivatedDeviceLeavesItsToolsForScrap()
    {
        // Id 0 asks for a new generic; the id that comes back is used from then on.
        var generic = mAdmin.LocationGenericUpdate(new WcfLocationGeneric(0, "Wing assembly", LocationGenericTypes.Process));
        Check<WcfLocationGeneric>(g => g.Id == generic.Id, "Wing assembly", pupLocationConfig, generic.Id);
        var template = mAdmin.TemplateUpdate(new WcfTemplateUpdate { Name = "Hangar bay", Generics = new[] { new WcfTemplateGenericJunction(generic.Id, true) } });
        Check<WcfTemplateUpdate>(t => t.Id == template.Id, "Hangar bay", LocationTemplate, template.Id);
        // ParentId 1 places the hangar under location 1, and its template id is read back below.
        var hangar = mAdmin.LocationUpdate(new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Area) { Name = "Hangar 7", TemplateId = template.Id }, ParentId = 1 }).Location;
        Check<WcfLocationUpdate>(l => l.Location.Id == hangar.Id, "Hangar 7", Location, hangar.Id);
        Assert.Equal(template.Id, Read(c => new WcfLocationGetter(c).GetByPrimaryKey(hangar.Id)).TemplateId);
        // The template must hold exactly one generic junction, the one saved above.
        Assert.Equal(generic.Id, Read(c => new LocationTemplateDb(c, true).GetById(template.Id)).Generics.Single().GenericId);

        // Join returns an id that is used as a location id below, and a tool is added there.
        var box = mService.Join("T24CA003");
        var boxTool = mService.AddTool(box);
        var location = Read(c => new WcfLocationGetter(c).GetByPrimaryKey(box));
        // The full stored location is read and sent back with Deactivated set, so its other fields
        // keep their stored values.
        location.Deactivated = true;
        mAdmin.LocationUpdate(new WcfLocationUpdate { Location = location, ParentId = 1 });
        Check<WcfLocationUpdate>(l => l.Location.Id == box && l.Location.Deactivated, "T24CA003");
        // After deactivation the tool's DeviceLocationID is 1, no longer the box.
        Assert.Equal(1, Read(c => new WcfToolGetter(c).GetByPrimaryKey(boxTool)).DeviceLocationID);
        // Scrapping at the organisation location returns one entry whose tool is deactivated; the
        // read-back confirms the same in the database.
        Assert.True(Assert.Single(mAdmin.ToolScrapAtOrgLoc(new List<int> { boxTool })).Tool.Deactivated);
        Assert.True(Read(c => new WcfToolGetter(c).GetByPrimaryKey(boxTool)).Deactivated);
        // A new department without tools is deactivated the same way, covering the case with
        // nothing to move.
        var department = mAdmin.LocationUpdate(new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Department) { Name = "Paint shop" }, ParentId = 1 }).Location;
        department.Deactivated = true;
        mAdmin.LocationUpdate(new WcfLocationUpdate { Location = department, ParentId = 1 });
        Check<WcfLocationUpdate>(l => l.Location.Id == department.Id && l.Location.Deactivated, "Paint shop");
        Assert.True(Read(c => new WcfLocationGetter(c).GetByPrimaryKey(department.Id)).Deactivated);

        // Looks up the tool of the connected device itself; scrapping it must give ToolControlled.
        var connectedTool = Read(c => new WcfDeviceGetter(c).GetByInventoryLocationId(mService.ConnectedDevice)).ToolId.Value;
        Refused(ToolControlled, a => a.ToolScrapAtOrgLoc(new List<int> { connectedTool }));
        Refused(Required, a => a.LocationGenericUpdate(new WcfLocationGeneric(0, " ", LocationGenericTypes.Kit)));
        // Generic 999 does not exist, and the template referring to it expects StaleUpdate.
        Refused(StaleUpdate, a => a.TemplateUpdate(new WcfTemplateUpdate { Name = "Ghost", Generics = new[] { new WcfTemplateGenericJunction(999, false) } }));
        // With no ParentId set, the new area is refused with NotApplicable.
        Refused(NotApplicable, a => a.LocationUpdate(new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Area) { Name = "Orphan" } }));
    }

    /// <summary>
    /// Covers user-defined fields, master tools with field values, default tools and verifications
    /// that refer to the master tool.
    /// </summary>
    [Fact]
    public void ToolCatalogIsSavedCalledBackAndQueued()
    {
        var unit = mAdmin.UnitUpdate(new WcfUnit { CustomText = Text("Piece") });
        // The field targets master tools, and its ID becomes the key of the value dictionary
        // below.
        var field = mAdmin.UserDefinedFieldUpdates(new List<WcfUserDefinedField> { new WcfUserDefinedField { Title = "Supplier", TargetTable = UserDefinedFieldTargets.MasterTool } })[0];
        Check<WcfUserDefinedField>(f => f.ID == field.ID, "Supplier", kUserDefinedField, field.ID);
        // Id 0 asks for a new master tool. Its field values map field id to text, and the new
        // MasterToolId comes back in the first list entry.
        var master = mAdmin.MasterToolsUpdate(new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate(0) { MasterTool = new WcfMasterTool { PartNumber = "PN-4711",
            Description = "Torque wrench", IssueUnit = unit.Id }, UserDefinedFieldValues = new Dictionary<int, string> { { field.ID, "ACME" } } } })[0].MasterToolId;
        // Check is typed on the whole list, and the expected text is the part number.
        Check<List<WcfMasterToolUpdate>>(l => l[0].MasterToolId == master, "PN-4711");
        // The getter and MasterToolDb both take the mediator's field cache, which they are given
        // to read the field values.
        var udfs = mService.Mediator.UserDefinedFieldCache;
        Assert.Equal("Torque wrench", Read(c => new WcfMasterToolGetter(c, udfs).GetByPrimaryKey(master)).Description);
        Assert.Equal("ACME", Read(c => new MasterToolDb(c, true, udfs).GetUserDefinedFieldValues(master))[field.ID]);

        // The expected text ends with the new id: for id 3 it is "Default tool 3".
        var defaultTool = mAdmin.DefaultToolsUpdate(new List<WcfDefaultTool> { new WcfDefaultTool(0, "PN-4711", "Torque wrench", master, IssueBehavior.Durable) })[0];
        Check<List<WcfDefaultTool>>(l => l[0].Id == defaultTool.Id, "Default tool " + defaultTool.Id);
        Assert.Equal(master, Read(c => new WcfDefaultToolGetter(c).GetByPrimaryKey(defaultTool.Id)).MasterIdDefault);
        var verification = mAdmin.VerificationUpdate(new WcfVerificationUpdate { Verification = new WcfVerification { Name = "Check torque", CustomText = Text("Check it") },
            MasterToolIdsForIssue = new[] { master } }).Verification;
        Check<WcfVerificationUpdate>(v => v.Verification.Id == verification.Id, "Check torque", kVerification, verification.Id);
        Assert.Equal("Check torque", Read(c => new WcfVerificationGetter(c).GetByPrimaryKey(verification.Id)).Name);

        Refused(Required, a => a.MasterToolsUpdate(new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate(0) }));
        // A second default tool with the part number "PN-4711" must give Conflict.
        Refused(Conflict, a => a.DefaultToolsUpdate(new List<WcfDefaultTool> { new WcfDefaultTool(0, "PN-4711", "Again", master, IssueBehavior.Durable) }));
        Refused(Required, a => a.UserDefinedFieldUpdates(new List<WcfUserDefinedField> { new WcfUserDefinedField { Title = "" } }));
        // The return list names master tool 999, which is expected not to exist.
        Refused(NotApplicable, a => a.VerificationUpdate(new WcfVerificationUpdate { Verification = new WcfVerification { Name = "Lost" }, MasterToolIdsForReturn = new[] { 999 } }));
    }

    /// <summary>
    /// Covers customizations, notifications, reports, scheduled reports and file servers.
    /// </summary>
    [Fact]
    public void SettingsReportsAndNotificationsAreSavedCalledBackAndQueued()
    {
        // The customization is checked through Logged and Pending directly rather than through
        // Check.
        var customization = mAdmin.CustomizationUpdate(new WcfCustomizationUpdate { Customization = new WcfCustomization { Name = "Crib layout", Data = "<layout/>" } }).Customization;
        Logged("Crib layout");
        Assert.True(mService.Pending(Customization, customization.ID));
        Assert.Equal("<layout/>", Read(c => new WcfCustomizationGetter(c).GetByPrimaryKey(customization.ID)).Data);
        // Status type 2 is assumed to exist. The expected text is the prefix "Notification {id}:".
        var notification = mAdmin.NotificationUpdate(new WcfNotificationUpdate { LocationId = 1, StatusTypeId = 2, EmployeeId = mService.SuperuserId });
        Check<WcfNotificationUpdate>(n => n.Id == notification.Id, $"Notification {notification.Id}:");
        Assert.Equal(mService.SuperuserId, Read(c => new NotificationsDb(c, true).GetListOfAll()).Single(n => n.Id == notification.Id).EmployeeId);
        var report = mAdmin.ReportUpdate(new WcfReport { ReportType = ReportTypes.Tools, Data = "<report name='Crib tools'/>" });
        Check<WcfReport>(r => r.Id == report.Id, $"Report {report.Id}:");
        Assert.Equal(report.Data, Read(c => new WcfReportGetter(c).GetByPrimaryKey(report.Id)).Data);
        // The first run is set in 2100, far beyond any run of this test.
        var schedule = mAdmin.ScheduledReportUpdate(new WcfScheduledReport
        {
            Description = "Weekly crib tools", ReportCustomId = report.Id, LocationId = 1, DestEmployeeId = mService.SuperuserId, TimeZoneId = "UTC",
            FirstRunTime = new DateTime(2100, 1, 1), Frequency = ReportScheduleFrequency.Weekly, RepeatEvery = 1, DateTimeFormat = "en-US",
        });
        Check<WcfScheduledReport>(r => r.Id == schedule.Id, "Weekly crib tools");
        Assert.Equal(report.Id, Read(c => new WcfScheduledReportGetter(c).GetByPrimaryKey(schedule.Id)).ReportCustomId);
        var server = mAdmin.LocalFileServerUpdate(new WcfLocalFileServer { ServerPath = "/srv/tool-files", Notes = "Hangar" });
        Check<WcfLocalFileServer>(f => f.Id == server.Id, "/srv/tool-files", pupLocalFileServer, server.Id);

        Refused(Required, a => a.CustomizationUpdate(new WcfCustomizationUpdate { Customization = new WcfCustomization() }));
        // With no EmployeeId, the notification has no recipient and must give Required.
        Refused(Required, a => a.NotificationUpdate(new WcfNotificationUpdate { LocationId = 1, StatusTypeId = 2 }));
        Refused(Required, a => a.ReportUpdate(new WcfReport()));
        // The unknown time zone id "Nowhere/Else" expects InvalidFormat.
        Refused(InvalidFormat, a => a.ScheduledReportUpdate(new WcfScheduledReport { ReportStandardId = ReportTypes.Tools, LocationId = 1, DestEmployeeId = mService.SuperuserId,
            TimeZoneId = "Nowhere/Else", RepeatEvery = 1 }));
        // With no ServerPath set, the file server is refused as Required.
        Refused(Required, a => a.LocalFileServerUpdate(new WcfLocalFileServer { Notes = "no path" }));
    }

    /// <summary>
    /// Saves SMTP settings that point at a local sink, then sends a mail through them.
    /// </summary>
    [Fact]
    public void MailSettingsAreSavedAndAnAdminsMailGoesOutThroughThem()
    {
        // The sink is disposed when the using block ends, before the refusal check that follows
        // it.
        using (var smtp = new SmtpSink())
        {
            // The second argument is null, so no mail password is passed.
            mAdmin.ParametersUpdate(new WcfServiceParameters
            {
                SmtpParams = new SmtpParameters { HostName = "127.0.0.1", HostPort = smtp.Port, FromAddress = "tools@example.com", FromName = "Tool service" },
                DeviceBanner = "Hangar 7",
            }, null);
            // Service parameters have no id of their own, so the pending key is 0; the expected
            // text is "banner=Hangar 7".
            Check<WcfServiceParameters>(p => p.DeviceBanner == "Hangar 7", "banner=Hangar 7", ServiceParameters, 0);
            var stored = Read(c => new ServiceParametersDb(c).GetServiceParameters());
            Assert.Equal(("127.0.0.1", smtp.Port, "Hangar 7"), (stored.SmtpParams.HostName, stored.SmtpParams.HostPort, stored.DeviceBanner));

            mAdmin.SendEmail("Crib report", "All tools are back.", new[] { "lead@example.com" });
            // Waits up to 30 seconds. The ?. lets a missing mail fail on the subject assertion
            // instead of throwing.
            var mail = smtp.WaitFor("lead@example.com", TimeSpan.FromSeconds(30));
            Assert.Equal("Crib report", mail?.Subject);
            Assert.Contains("All tools are back.", mail.Text);
        }
        // A From address that is not an address must give InvalidFormat, whatever the port.
        Refused(InvalidFormat, a => a.ParametersUpdate(new WcfServiceParameters { SmtpParams = new SmtpParameters { HostName = "127.0.0.1", FromAddress = "not an address" } }, null));
    }

    /// <summary>
    /// Each change is asked of the connected device through mService.Checked and is awaited as a
    /// callback on DeviceHeard; the same request aimed at the offline device faults.
    /// </summary>
    [Fact]
    public void ChangesAskedOfADeviceReachTheConnectedDevice()
    {
        var device = mService.ConnectedDevice;
        var tool = mService.AddTool(device);
        // The DeviceHeard object is taken once and awaited after each of the calls below.
        var heard = mService.DeviceHeard;
        mService.Checked.ToolChangeUpdate(new List<WcfToolChangeUpdate> { new WcfToolChangeUpdate(tool, new WcfTool(tool) { SerialNumber = "SN-9" }) }, device);
        // The callback arguments are the change list, the employee id and an EventLogInfo; the
        // last two must name the superuser and the device.
        var change = heard.Await("OnToolChangeUpdate", a => ((List<WcfToolChangeUpdate>)a[0])[0].ToolChange.SerialNumber == "SN-9");
        Assert.Equal((mService.SuperuserId, device), ((int)change[1], ((EventLogInfo)change[2]).DeviceLocationId));
        // Moves the tool to master tool 1; the call returns true on success.
        Assert.True(mService.Checked.ToolInstanceChangeMasterToolUpdate(tool, 1, device));
        heard.Await("OnToolInstanceMasterUpdate", a => (int)a[0] == tool && (int)a[1] == 1 && (int)a[2] == mService.SuperuserId);
        mService.Checked.ToolResponsibilityUpdate(new WcfToolResponsibilityUpdate { ToolId = tool, EmployeeId = mService.SuperuserId }, device);
        heard.Await<WcfToolResponsibilityUpdate>(u => u.ToolId == tool);
        mService.Checked.PocketChangeUpdate(new WcfPocket { ID = 5, DeviceLocationID = device, Drawer = 2 }, device);
        heard.Await("OnPocketChangeUpdate", a => ((WcfPocket)a[0]).ID == 5 && (int)a[1] == mService.SuperuserId);
        // Sent to the offline device, the same kind of request faults with
        // EndPointDeviceNotConnected.
        Assert.Equal(ConditionCodes.EndPointDeviceNotConnected, Fault(() => mService.Checked.ToolResponsibilityUpdate(new WcfToolResponsibilityUpdate { ToolId = tool }, mService.OfflineDevice)));
    }

    /// <summary>
    /// Saves, then removes, a tracking bag and a personal tool.
    /// </summary>
    [Fact]
    public void TrackingBagsAndPersonalToolsAreSavedAndLogged()
    {
        // The second argument false saves the bag; true, used further down, removes it by tag.
        // PersonalToolUpdate follows the same rule.
        var bag = mAdmin.TrackingBagUpdate("BAG-0042", false);
        Assert.Equal("BAG-0042", Read(c => new WcfTrackingBagGetter(c).GetByPrimaryKey(bag)).Tag);
        // Statuses is an empty array; the first returned tool is kept for the lookup and the
        // removal.
        var personal = mAdmin.PersonalToolUpdate(new List<WcfPersonalTool> { new WcfPersonalTool { OwnerId = mService.SuperuserId, Description = "Own multimeter", Statuses = new ToolStatuses[0] } }, false)[0];
        Logged("Own multimeter");
        Assert.Equal("Own multimeter", mAdmin.GetPersonalTool(personal.Id).Description);
        mAdmin.PersonalToolUpdate(new List<WcfPersonalTool> { personal }, true);
        Assert.Null(Read(c => new WcfPersonalToolGetter(c).GetByPrimaryKey(personal.Id)));
        mAdmin.TrackingBagUpdate("BAG-0042", true);
        Assert.Null(Read(c => new WcfTrackingBagGetter(c).GetByTag("BAG-0042")));
        Refused(Required, a => a.TrackingBagUpdate("", false));
        // Owner 999 is expected not to exist, so the save gives NotApplicable.
        Refused(NotApplicable, a => a.PersonalToolUpdate(new List<WcfPersonalTool> { new WcfPersonalTool { OwnerId = 999, Description = "Orphan" } }, false));
    }
}
