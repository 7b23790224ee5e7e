// Stand-in for System.Web.Http.SelfHost.HttpSelfHostConfiguration (ASP.NET Web API self host),
// whose Web API 5 build no registry serves; Mono's copy (4.0) cannot serve Web API 5.
using System;
using System.Web.Http;
using System.Web.Http.Routing;

namespace System.Web.Http.SelfHost
{
    /// <summary>
    /// Configuration of a self-hosted Web API server listening on <see cref="BaseAddress"/>.
    /// </summary>
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        private long mMaxReceivedMessageSize = 65536;

        public HttpSelfHostConfiguration(string baseAddress) : this(new Uri(baseAddress, UriKind.Absolute))
        {
        }

        private HttpSelfHostConfiguration(Uri baseAddress) : base(new HttpRouteCollection(baseAddress.AbsolutePath))
        {
            if (baseAddress.Scheme != Uri.UriSchemeHttp && baseAddress.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException($"Base address must use http or https: {baseAddress}", nameof(baseAddress));
            }
            BaseAddress = baseAddress;
        }

        public Uri BaseAddress { get; }

        /// <summary>
        /// Largest request body, in bytes, that is accepted; a larger one is answered 413.
        /// </summary>
        public long MaxReceivedMessageSize
        {
            get => mMaxReceivedMessageSize;
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                mMaxReceivedMessageSize = value;
            }
        }
    }
}
