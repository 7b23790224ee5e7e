using Common;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ToolControlService
{
    /// <summary>
    /// Starts the self-hosted Web API on localhost when it is constructed; the server is not kept
    /// in a field.
    /// </summary>
    public class WebService
    {
        public const string AuthorizationHeaderType = "Token";

        public WebService(int port, bool useHttps)
        {
            // Bound to localhost only; uploads of up to 40,000,000 bytes are accepted.
            var config = new HttpSelfHostConfiguration(useHttps ? $"https://localhost:{port}" : $"http://localhost:{port}")
            {
                MaxReceivedMessageSize = 40000000
            };

            // Cross-Origin Resource Sharing (CORS)
            var corsconfig = new EnableCorsAttribute("*", "*", "*");
            // Any origin, header and method is allowed.
            System.Web.Http.CorsHttpConfigurationExtensions.EnableCors(config, corsconfig);

            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute(
                name: "DefaultApiWithId",
                routeTemplate: "api/{controller}/{id}/{id2}", // {id} isn't in ANY of the route templates in ToolControlWebApi.DataController so should only work with
                // these routes to hard-coded URLs with containing /employee/id/{id} and /employee/name/{name}
                defaults: new {id = RouteParameter.Optional, id2 = RouteParameter.Optional}
            );

            // Adding text/html makes browsers, which ask for HTML, get JSON back.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new System.Net.Http.Headers.MediaTypeHeaderValue("text/html"));
            //regardless of the accept header, always come back as JSON
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
            // changed serialization, so that nulls are ignored.
            config.Formatters.JsonFormatter.SerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            Log.Write($"Web Service Port: {port}");

            var server = new HttpSelfHostServer(config);

            // Blocks until the listener is open, so a port already in use or a missing HTTPS
            // binding fails construction.
            server.OpenAsync().Wait();
        }
    }
}
