using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A value that travels beside an operation's parameters in a message header, for operations
    /// whose body is a stream. The client sets Current inside an OperationContextScope; the
    /// service reads it from the incoming message.
    /// </summary>
    [DataContract(Namespace = HeaderNamespace)]
    public class GenericContext<T>
    {
        public const string HeaderNamespace = "urn:ToolControlSystem:GenericContext";
        public static readonly string HeaderName = "GenericContext" + typeof(T).Name;

        public GenericContext(T value)
        {
            Value = value;
        }

        [DataMember] public T Value { get; private set; }

        /// <summary>
        /// The context of the current operation; its Value is the default when the message has no
        /// such header.
        /// </summary>
        public static GenericContext<T> Current
        {
            get
            {
                var headers = OperationContext.Current?.IncomingMessageHeaders;
                int index = headers?.FindHeader(HeaderName, HeaderNamespace) ?? -1;
                return index < 0 ? new GenericContext<T>(default(T)) : headers.GetHeader<GenericContext<T>>(index);
            }
            set
            {
                var headers = OperationContext.Current.OutgoingMessageHeaders;
                int index = headers.FindHeader(HeaderName, HeaderNamespace);
                if (index >= 0)
                    headers.RemoveAt(index);
                headers.Add(MessageHeader.CreateHeader(HeaderName, HeaderNamespace, value));
            }
        }
    }
}
