/*
 * Starts the service's Mediator on a freshly made database and checks that it builds the schema,
 * that an admin's employee update is saved, logged and called back to a registered admin channel,
 * and that a kiosk join is refused for lack of a licence. ServiceDataFolder is made once per class
 * and holds the key pair plus the encrypted sa password. Each test instance points
 * ProgramDataFolderOverride at that folder and puts the previous value back in Dispose, which also
 * clears SystemService.mMediator. AdminClient stands in for the WCF callback channel and queues
 * the callbacks it receives. Next then waits on that queue for a named callback.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;
using BackEnd.Tests.Database;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlOperations;
using ToolControlService;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Service
{
    /// <summary>
    /// A data folder with the service's key pair (slow to make on Mono) and the database password
    /// encrypted with it, as Service_Config leaves them.
    /// </summary>
    public class ServiceDataFolder : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own folder
        /// name.
        /// </summary>
        public string Data { get; } = Path.Combine(Path.GetTempPath(), "Mediator_" + Guid.NewGuid().ToString("N"));
        public string EncryptedPassword { get; }

        public ServiceDataFolder()
        {
            // Both key creation and encryption run while the override points at Data, the folder
            // the tests point it at again. The override is then restored so nothing else sees it
            // in between.
            var oldOverride = FileTypesLocator.ProgramDataFolderOverride;
            FileTypesLocator.ProgramDataFolderOverride = Data;
            ServiceKeyManager.MakeNewAsymmetricKeys();
            EncryptedPassword = KeyManager.EncryptKey(StandIn.SaPassword);
            FileTypesLocator.ProgramDataFolderOverride = oldOverride;
        }

        public void Dispose()
        {
            // Removes the keys and anything the mediators wrote there, once the whole class has
            // run.
            Directory.Delete(Data, true);
        }
    }

    /// <summary>
    /// xUnit runs classes in one collection one at a time. These tests set static fields
    /// (ProgramDataFolderOverride and SystemService.mMediator) that other classes in the collection
    /// also set.
    /// </summary>
    [Collection("Static state")]
    public class MediatorTests : IClassFixture<ServiceDataFolder>, IDisposable
    {
        /// <summary>
        /// An admin client's callback channel: records the callbacks it is sent. Under Mono a WCF
        /// operation context hands its channel out as the callback channel.
        /// </summary>
        private class AdminClient : RealProxy, IRemotingTypeInfo
        {
            /// <summary>
            /// A blocking collection lets the test thread wait for callbacks that the mediator
            /// sends from its own threads.
            /// </summary>
            public readonly BlockingCollection<IMethodCallMessage> Calls = new BlockingCollection<IMethodCallMessage>();

            public AdminClient() : base(typeof(IAdminClientServiceCallback))
            {
            }

            public string TypeName { get; set; }

            /// <summary>
            /// Allowing IContextChannel, and every type it is assignable to, lets the transparent
            /// proxy be cast for OperationContextScope while also serving as the callback
            /// interface.
            /// </summary>
            public bool CanCastTo(Type type, object o) =>
                type == typeof(IAdminClientServiceCallback) || type.IsAssignableFrom(typeof(IContextChannel));

            /// <summary>
            /// Only calls declared on the callback interface are queued. Channel members such as
            /// State are answered but not recorded.
            /// </summary>
            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                if (call.MethodBase.DeclaringType == typeof(IAdminClientServiceCallback))
                {
                    Calls.Add(call);
                }
                // The channel reports itself Opened when asked for its state. Every other call
                // returns null.
                var result = call.MethodName == "get_State" ? (object)CommunicationState.Opened : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            /// <summary>
            /// Takes queued calls in order, dropping those with other names, and returns the first
            /// argument of the first call named method. Each take waits up to 20 seconds, so the
            /// TimeoutException comes only after 20 seconds with nothing queued.
            /// </summary>
            public object Next(string method)
            {
                while (Calls.TryTake(out var call, TimeSpan.FromSeconds(20)))
                {
                    if (call.MethodName == method)
                    {
                        return call.Args[0];
                    }
                }
                throw new TimeoutException(method);
            }
        }

        /// <summary>
        /// Captured when the test instance is built, before the constructor changes the override.
        /// </summary>
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        private readonly ServiceDataFolder mFolder;

        public MediatorTests(ServiceDataFolder folder)
        {
            mFolder = folder;
            FileTypesLocator.ProgramDataFolderOverride = folder.Data;
        }

        public void Dispose()
        {
            // Clears the static mediator so a later test cannot reach one that has already been
            // disposed.
            SystemService.mMediator = null;
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
        }

        /// <summary>
        /// Each test gets its own new database, and the mediator logs in as sa using the fixture's
        /// encrypted password. Initialized is polled every 100 ms up to 600 times (about 60
        /// seconds). The mediator is returned even if it is still not ready, and callers assert on
        /// it.
        /// </summary>
        private Mediator StartMediator(string database)
        {
            StandIn.NewDatabase(database);
            var mediator = new Mediator(new ServicePreferences
            {
                DatabaseServer = StandIn.Server, DatabaseName = database, DatabaseUser = "sa",
                DatabaseUseWindowsAuthentication = false, DatabasePassword_V9_0_6_X = mFolder.EncryptedPassword,
            });
            for (var i = 0; i < 600 && !mediator.Initialized; i++)
            {
                Thread.Sleep(100);
            }
            return mediator;
        }

        /// <summary>
        /// The superuser is found by CustomerID, since its ID depends on what the schema setup
        /// inserted.
        /// </summary>
        private static int Superuser(DbConnection connection) =>
            Convert.ToInt32(DbRows.Scalar(connection, "SELECT ID FROM Employees WHERE CustomerID = N'Superuser'"));

        [Fact]
        public void MediatorOnAnEmptyDatabaseCreatesTheSchemaAndInitializes()
        {
            var mediator = StartMediator("MediatorStart");
            try
            {
                Assert.True(mediator.Initialized);
                using (var connection = StandIn.Open("MediatorStart"))
                {
                    Assert.True(Superuser(connection) > 0);
                    // Table names are compared ignoring case.
                    Assert.Contains("EventLog", DbRows.Values<string>(connection, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES"), StringComparer.OrdinalIgnoreCase);
                }
            }
            finally
            {
                mediator.Dispose();
            }
        }

        [Fact]
        public void AdminEmployeeUpdateIsSavedLoggedAndCalledBackToConnectedAdmins()
        {
            var mediator = StartMediator("MediatorAdminUpdate");
            try
            {
                var admin = new AdminClient();
                // RegisterAdminChannel must run while the scope makes the proxy the current
                // channel.
                using (new OperationContextScope((IContextChannel)admin.GetTransparentProxy()))
                {
                    mediator.RegisterAdminChannel();
                }
                using (var connection = StandIn.Open("MediatorAdminUpdate"))
                {
                    var id = Superuser(connection);
                    var employee = new EmployeeDb(connection).GetById(id);
                    employee.Badge = "B-7";
                    employee.Email = "su@example.com";

                    // The second argument is the acting employee. Here the superuser edits itself,
                    // so the log query below requires both EmployeeID and AffectedEmployeeID to
                    // equal id.
                    mediator.ExecuteUpdater(new EmployeeServiceUpdater(new WcfEmployeeUpdate { Employee = employee }), id);

                    Assert.Equal("su@example.com", new EmployeeDb(connection).GetByBadge("B-7").Email);
                    var logged = DbRows.Values<string>(connection, "SELECT Data FROM EventLog WHERE AffectedEmployeeID = @id AND EmployeeID = @id", "@id", id);
                    Assert.Contains(logged, d => d.Contains("B-7"));
                    Assert.Equal("B-7", ((WcfEmployeeUpdate)admin.Next("OnEmployeeUpdated")).Employee.Badge);
                    // The logs called back must match those stored. Both sides are sorted because
                    // their order is not assumed.
                    Assert.Equal(logged.OrderBy(d => d), ((WcfEventLog[])admin.Next("OnEventLogsUpdated")).Select(l => l.Data).OrderBy(d => d));
                }
            }
            finally
            {
                mediator.Dispose();
            }
        }

        [Fact]
        public void KioskJoiningWithAValidBadgeIsRefusedForWantOfALicence()
        {
            // SystemService reaches the mediator through this static field, so it must be set
            // before the SystemService is created.
            SystemService.mMediator = StartMediator("MediatorJoin");
            try
            {
                using (var connection = StandIn.Open("MediatorJoin"))
                {
                    // Gives the superuser badge B-9, so the join fails on the licence and not on
                    // the badge.
                    DbRows.Execute(connection, "INSERT INTO Badges (EmployeeID, Badge, Temporary) VALUES (@id, N'B-9', 0)", "@id", Superuser(connection));
                }

                var fault = Assert.Throws<FaultException<CustomFault>>(() => new SystemService().JoinServiceStart("K24AA001", "9.6.6.0508", 0, "B-9", null));

                // The fault detail names LicenseNotFound.
                Assert.Equal(ConditionCodes.LicenseNotFound, fault.Detail.Condition.Condition);
            }
            finally
            {
                // Disposed through the static field; the class Dispose then clears it.
                SystemService.mMediator.Dispose();
            }
        }
    }
}
