// Stand-in for ASP.NET Web API CORS (System.Web.Http.Cors: EnableCorsAttribute and
// CorsHttpConfigurationExtensions.EnableCors), which no registry serves: a message handler that
// answers preflight requests and adds Access-Control-Allow-Origin to answers of allowed origins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;

namespace System.Web.Http.Cors
{
    /// <summary>
    /// A CORS policy; each argument is a comma-separated list, or "*" for any.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class EnableCorsAttribute : Attribute
    {
        /// <summary>
        /// This stub takes only origins, headers and methods; unlike the Web API class, it has no
        /// exposed-headers argument and no SupportsCredentials or PreflightMaxAge, so no
        /// Access-Control-Allow-Credentials, Access-Control-Expose-Headers or
        /// Access-Control-Max-Age header is ever sent.
        /// </summary>
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            if (string.IsNullOrEmpty(origins))
            {
                throw new ArgumentException("At least one origin must be given.", nameof(origins));
            }
            Origins = Split(origins);
            Headers = Split(headers);
            Methods = Split(methods);
        }

        /// <summary>Allowed values, or null when any is allowed.</summary>
        internal HashSet<string> Origins { get; }
        internal HashSet<string> Headers { get; }
        internal HashSet<string> Methods { get; }

        private static HashSet<string> Split(string list)
        {
            if (list == "*")
            {
                return null;
            }
            return new HashSet<string>(
                (list ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        internal static bool Allows(HashSet<string> allowed, string value) => allowed == null || allowed.Contains(value);
    }

    internal sealed class CorsMessageHandler : DelegatingHandler
    {
        private const string Origin = "Origin";
        private const string RequestMethod = "Access-Control-Request-Method";
        private const string RequestHeaders = "Access-Control-Request-Headers";
        private const string AllowOrigin = "Access-Control-Allow-Origin";

        private readonly EnableCorsAttribute mPolicy;

        public CorsMessageHandler(EnableCorsAttribute policy)
        {
            mPolicy = policy;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var origin = FirstValue(request, Origin);
            if (origin == null)
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            var requestedMethod = FirstValue(request, RequestMethod);
            if (request.Method == HttpMethod.Options && requestedMethod != null)
            {
                return Preflight(request, origin, requestedMethod);
            }

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (EnableCorsAttribute.Allows(mPolicy.Origins, origin))
            {
                AddAllowOrigin(response, origin);
            }
            return response;
        }

        private HttpResponseMessage Preflight(HttpRequestMessage request, string origin, string requestedMethod)
        {
            var requestedHeaders = request.Headers.TryGetValues(RequestHeaders, out var values)
                ? values.SelectMany(v => v.Split(',')).Select(h => h.Trim()).Where(h => h.Length > 0).ToList()
                : new List<string>();

            string refusal = null;
            if (!EnableCorsAttribute.Allows(mPolicy.Origins, origin))
            {
                refusal = $"The origin '{origin}' is not allowed.";
            }
            else if (!EnableCorsAttribute.Allows(mPolicy.Methods, requestedMethod))
            {
                refusal = $"The method '{requestedMethod}' is not allowed.";
            }
            else if (requestedHeaders.Any(h => !EnableCorsAttribute.Allows(mPolicy.Headers, h)))
            {
                refusal = "The requested headers are not allowed.";
            }
            if (refusal != null)
            {
                return request.CreateErrorResponse(HttpStatusCode.BadRequest, refusal);
            }

            var response = request.CreateResponse(HttpStatusCode.OK);
            AddAllowOrigin(response, origin);
            response.Headers.TryAddWithoutValidation("Access-Control-Allow-Methods", requestedMethod);
            if (requestedHeaders.Count > 0)
            {
                response.Headers.TryAddWithoutValidation("Access-Control-Allow-Headers", string.Join(",", requestedHeaders));
            }
            return response;
        }

        private void AddAllowOrigin(HttpResponseMessage response, string origin)
        {
            if (mPolicy.Origins == null)
            {
                response.Headers.TryAddWithoutValidation(AllowOrigin, "*");
            }
            else
            {
                response.Headers.TryAddWithoutValidation(AllowOrigin, origin);
                response.Headers.Vary.Add(Origin);
            }
        }

        private static string FirstValue(HttpRequestMessage request, string name) =>
            request.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        /// <summary>
        /// Applies <paramref name="policy"/> to every request the configuration serves.
        /// </summary>
        public static void EnableCors(this HttpConfiguration httpConfiguration, EnableCorsAttribute policy)
        {
            if (httpConfiguration == null)
            {
                throw new ArgumentNullException(nameof(httpConfiguration));
            }
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }
            // In this stub the one policy covers every request, and EnableCors attributes on
            // controllers or actions are never read, unlike Web API, where such an attribute is
            // used in preference to the policy given here.
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(policy));
        }
    }
}
