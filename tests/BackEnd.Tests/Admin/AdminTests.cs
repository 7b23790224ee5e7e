/*
 * Drives the admin contract end to end against the shared AdminService fixture: sign-in and
 * password renewal, connection, service, session and ROI info, and recovery of the callback
 * channel manager after a failed send. Each test builds its own connected, signed-in admin, and
 * every channel it opens goes through Own so that Dispose aborts it. The helpers check the effects
 * of a change: the callback to this admin, the event-log entry, and the offline device's queued
 * update. Faults are read from the fixture's Checked session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;
using ToolControlService.CallbackManagement;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Admin;
/// <summary>
/// What an admin client does through SystemService over net.tcp. Each test runs as an admin
/// client of its own, connected (so it is called back) and signed in.
/// </summary>
[Collection("Static state")]
public partial class AdminTests : IClassFixture<AdminService>, IDisposable
{
    /// <summary>
    /// One instance is shared by every test in the class through IClassFixture, so rows written by
    /// one test stay in the database for the others.
    /// </summary>
    private readonly AdminService mService;
    /// <summary>
    /// Records this test's admin callbacks. Check and Logged take matched calls out of it, so each
    /// expected callback is used once.
    /// </summary>
    private readonly Callbacks mHeard = new Callbacks();
    private readonly IAdminClientService mAdmin;
    private readonly List<ICommunicationObject> mOpened = new List<ICommunicationObject>();

    public AdminTests(AdminService service)
    {
        mService = service;
        mAdmin = Own(service.NewAdmin(mHeard));
        // Signs in with the renewed password, because the fixture's first sign-in already replaced
        // the default one.
        Assert.Equal(AuthenticationResult.Success, mAdmin.AdminLogIn("superuser", AdminService.Password, null));
    }

    /// <summary>A session of the test's own, aborted when the test ends.</summary>
    private T Own<T>(T channel)
    {
        // The cast throws for anything that is not an ICommunicationObject; WCF channel proxies
        // implement it.
        mOpened.Add((ICommunicationObject)channel);
        return channel;
    }

    /// <summary>
    /// Abort rather than Close, so a faulted channel ends without throwing.
    /// </summary>
    public void Dispose() => mOpened.ForEach(c => c.Abort());

    private static WcfCustomText Text(string en) => new WcfCustomText { en = en };

    /// <summary>
    /// Returns the condition code of the CustomFault; the assertion fails if the call throws
    /// nothing or throws any other type.
    /// </summary>
    private static ConditionCodes Fault(Action call) => Assert.Throws<FaultException<CustomFault>>(call).Detail.Condition.Condition;

    private T Read<T>(Func<DbConnection, T> read)
    {
        using (var c = mService.Open())
            return read(c);
    }

    /// <summary>
    /// The connected admin was called back with the change (a T that matches), it was logged
    /// and the offline device has it queued (when a pending type is given).
    /// </summary>
    private void Check<T>(Func<T, bool> match, string logged, PendingUpdateTypes? pending = null, int id = 0)
    {
        // Waits for the typed callback first and then for the log entries, each within
        // Callbacks.Await's deadline.
        mHeard.Await(match);
        Logged(logged);
        // With no pending type this passes; otherwise the offline device must have the update
        // queued for id.
        Assert.True(pending == null || mService.Pending(pending.Value, id), $"{pending} {id} not queued");
    }

    /// <summary>The event log holds an entry with the text, and connected admins were sent it.</summary>
    private void Logged(string text)
    {
        // Data can be null; comparing the null-safe Contains with true skips those entries.
        mHeard.Await<WcfEventLog[]>(logs => logs.Any(l => l.Data?.Contains(text) == true));
        // The text is wrapped in % for LIKE, so any entry containing it counts.
        Assert.NotEqual(0, Convert.ToInt32(mService.Scalar("SELECT COUNT(*) FROM EventLog WHERE Data LIKE @d", "@d", "%" + text + "%")));
    }

    /// <summary>The update is refused through WCF with a validation error of the type.</summary>
    private void Refused(ValidationErrorTypes type, Action<IAdminClientService> update)
    {
        // Uses Checked, the session without a callback channel, where faults can be read.
        var fault = Assert.Throws<FaultException<CustomFault>>(() => update(mService.Checked)).Detail;
        Assert.Equal(ConditionCodes.ValidationFailed, fault.Condition.Condition);
        // An update can fail several validations; only the presence of this type is required.
        Assert.Contains(type, fault.ValidationErrors.Select(e => e.Type));
    }

    [Fact]
    public void SignInRenewsTheFirstPasswordAndChecksNewOnes()
    {
        // The default password with no new one gives SuccessRenewalPeriodExpired, and the same
        // call with the new password gives Success.
        Assert.Equal((AuthenticationResult.SuccessRenewalPeriodExpired, AuthenticationResult.Success), mService.FirstSignIn);
        var admin = Own(mService.SignedIn());
        Assert.Equal(mService.SuperuserId, admin.AdminLogInCheck());
        admin.AdminLogOut();
        Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Fault(() => admin.AdminLogInCheck()));
        // The old default password no longer signs in.
        Assert.Equal(AuthenticationResult.InvalidCredentials, admin.AdminLogIn("superuser", "superuser", null));
        // A too-short new password, or the current one reused, is refused, and neither signs the
        // session in, as the next check shows.
        Assert.Equal(AuthenticationResult.NewPasswordTooShort, admin.AdminLogIn("superuser", AdminService.Password, "abc"));
        Assert.Equal(AuthenticationResult.OldPasswordIsNew, admin.AdminLogIn("superuser", AdminService.Password, AdminService.Password));
        Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Fault(() => admin.AdminLogInCheck()));
        Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("superuser", AdminService.Password, null));
        Assert.Equal(mService.SuperuserId, admin.AdminLogInCheck());
    }

    [Fact]
    public void ConnectionServiceSessionAndRoiInfoAreServed()
    {
        // Calling AdminConnect again on a connected admin returns the connection info.
        var info = mAdmin.AdminConnect("admin-test", AdminService.Version);
        var preferences = mService.Preferences;
        Assert.Equal((AdminService.Version, preferences.ServiceStreamingPort), (info.BasicInfo.SoftwareVersion, info.BasicInfo.StreamingPort));
        Assert.Equal((preferences.DatabaseServer, mService.DatabaseName), (info.DbConnectionInfo.DatabaseServer, info.DbConnectionInfo.DatabaseName));
        var service = mAdmin.GetServiceInfo();
        Assert.Equal((preferences.ServicePort, preferences.ServiceStreamingPort), (service.ServicePort, service.StreamingPort));

        // Session 7 has no files until a log is written at the path that the locator gives for it.
        mService.Device.ReportSession(new WcfSession { SessionID = 7, SerialNumber = "T24CA002" });
        Assert.Empty(mAdmin.GetSessionInfo(mService.ConnectedDevice, 7).FilesAvailable);
        var log = new ToolControlSystem.FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.WcfSessionLog, TypeIndex = 7, SerialNumber = "T24CA002" }, true);
        global::System.IO.File.WriteAllText(log.FullPath, "session 7");
        var session = mAdmin.GetSessionInfo(mService.ConnectedDevice, 7);
        Assert.Equal((7, "T24CA002", FileTypes.WcfSessionLog), (session.SessionID, session.SerialNumber, session.FilesAvailable.Single()));
        // Syncing a pocket with a region creates a ROI whose id comes back in the reply.
        var synced = mService.Device.SyncDeviceDrawer(new WcfDeviceDrawerSyncInfo
        {
            DeviceLocationID = mService.ConnectedDevice, Drawer = 3,
            PocketInfo = new List<WcfPocketSyncData> { new WcfPocketSyncData { Pocket = new WcfPocket(), Roi = new WcfRoi { X = 10, Y = 20, Width = 30, Height = 40 } } },
        }, mService.SuperuserId);
        var roi = mAdmin.GetRoiInfo(synced[0].Roi.ID);
        Assert.Equal((10, 20, 30, 40), (roi.X, roi.Y, roi.Width, roi.Height));
        // A fresh session that never signed in is refused.
        Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Fault(() => Own(mService.Plain()).GetRoiInfo(roi.ID)));
    }

    [Fact]
    public void AnAdminChannelWhoseSendFailedTakesTheNextCallbacks()
    {
        var channel = new AdminChannel();
        var retriever = new AdminCallbackRetriever();
        // The manager wraps a proxy channel whose State is Created until Open is set.
        var manager = new ChannelManager((ICommunicationObject)channel.GetTransparentProxy(), new AdminChannelList(), retriever, false);
        // Sent before the channel is open, the callback fails with CallbackChannelNotOpen.
        manager.AddCallback(new UnitUpdateCallback(new WcfUnit { Id = 1 }));
        var busy = typeof(AdminCallbackRetriever).GetField("mCallbackBusy", BindingFlags.NonPublic | BindingFlags.Instance);
        // The failed send must leave the retriever's private busy flag cleared within ten seconds.
        Assert.True(SpinWait.SpinUntil(() => !(bool)busy.GetValue(retriever), TimeSpan.FromSeconds(10)), "the failed worker stays busy");

        // Once State reports Opened, the next callback reaches the channel; only unit 2 is
        // expected, because unit 1's send failed.
        channel.Open = true;
        manager.AddCallback(new UnitUpdateCallback(new WcfUnit { Id = 2 }));
        Assert.True(channel.Units.TryTake(out var unit, TimeSpan.FromSeconds(10)));
        Assert.Equal(2, unit.Id);
    }

    /// <summary>An admin's callback channel, taking unit updates once it is open.</summary>
    private class AdminChannel : RealProxy, IRemotingTypeInfo
    {
        public volatile bool Open;
        public readonly BlockingCollection<WcfUnit> Units = new BlockingCollection<WcfUnit>();

        /// <summary>
        /// Proxies ICommunicationObject; CanCastTo lets the transparent proxy be cast to any
        /// interface as well, so it can also serve as the callback contract.
        /// </summary>
        public AdminChannel() : base(typeof(ICommunicationObject))
        {
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type type, object o) => type.IsInterface;

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            // Only OnUnitUpdated is recorded, and its first argument is the unit.
            if (call.MethodName == nameof(IAdminClientServiceCallback.OnUnitUpdated))
                Units.Add((WcfUnit)call.Args[0]);
            // get_State answers from Open; every other call returns null.
            var result = call.MethodName == "get_State" ? (object)(Open ? CommunicationState.Opened : CommunicationState.Created) : null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
