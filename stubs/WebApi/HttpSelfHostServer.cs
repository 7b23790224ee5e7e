// Stand-in for System.Web.Http.SelfHost.HttpSelfHostServer (ASP.NET Web API self host), whose
// Web API 5 build no registry serves: an HttpListener that hands every request to Web API's
// HttpServer pipeline and writes the answer back.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Hosting;

namespace System.Web.Http.SelfHost
{
    public sealed class HttpSelfHostServer : HttpServer
    {
        private readonly HttpSelfHostConfiguration mConfiguration;
        private readonly HttpMessageInvoker mInvoker;
        private HttpListener mListener;

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration) : base(configuration)
        {
            mConfiguration = configuration;
            mInvoker = new HttpMessageInvoker(this, false);
        }

        /// <summary>
        /// Starts listening on the configuration's base address; fails if the address cannot be
        /// bound.
        /// </summary>
        public Task OpenAsync()
        {
            try
            {
                var listener = new HttpListener();
                // The prefix keeps the base address's own host name, so a request naming another
                // host name for this machine is not served; the Web API self host by default
                // listens with a strong wildcard host and takes any host name on the port.
                listener.Prefixes.Add(Prefix(mConfiguration.BaseAddress));
                // Mono's listener matches the Host header by name, so "localhost" alone would
                // refuse requests sent to 127.0.0.1.
                if (mConfiguration.BaseAddress.IsLoopback && mConfiguration.BaseAddress.HostNameType == UriHostNameType.Dns)
                {
                    listener.Prefixes.Add(Prefix(new UriBuilder(mConfiguration.BaseAddress) { Host = IPAddress.Loopback.ToString() }.Uri));
                }
                listener.Start();
                if (Interlocked.CompareExchange(ref mListener, listener, null) != null)
                {
                    listener.Close();
                    throw new InvalidOperationException("The server is already open.");
                }
                Task.Run(() => AcceptLoop(listener));
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                var failed = new TaskCompletionSource<bool>();
                failed.SetException(ex);
                return failed.Task;
            }
        }

        private static string Prefix(Uri address)
        {
            var prefix = address.GetLeftPart(UriPartial.Path);
            return prefix.EndsWith("/") ? prefix : prefix + "/";
        }

        /// <summary>
        /// Stops listening; requests in progress still get their answers written if they can.
        /// </summary>
        public Task CloseAsync()
        {
            Interlocked.Exchange(ref mListener, null)?.Close();
            return Task.FromResult(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseAsync();
                mInvoker.Dispose();
            }
            base.Dispose(disposing);
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                Task.Run(() => ProcessRequestAsync(context));
            }
        }

        private async Task ProcessRequestAsync(HttpListenerContext context)
        {
            var listenerResponse = context.Response;
            try
            {
                using (var request = await ToRequestMessageAsync(context.Request).ConfigureAwait(false))
                {
                    if (request == null)
                    {
                        listenerResponse.StatusCode = (int)HttpStatusCode.RequestEntityTooLarge;
                    }
                    else
                    {
                        using (var response = await mInvoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                        {
                            await WriteResponseAsync(response, listenerResponse, request.Method == HttpMethod.Head).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    listenerResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (InvalidOperationException)
                {
                    // Headers already sent: the connection is closed below.
                }
            }
            finally
            {
                try
                {
                    listenerResponse.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Builds the Web API request, the body read into memory; null when the body is larger
        /// than MaxReceivedMessageSize.
        /// </summary>
        private async Task<HttpRequestMessage> ToRequestMessageAsync(HttpListenerRequest listenerRequest)
        {
            var limit = mConfiguration.MaxReceivedMessageSize;
            if (listenerRequest.ContentLength64 > limit)
            {
                return null;
            }

            var body = new MemoryStream();
            if (listenerRequest.HasEntityBody)
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await listenerRequest.InputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    if (body.Length + read > limit)
                    {
                        return null;
                    }
                    body.Write(buffer, 0, read);
                }
            }

            var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url)
            {
                Content = new ByteArrayContent(body.ToArray())
            };
            foreach (string name in listenerRequest.Headers.AllKeys)
            {
                var values = listenerRequest.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, values);
                }
            }
            request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => listenerRequest.IsLocal);
            return request;
        }

        private static async Task WriteResponseAsync(HttpResponseMessage response, HttpListenerResponse listenerResponse, bool isHead)
        {
            listenerResponse.StatusCode = (int)response.StatusCode;
            if (response.ReasonPhrase != null)
            {
                listenerResponse.StatusDescription = response.ReasonPhrase;
            }

            var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
            foreach (var header in headers)
            {
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    listenerResponse.ContentType = string.Join(", ", header.Value);
                    continue;
                }
                foreach (var value in header.Value)
                {
                    listenerResponse.Headers.Add(header.Key, value);
                }
            }

            listenerResponse.ContentLength64 = body.Length;
            if (!isHead && body.Length > 0)
            {
                await listenerResponse.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
        }
    }
}
