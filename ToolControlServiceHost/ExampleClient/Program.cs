/*
 * Opens a duplex admin channel to the service and runs a fixed sequence: connect, log in, then
 * read the service info, printing each result to the console. The Program instance given to the
 * channel factory receives the service's callbacks. Every callback only prints its own name. Any
 * exception from the three calls ends the run with exit code 1. The channel is aborted in every
 * case, success or failure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ExampleClient
{
    /// <summary>
    /// The host's caller: an admin session on the service's net.tcp endpoint (a duplex channel, so
    /// this object takes the service's callbacks) that connects, logs in and asks for the service info.
    /// </summary>
    internal class Program : IAdminClientServiceCallback
    {
        /// <summary>
        /// Returns 0 when all three calls succeed and 1 when any of them throws.
        /// </summary>
        private static int Main(string[] args)
        {
            // The first command-line argument, if present, replaces the default loopback address
            // on port 8000. Any further arguments are ignored.
            string address = args.Length > 0 ? args[0] : "net.tcp://127.0.0.1:8000";
            // The binding of this machine's config files (README "Service host").
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 2097152 };
            // Main is static, so a separate Program instance is created to serve as the callback
            // target inside the InstanceContext.
            var factory = new DuplexChannelFactory<IAdminClientService>(new InstanceContext(new Program()), binding, address);
            // Creating the channel does not connect. A connection failure shows up at the first
            // call, which is inside the try.
            IAdminClientService service = factory.CreateChannel();
            try
            {
                // The session starts with AdminConnect, passing this machine's name and a client
                // name, before any login.
                WcfAdminConnectionInfo connection = service.AdminConnect(Environment.MachineName, "ExampleClient");
                // Reads nested BasicInfo and DbConnectionInfo objects. If either is null, the
                // exception is caught below and the run exits with 1.
                Console.WriteLine($"AdminConnect: service version {connection.BasicInfo.SoftwareVersion}, streaming port {connection.BasicInfo.StreamingPort}, " +
                    $"database {connection.DbConnectionInfo.DatabaseName} on {connection.DbConnectionInfo.DatabaseServer}");

                // The default employee must change its password at its first sign-in.
                AuthenticationResult logIn = service.AdminLogIn("superuser", "superuser", null);
                // The login result is only printed. The run continues to GetServiceInfo whatever
                // the result is.
                Console.WriteLine($"AdminLogIn superuser: {logIn}");

                // Asked for whatever the login answered, so its outcome shows whether the service
                // needs a successful login for this call.
                WcfServiceInfo info = service.GetServiceInfo();
                Console.WriteLine($"GetServiceInfo: {info.ServiceName} on {info.HostName}, port {info.ServicePort}, streaming port {info.StreamingPort}");
                return 0;
            }
            catch (Exception e)
            {
                // Writes the whole exception, including its stack, to standard error.
                Console.Error.WriteLine(e);
                return 1;
            }
            finally
            {
                // Mono's net.tcp never completes the close of a duplex session; the service ends it when the connection drops.
                ((IClientChannel)service).Abort();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling method's name, so a tool update prints "Callback
        /// OnToolUpdated".
        /// </summary>
        private static void Received([CallerMemberName] string callback = null) => Console.WriteLine("Callback " + callback);

        /// <summary>
        /// Each callback ignores its payload and only reports that it arrived. All of them are
        /// needed to satisfy the callback interface.
        /// </summary>
        public void OnAuditTypeUpdated(WcfAuditTypeUpdate auditTypeUpdate) => Received();
        public void OnCertificationUpdated(WcfCertification certificationUpdate) => Received();
        public void OnDefaultToolsUpdated(List<WcfDefaultTool> defaultToolUpdateList) => Received();
        public void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo deviceDrawerSyncInfo) => Received();
        public void OnDeviceUpdated(WcfDeviceUpdate deviceUpdate) => Received();
        public void OnEmployeeUpdated(WcfEmployeeUpdate employeeUpdate) => Received();
        public void OnEventLogsUpdated(WcfEventLog[] eventLogs) => Received();
        public void OnFileTransferComplete(WcfFileTransferRequest request) => Received();
        public void OnGroupUpdated(WcfGroupUpdate groupUpdate) => Received();
        public void OnLocalFileServerUpdated(WcfLocalFileServer localFileServer) => Received();
        public void OnLocationContactUpdated(WcfIdRelation locationContact) => Received();
        public void OnLocationGenericUpdate(WcfLocationGeneric locationGeneric) => Received();
        public void OnLocationTemplateUpdated(WcfTemplateUpdate templateUpdate) => Received();
        public void OnLocationTreeUpdated(WcfLocationClosure[] locationTree) => Received();
        public void OnLocationUpdated(WcfLocationUpdate locationUpdate) => Received();
        public void OnMaintenanceTypeUpdated(WcfMaintenanceType maintenanceType) => Received();
        public void OnMasterToolsUpdated(List<WcfMasterToolUpdate> masterToolUpdateList) => Received();
        public void OnNotificationsUpdated(WcfNotificationUpdate notificationUpdate) => Received();
        public void OnParametersUpdated(WcfServiceParameters parameters) => Received();
        public void OnPocketUpdated(WcfPocket pocket) => Received();
        public void OnProfileUpdated(WcfProfile profile) => Received();
        public void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate profilesGrantingUpdate) => Received();
        public void OnReportUpdated(WcfReport report) => Received();
        public void OnScheduledReportsUpdated(WcfScheduledReport scheduledReport) => Received();
        public void OnShiftUpdated(WcfShift shift) => Received();
        public void OnStatusTypeUpdated(WcfStatusType statusType) => Received();
        /// <summary>
        /// This callback carries two ids rather than an update object, but it too only prints its
        /// name.
        /// </summary>
        public void OnToolResponsibilityUpdateComplete(int toolId, int deviceLocationId) => Received();
        public void OnToolUpdated(WcfToolUpdate toolUpdate) => Received();
        public void OnUnitUpdated(WcfUnit unit) => Received();
        public void OnUserDefinedFieldUpdated(WcfUserDefinedField userDefinedField) => Received();
        public void OnVerificationUpdated(WcfVerificationUpdate verificationUpdate) => Received();
    }
}
