/*
 * Gets the caller's address inside a WCF operation from the current OperationContext.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ToolControlService
{
    public static class ServiceTools
    {
        public static string GetClientIpAddress()
        {
            RemoteEndpointMessageProperty prop = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
            // Prefers the remote endpoint property's address, falling back to the channel's remote
            // URI host.
            return prop?.Address ?? OperationContext.Current.Channel.RemoteAddress?.Uri.Host;
        }
    }
}
