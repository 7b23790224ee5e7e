using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Transactions;
using BackEnd.Tests.Database;
using ToolControlDatabase;
using ToolControlOperations;
using ToolControlService;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Admin
{
    /// <summary>
    /// The service as the host runs it, in this process: a Mediator on a database of its own made by
    /// DbUpdater, and a ServiceHost of SystemService with NetTcpBinding(None) endpoints for the admin
    /// contract, the device contract and the file contract (buffered: Mono's net.tcp cannot stream).
    /// Admin is a connected admin client that signed in as the default super user (changing its
    /// first password); Device is a connected device; OfflineDevice is joined but not connected, so
    /// the pending updates queued for devices stay in the database.
    /// </summary>
    public class AdminService : IDisposable
    {
        public const string Version = "9.6.6.0508";
        public const string Password = "S3cret-admin";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "AdminTests-" + Guid.NewGuid().ToString("N"));
        public readonly string DatabaseName = StandIn.NewDatabase("AdminTests");
        public readonly ServicePreferences Preferences;
        public readonly Mediator Mediator;
        public readonly IAdminClientService Admin, Checked;
        public readonly IDeviceService Device;
        public readonly Callbacks AdminHeard = new Callbacks(), DeviceHeard = new Callbacks();
        public readonly (AuthenticationResult Plain, AuthenticationResult Changed) FirstSignIn;
        public readonly int SuperuserId, OfflineDevice, ConnectedDevice;
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        private readonly ServiceHost mHost;
        private readonly int mPort = FreePort(), mFilePort = FreePort();

        public AdminService()
        {
            FileTypesLocator.ProgramDataFolderOverride = Folder; global::Common.Log.Initialize(Folder + "/log");
            new FileTypesLocator(FileTypes.RsaPrivate, true);
            ServiceKeyManager.MakeNewAsymmetricKeys();
            Preferences = new ServicePreferences
            {
                DatabaseServer = StandIn.Server, DatabaseName = DatabaseName, DatabaseUser = "sa", DatabaseUseWindowsAuthentication = false,
                DatabasePassword_V9_0_6_X = KeyManager.EncryptKey(StandIn.SaPassword), ServicePort = mPort, ServiceStreamingPort = mFilePort,
            };
            Mediator = SystemService.mMediator = new Mediator(Preferences, true);
            for (int i = 0; i < 600 && !Mediator.Initialized; i++)
                Thread.Sleep(100);
            Assert.True(Mediator.Initialized);

            mHost = new ServiceHost(typeof(SystemService));
            var tcp = new NetTcpBinding(SecurityMode.None);
            mHost.AddServiceEndpoint(typeof(IAdminClientService), tcp, Address("admin"));
            mHost.AddServiceEndpoint(typeof(IDeviceService), tcp, Address("device"));
            mHost.AddServiceEndpoint(typeof(IFileStreamService), FileBinding(), $"net.tcp://127.0.0.1:{mFilePort}/files");
            Open(mHost);

            Admin = NewAdmin(AdminHeard);
            FirstSignIn = (Admin.AdminLogIn("superuser", "superuser", null), Admin.AdminLogIn("superuser", "superuser", Password));
            SuperuserId = Admin.AdminLogInCheck();
            Checked = SignedIn();

            OfflineDevice = Join("T24CA001");
            ConnectedDevice = Join("T24CA002");
            Device = Open(new DuplexChannelFactory<IDeviceService>(new InstanceContext(DeviceHeard), new NetTcpBinding(SecurityMode.None), Address("device")).CreateChannel());
            Device.Connect("T24CA002", Version);
        }

        private string Address(string path) => $"net.tcp://127.0.0.1:{mPort}/{path}";

        private static NetTcpBinding FileBinding() => new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 67108864 };

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>An admin client that connected (and so receives the admin callbacks).</summary>
        public IAdminClientService NewAdmin(Callbacks heard)
        {
            var client = Open(new DuplexChannelFactory<IAdminClientService>(new InstanceContext(heard), new NetTcpBinding(SecurityMode.None), Address("admin")).CreateChannel());
            client.AdminConnect("admin-test", Version);
            return client;
        }

        /// <summary>
        /// A session of the admin contract without a callback channel, signed in. Mono's duplex
        /// client cannot take a fault reply (it reads it as a callback and the call times out), so
        /// faults are read on this one.
        /// </summary>
        public IAdminClientService SignedIn(string password = Password)
        {
            var client = Open(new ChannelFactory<IAdminClientService>(new NetTcpBinding(SecurityMode.None), Address("admin")).CreateChannel());
            Assert.Equal(AuthenticationResult.Success, client.AdminLogIn("superuser", password, null));
            return client;
        }

        public IFileStreamService Files() => Open(new ChannelFactory<IFileStreamService>(FileBinding(), $"net.tcp://127.0.0.1:{mFilePort}/files").CreateChannel());

        /// <summary>
        /// Opens a host or channel. Mono's WCF leaves an ambient transaction of its own on the thread
        /// that opens one; cleared, so that this thread's own database work is not held in it.
        /// </summary>
        private static T Open<T>(T communication)
        {
            ((ICommunicationObject)communication).Open();
            Transaction.Current = null;
            return communication;
        }

        private int Join(string serialNumber)
        {
            Mediator.ExecuteUpdater(new DeviceServiceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = serialNumber, SoftwareVersion = Version }, ParentLocationId = 1 },
                Mediator.UserDefinedFieldCache), SuperuserId);
            using (var c = Open())
                return Convert.ToInt32(DbRows.Scalar(c, "SELECT InventoryLocationID FROM Devices WHERE SerialNumber = @s", "@s", serialNumber));
        }

        public DbConnection Open()
        {
            var connection = DalFactory.GetDbConnection(Mediator.DbConnectionString);
            connection.Open();
            return connection;
        }

        public object Scalar(string sql, params object[] parameters)
        {
            using (var c = Open())
                return DbRows.Scalar(c, sql, parameters);
        }

        public long LastEventId() => Convert.ToInt64(Scalar("SELECT ISNULL(MAX(ID), 0) FROM EventLog"));

        /// <summary>The offline device has a pending update of the type for the id.</summary>
        public bool Pending(PendingUpdateTypes type, int id) =>
            Convert.ToInt32(Scalar("SELECT COUNT(*) FROM PendingUpdates WHERE LocationId = @l AND UpdateType = @t AND UpdateId = @i", "@l", OfflineDevice, "@t", (int)type, "@i", id)) > 0;

        public void Dispose()
        {
            foreach (var channel in new object[] { Admin, Checked, Device }.OfType<ICommunicationObject>())
                channel.Abort();
            mHost.Abort();
            Mediator.Dispose();
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            //try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// What a client's callback channel received, by operation name.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Callbacks : IDeviceServiceCallback
    {
        private readonly BlockingCollection<(string Name, object[] Args)> mHeard = new BlockingCollection<(string, object[])>();
        private readonly List<(string Name, object[] Args)> mSeen = new List<(string, object[])>();

        private void Add(string name, params object[] args) => mHeard.Add((name, args));

        /// <summary>Waits for a callback of that name whose arguments match, and takes it.</summary>
        public object[] Await(string name, Func<object[], bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                var found = mSeen.FirstOrDefault(s => s.Name == name && match(s.Args));
                if (found.Name != null)
                {
                    mSeen.Remove(found);
                    return found.Args;
                }
                var left = deadline - DateTime.UtcNow;
                (string, object[]) next = default;
                Assert.True(left > TimeSpan.Zero && mHeard.TryTake(out next, left), $"no {name} callback; heard: {string.Join(", ", mSeen.Select(s => s.Name))}");
                mSeen.Add(next);
            }
        }

        public T Await<T>(string name, Func<T, bool> match = null) => (T)Await(name, a => a[0] is T t && (match?.Invoke(t) ?? true))[0];

        public void OnAuditTypeUpdated(WcfAuditTypeUpdate u) => Add(nameof(OnAuditTypeUpdated), u);
        public void OnCertificationUpdated(WcfCertification u) => Add(nameof(OnCertificationUpdated), u);
        public void OnDefaultToolsUpdated(List<WcfDefaultTool> u) => Add(nameof(OnDefaultToolsUpdated), u);
        public void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo u) => Add(nameof(OnDeviceDrawerSyncUpdated), u);
        public void OnDeviceUpdated(WcfDeviceUpdate u) => Add(nameof(OnDeviceUpdated), u);
        public void OnEmployeeUpdated(WcfEmployeeUpdate u) => Add(nameof(OnEmployeeUpdated), u);
        public void OnEventLogsUpdated(WcfEventLog[] u) => Add(nameof(OnEventLogsUpdated), (object)u);
        public void OnFileTransferComplete(WcfFileTransferRequest u) => Add(nameof(OnFileTransferComplete), u);
        public void OnGroupUpdated(WcfGroupUpdate u) => Add(nameof(OnGroupUpdated), u);
        public void OnLocalFileServerUpdated(WcfLocalFileServer u) => Add(nameof(OnLocalFileServerUpdated), u);
        public void OnLocationContactUpdated(WcfIdRelation u) => Add(nameof(OnLocationContactUpdated), u);
        public void OnLocationGenericUpdate(WcfLocationGeneric u) => Add(nameof(OnLocationGenericUpdate), u);
        public void OnLocationTemplateUpdated(WcfTemplateUpdate u) => Add(nameof(OnLocationTemplateUpdated), u);
        public void OnLocationTreeUpdated(WcfLocationClosure[] u) => Add(nameof(OnLocationTreeUpdated), (object)u);
        public void OnLocationUpdated(WcfLocationUpdate u) => Add(nameof(OnLocationUpdated), u);
        public void OnMaintenanceTypeUpdated(WcfMaintenanceType u) => Add(nameof(OnMaintenanceTypeUpdated), u);
        public void OnMasterToolsUpdated(List<WcfMasterToolUpdate> u) => Add(nameof(OnMasterToolsUpdated), u);
        public void OnNotificationsUpdated(WcfNotificationUpdate u) => Add(nameof(OnNotificationsUpdated), u);
        public void OnParametersUpdated(WcfServiceParameters u) => Add(nameof(OnParametersUpdated), u);
        public void OnPocketUpdated(WcfPocket u) => Add(nameof(OnPocketUpdated), u);
        public void OnProfileUpdated(WcfProfile u) => Add(nameof(OnProfileUpdated), u);
        public void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate u) => Add(nameof(OnProfilesGrantingUpdated), u);
        public void OnReportUpdated(WcfReport u) => Add(nameof(OnReportUpdated), u);
        public void OnScheduledReportsUpdated(WcfScheduledReport u) => Add(nameof(OnScheduledReportsUpdated), u);
        public void OnShiftUpdated(WcfShift u) => Add(nameof(OnShiftUpdated), u);
        public void OnStatusTypeUpdated(WcfStatusType u) => Add(nameof(OnStatusTypeUpdated), u);
        public void OnToolResponsibilityUpdateComplete(int toolId, int deviceLocationId) => Add(nameof(OnToolResponsibilityUpdateComplete), toolId, deviceLocationId);
        public void OnToolUpdated(WcfToolUpdate u) => Add(nameof(OnToolUpdated), u);
        public void OnUnitUpdated(WcfUnit u) => Add(nameof(OnUnitUpdated), u);
        public void OnUserDefinedFieldUpdated(WcfUserDefinedField u) => Add(nameof(OnUserDefinedFieldUpdated), u);
        public void OnVerificationUpdated(WcfVerificationUpdate u) => Add(nameof(OnVerificationUpdated), u);
        public void OnCustomizationUpdated(WcfCustomizationUpdate u) => Add(nameof(OnCustomizationUpdated), u);
        public void OnFileTransferRequest(WcfFileTransferRequest u) => Add(nameof(OnFileTransferRequest), u);
        public void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId) =>
            Add(nameof(OnIssuedToolChangeUpdate), toolId, employeeId, locationId, respEmpId);
        public void OnPocketChangeUpdate(WcfPocket u, int respEmpId) => Add(nameof(OnPocketChangeUpdate), u, respEmpId);
        public void OnSeatAttendantLoginRequest(int respEmpId) => Add(nameof(OnSeatAttendantLoginRequest), respEmpId);
        public void OnSeatAttendantLogoutRequest(int respEmpId) => Add(nameof(OnSeatAttendantLogoutRequest), respEmpId);
        public void OnSeatSessionStartRequest(EventLogInfo info, int sessionEmpId) => Add(nameof(OnSeatSessionStartRequest), info, sessionEmpId);
        public void OnSeatSessionCompleteRequest(EventLogInfo info, int sessionEmpId) => Add(nameof(OnSeatSessionCompleteRequest), info, sessionEmpId);
        public void OnToolChangeUpdate(List<WcfToolChangeUpdate> u, int respEmpId, EventLogInfo info) => Add(nameof(OnToolChangeUpdate), u, respEmpId, info);
        public void OnToolInstanceMasterUpdate(int toolId, int newMasterToolId, int respEmpId) => Add(nameof(OnToolInstanceMasterUpdate), toolId, newMasterToolId, respEmpId);
        public void OnToolQuantityMonitorUpdated(WcfToolQuantityMonitor u) => Add(nameof(OnToolQuantityMonitorUpdated), u);
        public void OnToolResponsibilityUpdate(WcfToolResponsibilityUpdate u, int respEmpId) => Add(nameof(OnToolResponsibilityUpdate), u, respEmpId);
    }
}
