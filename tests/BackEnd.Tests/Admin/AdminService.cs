using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using BackEnd.Tests.Database;
using BackEnd.Tests.Device;
using ToolControlDatabase;
using ToolControlOperations;
using ToolControlService;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Admin;
/// <summary>
/// The service as the host runs it, in this process: a Mediator on a database of its own made by
/// DbUpdater, and a ServiceHost of SystemService with NetTcpBinding(None) endpoints for the admin,
/// device and file contracts (the file one buffered: Mono's net.tcp cannot stream). The first
/// admin signs in as the default super user, changing its password. Device is a connected
/// device; OfflineDevice is joined but not connected, so what is queued for devices stays queued.
/// </summary>
public class AdminService : IDisposable
{
    public const string Version = "9.6.6.0508";
    public const string Password = "S3cret-admin";
    /// <summary>Named for this run: stand-ins on other ports share the PostgreSQL that holds it.</summary>
    public readonly string DatabaseName = StandIn.NewDatabase("AdminTests" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public readonly ServicePreferences Preferences;
    public readonly Mediator Mediator;
    public readonly IAdminClientService Checked;
    public readonly IDeviceService Device;
    public readonly Callbacks DeviceHeard = new Callbacks();
    public readonly (AuthenticationResult Plain, AuthenticationResult Changed) FirstSignIn;
    public readonly int SuperuserId, OfflineDevice, ConnectedDevice;
    private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
    private readonly string mFolder = Path.Combine(Path.GetTempPath(), "AdminTests-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceHost mHost;
    private readonly int mPort = FreePort(), mFilePort = FreePort();

    public AdminService()
    {
        FileTypesLocator.ProgramDataFolderOverride = mFolder;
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

        mHost = DeviceServiceFixture.NewHost();
        var tcp = DeviceServiceFixture.Binding();
        mHost.AddServiceEndpoint(typeof(IAdminClientService), tcp, Address("admin"));
        mHost.AddServiceEndpoint(typeof(IDeviceService), tcp, Address("device"));
        mHost.AddServiceEndpoint(typeof(IFileStreamService), FileBinding(), $"net.tcp://127.0.0.1:{mFilePort}/files");
        mHost.Open();
        DeviceServiceFixture.EndLeftTransaction();

        var first = NewAdmin(new Callbacks());
        FirstSignIn = (first.AdminLogIn("superuser", "superuser", null), first.AdminLogIn("superuser", "superuser", Password));
        SuperuserId = first.AdminLogInCheck();
        ((ICommunicationObject)first).Abort();
        Checked = SignedIn();
        OfflineDevice = Join("T24CA001");
        ConnectedDevice = Join("T24CA002");
        Device = DeviceServiceFixture.Connect(() => new DuplexChannelFactory<IDeviceService>(new InstanceContext(DeviceHeard.Instance), tcp, Address("device")).CreateChannel());
        Device.Connect("T24CA002", Version);
    }

    private string Address(string path) => $"net.tcp://127.0.0.1:{mPort}/{path}";

    private static Binding FileBinding() => DeviceServiceFixture.Binding(67108864);

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An admin client that connected, so it is sent the admin callbacks.</summary>
    public IAdminClientService NewAdmin(Callbacks heard)
    {
        var client = DeviceServiceFixture.Connect(() => new DuplexChannelFactory<IAdminClientService>(new InstanceContext(heard.Instance), DeviceServiceFixture.Binding(), Address("admin")).CreateChannel());
        client.AdminConnect("admin-test", Version);
        return client;
    }

    /// <summary>
    /// A session of the admin contract without a callback channel. Mono's duplex client cannot
    /// take a fault reply (it reads it as a callback and the call times out), so faults are read
    /// on sessions like this one.
    /// </summary>
    public IAdminClientService Plain() => DeviceServiceFixture.Connect(() => new ChannelFactory<IAdminClientService>(DeviceServiceFixture.Binding(), Address("admin")).CreateChannel());

    public IAdminClientService SignedIn()
    {
        var client = Plain();
        Assert.Equal(AuthenticationResult.Success, client.AdminLogIn("superuser", Password, null));
        return client;
    }

    public IFileStreamService Files() => DeviceServiceFixture.Connect(() => new ChannelFactory<IFileStreamService>(FileBinding(), $"net.tcp://127.0.0.1:{mFilePort}/files").CreateChannel());

    /// <summary>A device joined under the organisation; its inventory location.</summary>
    public int Join(string serialNumber)
    {
        Mediator.ExecuteUpdater(new DeviceServiceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = serialNumber, SoftwareVersion = Version }, ParentLocationId = 1 },
            Mediator.UserDefinedFieldCache), SuperuserId);
        return Convert.ToInt32(Scalar("SELECT InventoryLocationID FROM Devices WHERE SerialNumber = @s", "@s", serialNumber));
    }

    /// <summary>A tool (of a device's master tool) kept at the location.</summary>
    public int AddTool(int location) => Convert.ToInt32(Scalar("INSERT INTO Tools (MasterToolID, DefaultToolID, HomeLocationID, DeviceLocationID, Quantity, Deactivated) " +
        "SELECT TOP 1 MasterToolID, DefaultToolID, @l, @l, 1, 0 FROM Tools; SELECT CAST(SCOPE_IDENTITY() AS INT)", "@l", location));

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

    /// <summary>The offline device has a pending update of the type for the id.</summary>
    public bool Pending(PendingUpdateTypes type, int id) =>
        Convert.ToInt32(Scalar("SELECT COUNT(*) FROM PendingUpdates WHERE LocationId = @l AND UpdateType = @t AND UpdateId = @i", "@l", OfflineDevice, "@t", (int)type, "@i", id)) > 0;

    public void Dispose()
    {
        ((ICommunicationObject)Checked).Abort();
        ((ICommunicationObject)Device).Abort();
        mHost.Abort();
        Mediator.Dispose();
        using (var master = StandIn.Open("master"))
            StandIn.Execute(master, $"DROP DATABASE [{DatabaseName}]");
        FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
        Directory.Delete(mFolder, true);
    }
}

