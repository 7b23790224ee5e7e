using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using System.Xml;
using BackEnd.Tests.Database;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.TableFillers;
using ToolControlOperations;
using ToolControlService;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Device
{
    /// <summary>
    /// SystemService hosted in-process on a free 127.0.0.1 port (NetTcpBinding without security),
    /// its Mediator on a database of its own on the SQL Server stand-in, and an employee (badge
    /// B-1, user "attendant") with the Administrator profile at the root location.
    /// </summary>
    public sealed class DeviceServiceFixture : IDisposable
    {
        public const string Badge = "B-1", UserName = "attendant", Password = "secret1";
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "DeviceService_" + Guid.NewGuid().ToString("N"));
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        private readonly ServiceHost mHost;

        public DeviceServiceFixture()
        {
            FileTypesLocator.ProgramDataFolderOverride = mFolder;
            global::Common.Log.Initialize(Path.Combine(mFolder, "Logs"));
            ServiceKeyManager.MakeNewAsymmetricKeys();
            var preferences = new ServicePreferences
            {
                DatabaseServer = StandIn.Server, DatabaseName = StandIn.NewDatabase("DeviceService"), DatabaseUser = "sa",
                DatabaseUseWindowsAuthentication = false, DatabasePassword_V9_0_6_X = KeyManager.EncryptKey(StandIn.SaPassword),
            };
            Mediator = SystemService.mMediator = new Mediator(preferences, true);
            for (int i = 0; i < 600 && !Mediator.Initialized; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Mediator.Initialized);

            using (var c = Open())
            {
                var admin = new WcfProfileGetter(c).FilterByActive().Single(p => p.Name == ProfilesTableFiller.AdministratorName).Id;
                var update = new WcfEmployeeUpdate
                {
                    Employee = new WcfEmployee { Id = -1, CustomerId = "E-1", UserName = UserName, FirstName = "Ann", LastName = "Attendant", Badge = Badge, HomeLocationId = 1 },
                    EmployeeAccess = new WcfEmployeeAccess { PwHash = Password, ForcePwChange = false },
                    LocationProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { TargetID = 1, ProfileID = admin } },
                };
                Mediator.ExecuteUpdater(new EmployeeServiceUpdater(update), -1);
                EmployeeId = update.Employee.Id;
                var unit = new WcfUnit { Id = -1, CustomText = new WcfCustomText { en = "Each" } };
                Mediator.ExecuteUpdater(new UnitServiceUpdater(unit), EmployeeId);
                UnitId = unit.Id;
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = $"net.tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/ToolControlService";
            listener.Stop();
            mHost = NewHost();
            mHost.AddServiceEndpoint(typeof(IDeviceService), Binding(), Address);
            mHost.Open();
            EndLeftTransaction();
        }

        public Mediator Mediator { get; }
        public string Address { get; }
        public int EmployeeId { get; }
        public int UnitId { get; }

        /// <summary>
        /// Under Mono, opening a NetTcpBinding listener or channel factory (its transaction flow
        /// element) leaves a transaction of its own current on the opening thread, which database
        /// work on that thread would join and never commit.
        /// </summary>
        public static void EndLeftTransaction() => global::System.Transactions.Transaction.Current = null;

        /// <summary>
        /// A host of SystemService. Mono's dispatcher stops accepting sessions while as many are open
        /// as the smaller of its call and session throttles (10 by default), and a session whose
        /// client went away before it opened stays counted, so the tests' many short sessions are
        /// allowed as many as .NET allows sessions.
        /// </summary>
        public static ServiceHost NewHost()
        {
            var host = new ServiceHost(typeof(SystemService));
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentCalls = 100 * Environment.ProcessorCount, MaxConcurrentSessions = 100 * Environment.ProcessorCount });
            return host;
        }

        /// <summary>
        /// net.tcp without security, as the tests' hosts and clients use it, with text encoding: the
        /// binary encoder of Mono's listener keeps one dictionary session for all its channels, so
        /// two sessions sent to at once can garble each other's messages (a reply is then lost).
        /// </summary>
        public static Binding Binding(long maxReceivedMessageSize = 2097152)
        {
            var text = new TextMessageEncodingBindingElement();
            XmlDictionaryReaderQuotas.Max.CopyTo(text.ReaderQuotas);
            return new CustomBinding(text, new TcpTransportBindingElement { MaxReceivedMessageSize = maxReceivedMessageSize });
        }

        /// <summary>
        /// A client channel that create makes, opened. Mono's net.tcp listener now and then loses a
        /// connection it has accepted, and the client's open, which has no timeout of its own under
        /// Mono, then waits for good; so an open that takes over 20 s is aborted and made again.
        /// </summary>
        public static T Connect<T>(Func<T> create)
        {
            for (int attempt = 1; ; attempt++)
            {
                var channel = (ICommunicationObject)create();
                int state = 0;
                using (new Timer(_ => { if (Interlocked.CompareExchange(ref state, 2, 0) == 0) channel.Abort(); }, null, 20000, Timeout.Infinite))
                {
                    try
                    {
                        channel.Open();
                    }
                    catch (Exception) when (Volatile.Read(ref state) == 2)
                    {
                    }
                }
                EndLeftTransaction();
                if (Interlocked.CompareExchange(ref state, 1, 0) == 0)
                {
                    return (T)channel;
                }
                Assert.True(attempt < 5, "five opens in a row were lost");
            }
        }

        public DbConnection Open()
        {
            var c = DalFactory.GetDbConnection(Mediator.DbConnectionString);
            c.Open();
            return c;
        }

        /// <summary>A device added as an admin adds it (joining needs a licence); its location id.</summary>
        public int AddDevice(string serialNumber)
        {
            Mediator.ExecuteUpdater(new DeviceServiceUpdater(new WcfDeviceUpdate
            {
                Device = new WcfDevice { SerialNumber = serialNumber, SoftwareVersion = "9.6.6.0508" },
                ParentLocationId = 1,
            }, Mediator.UserDefinedFieldCache), EmployeeId);
            using (var c = Open())
            {
                return new WcfDeviceGetter(c).GetByPrimaryKey(serialNumber).InventoryLocationId;
            }
        }

        public int Count(string sql, params object[] parameters)
        {
            using (var c = Open())
            {
                return Convert.ToInt32(DbRows.Scalar(c, sql, parameters));
            }
        }

        /// <summary>
        /// Waits until the device's pending updates are sent and its sender is idle again: a direct
        /// callback to the device is refused while that sender is busy.
        /// </summary>
        public void WaitForPendingUpdates(int deviceLocationId)
        {
            for (int i = 0; i < 200 && Count("SELECT COUNT(*) FROM PendingUpdates WHERE LocationId = @l", "@l", deviceLocationId) > 0; i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            mHost.Abort();
            Mediator.Dispose();
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            Directory.Delete(mFolder, true);
        }
    }

    /// <summary>
    /// A client session on the service's endpoint, recording every callback it receives; or, without
    /// callbacks, a session that can read faults (Mono's duplex client takes a fault reply for a
    /// callback it cannot dispatch, and the call times out).
    /// </summary>
    public sealed class DeviceClient : IDisposable
    {
        private ChannelFactory<IDeviceService> mFactory;

        /// <summary>A channel aborted in its open takes its factory with it, so each open has a factory.</summary>
        public DeviceClient(DeviceServiceFixture service, bool callbacks = true)
        {
            Service = DeviceServiceFixture.Connect(() =>
            {
                mFactory = callbacks ? new DuplexChannelFactory<IDeviceService>(new InstanceContext(Callbacks), DeviceServiceFixture.Binding(), service.Address)
                    : new ChannelFactory<IDeviceService>(DeviceServiceFixture.Binding(), service.Address);
                return mFactory.CreateChannel();
            });
        }

        public IDeviceService Service { get; }
        public CallbackRecorder Callbacks { get; } = new CallbackRecorder();

        /// <summary>Aborted: closing a duplex session under Mono waits for the send timeout.</summary>
        public void Dispose() => mFactory.Abort();
    }

    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public sealed class CallbackRecorder : IDeviceServiceCallback
    {
        private readonly BlockingCollection<(string Name, object[] Args)> mReceived = new BlockingCollection<(string, object[])>();
        private readonly List<(string Name, object[] Args)> mSeen = new List<(string, object[])>();

        /// <summary>The first callback of the name whose arguments match, waiting up to 20 s for it.</summary>
        public object[] Wait(string name, Func<object[], bool> match = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                var found = mSeen.FirstOrDefault(c => c.Name == name && (match?.Invoke(c.Args) ?? true));
                if (found.Name != null)
                {
                    return found.Args;
                }
                var left = deadline - DateTime.UtcNow;
                (string, object[]) next = default;
                Assert.True(left > TimeSpan.Zero && mReceived.TryTake(out next, left), $"no {name} callback; received: " + string.Join(", ", mSeen.Select(c => c.Name)));
                mSeen.Add(next);
            }
        }

        /// <summary>The names of the callbacks received so far.</summary>
        public List<string> Names()
        {
            while (mReceived.TryTake(out var next))
            {
                mSeen.Add(next);
            }
            return mSeen.Select(c => c.Name).ToList();
        }

        private void On(string name, params object[] args) => mReceived.Add((name, args));

        public void OnAuditTypeUpdated(WcfAuditTypeUpdate a) => On(nameof(OnAuditTypeUpdated), a);
        public void OnCertificationUpdated(WcfCertification a) => On(nameof(OnCertificationUpdated), a);
        public void OnDefaultToolsUpdated(List<WcfDefaultTool> a) => On(nameof(OnDefaultToolsUpdated), a);
        public void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo a) => On(nameof(OnDeviceDrawerSyncUpdated), a);
        public void OnDeviceUpdated(WcfDeviceUpdate a) => On(nameof(OnDeviceUpdated), a);
        public void OnEmployeeUpdated(WcfEmployeeUpdate a) => On(nameof(OnEmployeeUpdated), a);
        public void OnEventLogsUpdated(WcfEventLog[] a) => On(nameof(OnEventLogsUpdated), (object)a);
        public void OnFileTransferComplete(WcfFileTransferRequest a) => On(nameof(OnFileTransferComplete), a);
        public void OnGroupUpdated(WcfGroupUpdate a) => On(nameof(OnGroupUpdated), a);
        public void OnLocalFileServerUpdated(WcfLocalFileServer a) => On(nameof(OnLocalFileServerUpdated), a);
        public void OnLocationContactUpdated(WcfIdRelation a) => On(nameof(OnLocationContactUpdated), a);
        public void OnLocationGenericUpdate(WcfLocationGeneric a) => On(nameof(OnLocationGenericUpdate), a);
        public void OnLocationTemplateUpdated(WcfTemplateUpdate a) => On(nameof(OnLocationTemplateUpdated), a);
        public void OnLocationTreeUpdated(WcfLocationClosure[] a) => On(nameof(OnLocationTreeUpdated), (object)a);
        public void OnLocationUpdated(WcfLocationUpdate a) => On(nameof(OnLocationUpdated), a);
        public void OnMaintenanceTypeUpdated(WcfMaintenanceType a) => On(nameof(OnMaintenanceTypeUpdated), a);
        public void OnMasterToolsUpdated(List<WcfMasterToolUpdate> a) => On(nameof(OnMasterToolsUpdated), a);
        public void OnNotificationsUpdated(WcfNotificationUpdate a) => On(nameof(OnNotificationsUpdated), a);
        public void OnParametersUpdated(WcfServiceParameters a) => On(nameof(OnParametersUpdated), a);
        public void OnPocketUpdated(WcfPocket a) => On(nameof(OnPocketUpdated), a);
        public void OnProfileUpdated(WcfProfile a) => On(nameof(OnProfileUpdated), a);
        public void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate a) => On(nameof(OnProfilesGrantingUpdated), a);
        public void OnReportUpdated(WcfReport a) => On(nameof(OnReportUpdated), a);
        public void OnScheduledReportsUpdated(WcfScheduledReport a) => On(nameof(OnScheduledReportsUpdated), a);
        public void OnShiftUpdated(WcfShift a) => On(nameof(OnShiftUpdated), a);
        public void OnStatusTypeUpdated(WcfStatusType a) => On(nameof(OnStatusTypeUpdated), a);
        public void OnToolResponsibilityUpdateComplete(int toolId, int deviceLocationId) => On(nameof(OnToolResponsibilityUpdateComplete), toolId, deviceLocationId);
        public void OnToolUpdated(WcfToolUpdate a) => On(nameof(OnToolUpdated), a);
        public void OnUnitUpdated(WcfUnit a) => On(nameof(OnUnitUpdated), a);
        public void OnUserDefinedFieldUpdated(WcfUserDefinedField a) => On(nameof(OnUserDefinedFieldUpdated), a);
        public void OnVerificationUpdated(WcfVerificationUpdate a) => On(nameof(OnVerificationUpdated), a);
        public void OnCustomizationUpdated(WcfCustomizationUpdate a) => On(nameof(OnCustomizationUpdated), a);
        public void OnFileTransferRequest(WcfFileTransferRequest a) => On(nameof(OnFileTransferRequest), a);
        public void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId) =>
            On(nameof(OnIssuedToolChangeUpdate), toolId, employeeId, locationId, locationIdToClear, issuedTime, respEmpId);
        public void OnPocketChangeUpdate(WcfPocket a, int respEmpId) => On(nameof(OnPocketChangeUpdate), a, respEmpId);
        public void OnSeatAttendantLoginRequest(int respEmpId) => On(nameof(OnSeatAttendantLoginRequest), respEmpId);
        public void OnSeatAttendantLogoutRequest(int respEmpId) => On(nameof(OnSeatAttendantLogoutRequest), respEmpId);
        public void OnSeatSessionStartRequest(EventLogInfo a, int sessionEmpId) => On(nameof(OnSeatSessionStartRequest), a, sessionEmpId);
        public void OnSeatSessionCompleteRequest(EventLogInfo a, int sessionEmpId) => On(nameof(OnSeatSessionCompleteRequest), a, sessionEmpId);
        public void OnToolChangeUpdate(List<WcfToolChangeUpdate> a, int respEmpId, EventLogInfo eventInfo) => On(nameof(OnToolChangeUpdate), a, respEmpId, eventInfo);
        public void OnToolInstanceMasterUpdate(int toolId, int newMasterToolId, int respEmpId) => On(nameof(OnToolInstanceMasterUpdate), toolId, newMasterToolId, respEmpId);
        public void OnToolQuantityMonitorUpdated(WcfToolQuantityMonitor a) => On(nameof(OnToolQuantityMonitorUpdated), a);
        public void OnToolResponsibilityUpdate(WcfToolResponsibilityUpdate a, int respEmpId) => On(nameof(OnToolResponsibilityUpdate), a, respEmpId);
    }
}
