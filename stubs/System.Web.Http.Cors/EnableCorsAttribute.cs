// Stand-in for Microsoft.AspNet.WebApi.Cors (not served): EnableCorsAttribute on a controller, and
// config.EnableCors(), which adds the Access-Control-Allow-* headers from the attribute's arguments to that
// controller's answers and answers a browser's preflight (OPTIONS) for it.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Cors;
using System.Web.Http.Routing;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class EnableCorsAttribute : Attribute
    {
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = origins;
            Headers = headers;
            Methods = methods;
        }

        public string Origins { get; private set; }
        public string Headers { get; private set; }
        public string Methods { get; private set; }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration configuration)
        {
            configuration.MessageHandlers.Add(new CorsMessageHandler(configuration));
        }

        private class CorsMessageHandler : DelegatingHandler
        {
            private readonly HttpConfiguration _configuration;

            public CorsMessageHandler(HttpConfiguration configuration)
            {
                _configuration = configuration;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                EnableCorsAttribute cors = FindPolicy(request);
                if (cors == null)
                    return await base.SendAsync(request, cancellationToken);
                HttpResponseMessage response = request.Method == HttpMethod.Options && request.Headers.Contains("Access-Control-Request-Method")
                    ? request.CreateResponse(HttpStatusCode.OK)
                    : await base.SendAsync(request, cancellationToken);
                response.Headers.Add("Access-Control-Allow-Origin", cors.Origins);
                response.Headers.Add("Access-Control-Allow-Headers", cors.Headers);
                response.Headers.Add("Access-Control-Allow-Methods", cors.Methods);
                return response;
            }

            private EnableCorsAttribute FindPolicy(HttpRequestMessage request)
            {
                IHttpRouteData route = _configuration.Routes.GetRouteData(request);
                if (route == null)
                    return null;
                request.SetRouteData(route);
                try
                {
                    HttpControllerDescriptor controller = _configuration.Services.GetHttpControllerSelector().SelectController(request);
                    return controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
                }
                catch (HttpResponseException)
                {
                    return null;
                }
            }
        }
    }
}