/// <summary>
/// What a client's callback channel was sent: each call's name and arguments. WCF is handed
/// Instance, of a type made at run time that implements every callback operation by passing
/// its name and arguments to Add.
/// </summary>
public class Callbacks
{
    private static readonly Type sRecorder = MakeRecorder();
    private readonly BlockingCollection<(string Name, object[] Args)> mHeard = new BlockingCollection<(string, object[])>();
    private readonly List<(string Name, object[] Args)> mSeen = new List<(string, object[])>();

    public Callbacks()
    {
        Instance = Activator.CreateInstance(sRecorder);
        sRecorder.GetField("Sink").SetValue(Instance, this);
    }

    public object Instance { get; }

    public void Add(string name, object[] arguments) => mHeard.Add((name, arguments));

    private static Type MakeRecorder()
    {
        var type = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("AdminCallbacks"), AssemblyBuilderAccess.Run).DefineDynamicModule("AdminCallbacks")
            .DefineType("Recorder", TypeAttributes.Public, typeof(object), new[] { typeof(IDeviceServiceCallback) });
        var behavior = typeof(CallbackBehaviorAttribute);
        type.SetCustomAttribute(new CustomAttributeBuilder(behavior.GetConstructor(Type.EmptyTypes), new object[0],
            new[] { behavior.GetProperty("ConcurrencyMode"), behavior.GetProperty("UseSynchronizationContext") }, new object[] { ConcurrencyMode.Multiple, false }));
        var sink = type.DefineField("Sink", typeof(Callbacks), FieldAttributes.Public);
        foreach (var operation in typeof(IDeviceServiceCallback).GetInterfaces().Append(typeof(IDeviceServiceCallback)).SelectMany(i => i.GetMethods()))
        {
            var parameters = operation.GetParameters().Select(p => p.ParameterType).ToArray();
            var method = type.DefineMethod(operation.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.Final,
                typeof(void), parameters);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, sink);
            il.Emit(OpCodes.Ldstr, operation.Name);
            il.Emit(OpCodes.Ldc_I4, parameters.Length);
            il.Emit(OpCodes.Newarr, typeof(object));
            for (int i = 0; i < parameters.Length; i++)
            {
                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldarg, i + 1);
                if (parameters[i].IsValueType)
                    il.Emit(OpCodes.Box, parameters[i]);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Call, typeof(Callbacks).GetMethod(nameof(Add)));
            il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(method, operation);
        }
        return type.CreateType();
    }

    /// <summary>Waits for a call (of that name, when given) whose arguments match, and takes it.</summary>
    public object[] Await(string name, Func<object[], bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var found = mSeen.FirstOrDefault(s => (name ?? s.Name) == s.Name && match(s.Args));
            if (found.Name != null)
            {
                mSeen.Remove(found);
                return found.Args;
            }
            var left = deadline - DateTime.UtcNow;
            (string, object[]) next = default;
            Assert.True(left > TimeSpan.Zero && mHeard.TryTake(out next, left), $"no {name ?? "matching"} callback; heard: {string.Join(", ", mSeen.Select(s => s.Name))}");
            mSeen.Add(next);
        }
    }

    /// <summary>Waits for a call whose first argument is a T that matches, and takes it.</summary>
    public T Await<T>(Func<T, bool> match) => (T)Await(null, a => a[0] is T t && match(t))[0];
}
