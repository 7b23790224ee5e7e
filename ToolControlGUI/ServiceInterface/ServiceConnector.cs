/*
 * Builds WCF client channels to the service: a duplex admin channel that receives pushed
 * callbacks, and a channel for streamed file transfers. Each public method picks a TCP or HTTPS
 * binding from useHttps, loads the client certificate, attaches it to a channel factory and passes
 * the factory to Open, which creates and opens the channel before returning it. Both methods share
 * the size limits and timeouts defined as constants.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using Common;
using ToolControlSystem.Interfaces;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Opens channels to the service's endpoints with the bindings the service host writes to its
    /// config: over TCP the session endpoint at net.tcp://host:port (message security, client
    /// certificate, reliable session) and the streaming endpoint at net.tcp://host:streamingPort
    /// (transport security, client certificate); over HTTPS both on the HTTPS port at
    /// /IDeviceService and /IFileStreamService (transport security, client certificate).
    /// </summary>
    public static class ServiceConnector
    {
        private const string CERTIFICATE_FILE = "AtcCert.pfx";
        // The service certificate's credential as the host's behaviors config holds it (hidden).
        private const string CERTIFICATE_CREDENTIAL = "CERTIFICATE_CREDENTIAL_PLACEHOLDER";
        /// <summary>
        /// 2097152 bytes is 2 MiB, the largest non-streamed message the admin channel accepts;
        /// larger messages are rejected.
        /// </summary>
        private const int MAX_MESSAGE_SIZE = 2097152;
        /// <summary>
        /// 67108864 bytes is 64 MiB, the limit on one streamed file message.
        /// </summary>
        private const int MAX_STREAM_SIZE = 67108864;
        /// <summary>
        /// 1048576 characters limits any single string read from a message, apart from the overall
        /// message size.
        /// </summary>
        private const int MAX_STRING_CONTENT_LENGTH = 1048576;
        /// <summary>
        /// Used as the reliable session's inactivity timeout on both admin bindings, so a session
        /// with no activity for one minute is dropped.
        /// </summary>
        private static readonly TimeSpan InactivityTimeout = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Sends and receives on the streaming channel both get five minutes, because a whole file
        /// travels within one call.
        /// </summary>
        private static readonly TimeSpan StreamTimeout = TimeSpan.FromMinutes(5);

        public static IAdminClientService MakeAdminProxyConnection(string hostName, int port, bool useHttps, IAdminClientServiceCallback callbacks)
        {
            Binding binding;
            if (useHttps)
            {
                // On HTTPS the reliable session has to be switched on explicitly, while the TCP
                // binding below gets it from its constructor's second argument.
                var https = new NetHttpBinding(BasicHttpSecurityMode.Transport) { MaxReceivedMessageSize = MAX_MESSAGE_SIZE };
                https.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                https.ReliableSession.Enabled = true;
                https.ReliableSession.InactivityTimeout = InactivityTimeout;
                binding = https;
            }
            else
            {
                var tcp = new NetTcpBinding(SecurityMode.Message, true) { MaxReceivedMessageSize = MAX_MESSAGE_SIZE };
                tcp.ReaderQuotas.MaxStringContentLength = MAX_STRING_CONTENT_LENGTH;
                tcp.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                // Basic256 fixes the message-security algorithm suite, and the service must use a
                // matching suite or security negotiation fails.
                tcp.Security.Message.AlgorithmSuite = SecurityAlgorithmSuite.Basic256;
                tcp.ReliableSession.InactivityTimeout = InactivityTimeout;
                binding = tcp;
            }
            var certificate = LoadCertificate();
            // Over TCP the service answers with this same certificate, so the channel accepts
            // that one certificate only.
            var address = useHttps
                ? new EndpointAddress($"https://{hostName}:{port}/{nameof(IDeviceService)}")
                : new EndpointAddress(new Uri($"net.tcp://{hostName}:{port}"), EndpointIdentity.CreateX509CertificateIdentity(certificate));
            // The InstanceContext wraps the callbacks object so the service can call back into it
            // over this same duplex channel.
            var factory = new DuplexChannelFactory<IAdminClientService>(new InstanceContext(callbacks), binding, address);
            factory.Credentials.ClientCertificate.Certificate = certificate;
            if (!useHttps)
            {
                factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            }
            return Open(factory);
        }

        public static IFileStreamService MakeStreamProxyConnection(string hostName, int streamingPort, int httpsPort, bool useHttps)
        {
            if (!useHttps)
            {
                var tcp = new NetTcpBinding(SecurityMode.Transport)
                {
                    MaxReceivedMessageSize = MAX_STREAM_SIZE, TransferMode = TransferMode.Streamed, ReceiveTimeout = StreamTimeout, SendTimeout = StreamTimeout,
                };
                tcp.ReaderQuotas.MaxStringContentLength = MAX_STRING_CONTENT_LENGTH;
                tcp.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
                var certificate = LoadCertificate();
                var tcpFactory = new ChannelFactory<IFileStreamService>(tcp,
                    new EndpointAddress(new Uri($"net.tcp://{hostName}:{streamingPort}"), EndpointIdentity.CreateX509CertificateIdentity(certificate)));
                tcpFactory.Credentials.ClientCertificate.Certificate = certificate;
                tcpFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                return Open(tcpFactory);
            }
            // HTTPS streaming sets the text encoding explicitly, and unlike the TCP branch it
            // gives no endpoint identity, so the server is identified by the host name in the
            // HTTPS address.
            var https = new NetHttpBinding(BasicHttpSecurityMode.Transport)
            {
                MaxReceivedMessageSize = MAX_STREAM_SIZE, TransferMode = TransferMode.Streamed, ReceiveTimeout = StreamTimeout, SendTimeout = StreamTimeout,
                MessageEncoding = NetHttpMessageEncoding.Text,
            };
            https.ReaderQuotas.MaxStringContentLength = MAX_STRING_CONTENT_LENGTH;
            https.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            var factory = new ChannelFactory<IFileStreamService>(https, new EndpointAddress($"https://{hostName}:{httpsPort}/{nameof(IFileStreamService)}"));
            factory.Credentials.ClientCertificate.Certificate = LoadCertificate();
            return Open(factory);
        }

        /// <summary>
        /// The service's certificate file beside the program, which the service accepts as the
        /// client certificate.
        /// </summary>
        private static X509Certificate2 LoadCertificate() => new X509Certificate2(CERTIFICATE_FILE, Encryption.LegacyDesDecrypt(CERTIFICATE_CREDENTIAL));

        /// <summary>
        /// Opening here makes connection and security-negotiation failures throw from the Make call
        /// itself, rather than from the first operation on the channel.
        /// </summary>
        private static T Open<T>(ChannelFactory<T> factory)
        {
            var channel = factory.CreateChannel();
            ((ICommunicationObject)channel).Open();
            return channel;
        }
    }
}
