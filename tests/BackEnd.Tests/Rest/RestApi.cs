/*
 * Starts a full back end for the REST tests and gives the tests one way to talk to it. The RestApi
 * constructor creates service keys in a temporary program-data folder, builds and upgrades a new
 * database, and waits for a Mediator on it. It then issues the superuser's token, seeds rows
 * through service calls and updaters, and starts a WebService on a free loopback port.
 * RestApiTests receives that fixture, points the static folder and mediator at it for each test,
 * and turns Send's results into assertions through Expect. The Devices recorder can take the place
 * of connected devices so that tool changes sent to them are kept.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using BackEnd.Tests.Database;
using Newtonsoft.Json.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.TableFillers;
using ToolControlOperations;
using ToolControlDatabase.Update;
using ToolControlService;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Rest
{
    /// <summary>
    /// One database prepared by DbUpdater, the service's key pair, a Mediator and one WebService on
    /// a free port of 127.0.0.1, with API tokens issued as the admin side issues them.
    /// </summary>
    public sealed class RestApi : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps this run's keys apart from other runs, and Dispose deletes
        /// the folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "RestApi_" + Guid.NewGuid().ToString("N"));
        public Mediator Mediator { get; }
        public HttpClient Client { get; }
        public int Superuser { get; }
        public string Token { get; }

        /// <summary>
        /// The order matters. The keys and the database exist before the Mediator starts. The
        /// Mediator is initialized before any query or token. Seeding needs the superuser's id. The
        /// folder override is restored when construction ends, and the test class sets it again for
        /// each test.
        /// </summary>
        public RestApi()
        {
            var oldOverride = FileTypesLocator.ProgramDataFolderOverride;
            // Keys made below are written under Folder while this override is in place.
            FileTypesLocator.ProgramDataFolderOverride = Folder;
            try
            {
                ServiceKeyManager.MakeNewAsymmetricKeys();
                var database = StandIn.NewDatabase("RestApi");
                new DbUpdater(DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, database, "sa", StandIn.SaPassword)).DbUpdate();
                Mediator = new Mediator(new ServicePreferences
                {
                    DatabaseServer = StandIn.Server, DatabaseName = database, DatabaseUser = "sa", DatabasePassword_V9_0_6_X = KeyManager.EncryptKey(StandIn.SaPassword),
                });
                // The static mediator is assigned before the SystemService instances below are
                // created.
                SystemService.mMediator = Mediator;
                // This polls every 100 ms for at most 600 rounds, about a minute; the assertion
                // then fails the fixture if the Mediator is still not initialized.
                for (int i = 0; i < 600 && !Mediator.Initialized; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(Mediator.Initialized);
                // Single throws unless exactly one employee has CustomerID 'Superuser'.
                Superuser = Query(c => new WcfEmployeeGetter(c, "e.CustomerID = 'Superuser'").GetAll().Single().Id);
                Token = IssueToken(Superuser);
                Seed();

                // Binding to port 0 lets the OS pick a free port. The listener is stopped so that
                // WebService can bind the same port number.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                new WebService(port, false);
                Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            }
            finally
            {
                // This restores the override even when construction throws.
                FileTypesLocator.ProgramDataFolderOverride = oldOverride;
            }
        }

        /// <summary>
        /// These hold the ids of seeded rows, set once by Seed and read by the tests.
        /// </summary>
        public int Ada { get; private set; }
        public string AdaToken { get; private set; }
        public int Area { get; private set; }
        public int Device { get; private set; }
        public int Unit { get; private set; }
        public int MasterTool { get; private set; }
        public int MaintenanceType { get; private set; }
        public int MasterMaintenance { get; private set; }
        public int Tool { get; private set; }
        public int Generic { get; private set; }
        public int Template { get; private set; }
        public int DefaultTool { get; private set; }
        public int Verification { get; private set; }
        public int Roi { get; private set; }

        /// <summary>
        /// What the admin side and a device save: an area holding a tool crib with a pocket, a
        /// master tool with a maintenance, a tool in the crib issued to Ada with a status and a
        /// maintenance, and Ada, a tool user at the root location.
        /// </summary>
        private void Seed()
        {
            // Every admin call in the seed runs as the superuser.
            var admin = new SystemService(Superuser);
            // This finds the id of the active tool-user profile, which is given to Ada at location
            // 1.
            int toolUser = Query(c => new WcfProfileGetter(c).FilterByActive().Single(p => p.Name == ProfilesTableFiller.ToolUserName).Id);
            var ada = new WcfEmployeeUpdate
            {
                Employee = new WcfEmployee { Id = -1, CustomerId = "E-1", UserName = "ada", FirstName = "Ada", LastName = "Lovelace", Badge = "B-1", HomeLocationId = 1 },
                LocationProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { TargetID = 1, ProfileID = toolUser } },
            };
            admin.EmployeeUpdates(new List<WcfEmployeeUpdate> { ada });
            // Ada's id is read from the object that was passed in with -1, after the call has
            // saved the employee.
            Ada = ada.Employee.Id;
            AdaToken = IssueToken(Ada);
            Area = admin.LocationUpdate(new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Area) { Name = "Hangar" }, ParentId = 1 }).Location.Id;
            // The device is saved through a device updater run by the Mediator, placed under the
            // Hangar area. Its inventory location id is then looked up by serial number.
            Mediator.ExecuteUpdater(new DeviceServiceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = "Z24AA001", SoftwareVersion = "9.6.6.0508" }, ParentLocationId = Area },
                Mediator.UserDefinedFieldCache), Superuser);
            Device = Query(c => new WcfDeviceGetter(c).GetByPrimaryKey("Z24AA001").InventoryLocationId);
            // Drawer 1 is synced with a single pocket and its ROI, so the Single call below finds
            // exactly one ROI at the device.
            Mediator.ExecuteUpdater(new DeviceDrawerSyncServiceUpdater(new WcfDeviceDrawerSyncInfo
            {
                DeviceLocationID = Device, Drawer = 1,
                PocketInfo = new List<WcfPocketSyncData> { new WcfPocketSyncData { Pocket = new WcfPocket(), Roi = new WcfRoi { X = 10, Y = 5, Width = 40, Height = 20 } } },
            }, "Z24AA001"), Superuser);
            Roi = Query(c => new WcfRoiGetter(c).FilterByLocationId(Device).Single().ID);
            Unit = admin.UnitUpdate(new WcfUnit { Id = -1, CustomText = new WcfCustomText { en = "Each" } }).Id;
            var master = new WcfMasterToolUpdate(new WcfMasterTool { Id = -1, PartNumber = "TW-50", Description = "Torque wrench", IssueUnit = Unit }, new int[0]);
            admin.MasterToolsUpdate(new List<WcfMasterToolUpdate> { master });
            MasterTool = master.MasterTool.Id;
            MaintenanceType = admin.MaintenanceTypeUpdate(new WcfMaintenanceType { Id = -1, CustomText = new WcfCustomText { en = "Calibration" } }).Id;
            // The master maintenance row is inserted directly rather than through a service call,
            // and its Id column is returned.
            MasterMaintenance = Query(c => DbRows.Insert(c, "MasterMaintenance", new WcfMasterMaintenance { MasterToolId = MasterTool, MaintenanceTypeId = MaintenanceType, OverdueDays = 30 }, "Id"));
            // One tool in the device, issued to Ada, with a Failed status and one due maintenance,
            // all saved together through the tool updater.
            var tool = new WcfToolUpdate
            {
                ToolID = -1,
                Tool = new WcfTool(-1) { MasterToolID = MasterTool, HomeLocationID = Device, DeviceLocationID = Device, Quantity = 1, Tag = "T-1" },
                UpdateIssuedTool = true,
                IssuedTool = new WcfIssuedTool { EmployeeId = Ada, IssuedTime = DateTime.UtcNow, Quantity = 1, WorkOrder = "WO-9" },
                ToolStatuses = new[] { new WcfToolStatus { StatusID = (int)ToolStatuses.Failed, EmployeeID = Ada, DateApplied = DateTime.UtcNow } },
                ToolMaintenances = new[] { new WcfToolMaintenance { MasterMaintenanceId = MasterMaintenance, DueDate = new DateTime(2031, 2, 3), Cycles = 4 } },
            };
            Mediator.ExecuteUpdater(new ToolServiceUpdater(new List<WcfToolUpdate> { tool }, Device, Mediator.UserDefinedFieldCache), Superuser);
            // ToolID starts as -1 and is read back after the updater has run.
            Tool = tool.ToolID;
            Generic = admin.LocationGenericUpdate(new WcfLocationGeneric(-1, "Aircraft", LocationGenericTypes.Process)).Id;
            Template = admin.TemplateUpdate(new WcfTemplateUpdate { Id = -1, Name = "Line", Generics = new[] { new WcfTemplateGenericJunction(Generic, true) } }).Id;
            DefaultTool = admin.DefaultToolsUpdate(new List<WcfDefaultTool> { new WcfDefaultTool(-1, "DT-1", "Any wrench", MasterTool, IssueBehavior.Durable) })[0].Id;
            Verification = admin.VerificationUpdate(new WcfVerificationUpdate { Verification = new WcfVerification { Id = -1, Name = "Visual", Description = "Look at it", CustomText = new WcfCustomText { en = "Check the seal" } } }).Verification.Id;
        }

        /// <summary>
        /// Each call opens a new connection on the Mediator's connection string and disposes of it
        /// once read returns.
        /// </summary>
        public T Query<T>(Func<DbConnection, T> read)
        {
            using (var c = DalFactory.GetDbConnection(Mediator.DbConnectionString))
            {
                c.Open();
                return read(c);
            }
        }

        /// <summary>
        /// The admin side stores the employee's token (EmployeeTokenUpdate) and asks for it signed
        /// (GetEmployeeToken).
        /// </summary>
        public string IssueToken(int employeeId, int lifetimeSeconds = 3600)
        {
            // Times are Unix seconds. The token's other two times lie 60 seconds before now and
            // lifetimeSeconds after now, so the default 3600 gives one hour.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = new WcfEmployeeToken(employeeId, now, now - 60, now + lifetimeSeconds);
            var admin = new SystemService(Superuser);
            // The token is stored first and then requested back in signed form. IssueToken is
            // called again later, and each call stores a new token for the employee.
            admin.EmployeeTokenUpdate(token);
            return admin.GetEmployeeToken(token);
        }

        /// <summary>
        /// A null token sends the superuser token, an empty string sends no Authorization header,
        /// and any other value is sent as the bearer token. The call blocks on the response. A body
        /// not starting with "{" is returned as {"text": body}; for example, an empty 204 body
        /// becomes {"text": ""}.
        /// </summary>
        public (HttpStatusCode Status, JObject Body) Send(HttpMethod method, string path, object body = null, string token = null)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                if (token != "")
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? Token);
                }
                if (body != null)
                {
                    request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
                }
                using (var response = Client.SendAsync(request).Result)
                {
                    var text = response.Content.ReadAsStringAsync().Result;
                    return (response.StatusCode, text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["text"] = text });
                }
            }
        }

        /// <summary>
        /// The client and Mediator are null-checked because the constructor may have failed before
        /// setting them.
        /// </summary>
        public void Dispose()
        {
            Client?.Dispose();
            Mediator?.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The REST API's tests share one RestApi; the keys it reads for each request lie under the
    /// program data folder, so they run in the static-state collection.
    /// </summary>
    [Collection("Static state")]
    public partial class RestApiTests : IClassFixture<RestApi>, IDisposable
    {
        /// <summary>
        /// Expect turns these method names into HttpMethod objects.
        /// </summary>
        private const string Get = "GET", Post = "POST", Patch = "PATCH", Delete = "DELETE";
        /// <summary>
        /// A field initializer runs before the constructor body changes the override, so this keeps
        /// the value from before the test for Dispose.
        /// </summary>
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        private readonly RestApi mApi;

        public RestApiTests(RestApi api)
        {
            mApi = api;
            FileTypesLocator.ProgramDataFolderOverride = api.Folder;
            SystemService.mMediator = api.Mediator;
            // No device interface is set by default; ConnectDevices installs one for a test.
            SystemService.Mediator_AdminInterface = null;
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            SystemService.Mediator_AdminInterface = null;
        }

        private JObject Expect(HttpStatusCode status, string method, string path, object body = null, string token = null)
        {
            var (actual, answer) = mApi.Send(new HttpMethod(method), path, body, token);
            // On failure, the message shows the method, the path, the actual status and the body
            // returned.
            Assert.True(actual == status, $"{method} {path}: {actual} {answer}");
            return answer;
        }

        private JObject Read(string path) => Expect(HttpStatusCode.OK, Get, path);

        /// <summary>
        /// This builds a JSON:API resource object. The id goes through ToString, so -1 becomes
        /// "-1", and "" or "x" are sent as given.
        /// </summary>
        private static object Item(string type, object id, object attributes, object relationships = null) =>
            new { data = new { type, id = id.ToString(), attributes, relationships } };

        /// <summary>
        /// This builds a to-one relationship whose id stays a JSON number.
        /// </summary>
        private static object Rel(string type, int id) => new { data = new { type, id } };

        /// <summary>
        /// Takes the place of the connected devices: keeps the tool changes sent to a device.
        /// </summary>
        private sealed class Devices : IMediator_AdminInterface
        {
            /// <summary>
            /// Each entry is one RequestDeviceUpdater call: the device location id and the tool
            /// changes sent to it.
            /// </summary>
            public readonly List<(int Device, List<WcfToolChangeUpdate> Changes)> Sent = new List<(int, List<WcfToolChangeUpdate>)>();

            public DbConnectionStringBuilder DbConnectionString { get; set; }

            /// <summary>
            /// A callback proxy is built and handed to the update's delegate. The first argument of
            /// the latest call made on it is recorded as the tool-change list. The seeded device's
            /// serial number is returned.
            /// </summary>
            public string RequestDeviceUpdater(ICallbackUpdate callbackUpdate, int loggedInEmployeeId, int deviceLocationId)
            {
                var device = new DeviceCallback();
                callbackUpdate.GetDeviceUpdate()((IDeviceServiceCallback)device.GetTransparentProxy());
                Sent.Add((deviceLocationId, (List<WcfToolChangeUpdate>)device.Args[0]));
                return "Z24AA001";
            }
        }

        /// <summary>
        /// This implements IDeviceServiceCallback at run time: every method called on the
        /// transparent proxy arrives in Invoke.
        /// </summary>
        private sealed class DeviceCallback : RealProxy
        {
            public object[] Args;

            public DeviceCallback() : base(typeof(IDeviceServiceCallback))
            {
            }

            /// <summary>
            /// Each call keeps its arguments, replacing those of earlier calls, and gets back a
            /// reply with a null return value and no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                Args = call.Args;
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// This installs a Devices recorder as the admin interface for the current test; Dispose
        /// resets it to null afterwards.
        /// </summary>
        private Devices ConnectDevices()
        {
            var devices = new Devices { DbConnectionString = mApi.Mediator.DbConnectionString };
            SystemService.Mediator_AdminInterface = devices;
            return devices;
        }
    }
}
