// Stand-in for the Nancy web framework (no registry serves it): the self host (on ASP.NET Core's Kestrel) and the request engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Nancy.Bootstrapper;
using Nancy.ErrorHandling;
using Nancy.Extensions;
using Nancy.Responses.Negotiation;

namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Options of the self host.
    /// </summary>
    public class HostConfiguration
    {
        /// <summary>
        /// Accepted for compatibility; the host always listens only on the host name of the URI given.
        /// </summary>
        public bool RewriteLocalhost { get; set; }
    }

    /// <summary>
    /// Serves a Nancy application over HTTP on one base URI.
    /// </summary>
    public class NancyHost
    {
        private readonly DefaultNancyBootstrapper _bootstrapper;
        private readonly Uri _baseUri;
        private WebApplication _app;

        /// <summary>
        /// Creates the host; nothing listens before <see cref="Start"/>.
        /// </summary>
        public NancyHost(DefaultNancyBootstrapper bootstrapper, HostConfiguration configuration, Uri baseUri)
        {
            // The configuration argument is dropped. Nancy's own self host reads these options,
            // such as RewriteLocalhost and URL reservations, when it starts.
            _bootstrapper = bootstrapper;
            _baseUri = baseUri;
        }

        /// <summary>
        /// Sets the application up and starts listening; throws InvalidOperationException when the address cannot be bound.
        /// </summary>
        public void Start()
        {
            _bootstrapper.Initialise();
            var engine = new NancyEngine(_bootstrapper, _baseUri.AbsolutePath);
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrelCore().ConfigureKestrel(options =>
            {
                options.AllowSynchronousIO = true;
                options.Limits.MaxRequestBodySize = null;
                if (IPAddress.TryParse(_baseUri.Host.Trim('[', ']'), out IPAddress address))
                {
                    options.Listen(address, _baseUri.Port);
                }
                else if (_baseUri.IsLoopback)
                {
                    options.ListenLocalhost(_baseUri.Port);
                }
                else
                {
                    foreach (var resolved in Dns.GetHostAddresses(_baseUri.Host))
                    {
                        options.Listen(resolved, _baseUri.Port);
                    }
                }
            });
            var app = builder.Build();
            app.Run(engine.HandleAsync);
            try
            {
                app.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException || ex is System.Net.Sockets.SocketException)
            {
                throw new InvalidOperationException("Unable to listen on " + _baseUri, ex);
            }
            _app = app;
        }

        /// <summary>
        /// Stops listening and lets running requests finish.
        /// </summary>
        public void Stop()
        {
            var app = _app;
            _app = null;
            if (app != null)
            {
                app.StopAsync().GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
    }
}

namespace Nancy
{
    /// <summary>
    /// Runs a request through static content, the route, the error pipeline, status code handlers and the after-request pipeline.
    /// </summary>
    internal sealed class NancyEngine
    {
        private readonly DefaultNancyBootstrapper _bootstrapper;
        private readonly string _basePath;
        private readonly List<(Type Module, int Index, Route Route)> _routes = new List<(Type, int, Route)>();
        private readonly List<IStatusCodeHandler> _statusCodeHandlers;
        private readonly IResponseNegotiator _negotiator;

        internal NancyEngine(DefaultNancyBootstrapper bootstrapper, string basePath)
        {
            _bootstrapper = bootstrapper;
            _basePath = "/" + string.Join("/", basePath.SplitPath());
            foreach (var moduleType in typeof(NancyModule).ConcreteTypesOf())
            {
                var module = (NancyModule)bootstrapper.Container.Resolve(moduleType);
                _routes.AddRange(module.Routes.Select((route, index) => (moduleType, index, route)));
            }
            _statusCodeHandlers = typeof(IStatusCodeHandler).ConcreteTypesOf().Select(type => (IStatusCodeHandler)bootstrapper.Container.Resolve(type)).ToList();
            _negotiator = (IResponseNegotiator)bootstrapper.Container.Resolve(typeof(IResponseNegotiator));
        }

        internal async Task HandleAsync(HttpContext http)
        {
            var context = new NancyContext { Request = await ReadRequestAsync(http) };
            IPipelines pipelines = _bootstrapper.StartRequest(context);
            try
            {
                context.Response = await RunRouteAsync(http, context);
            }
            catch (Exception ex)
            {
                context.Response = pipelines.OnError.Items.Select(hook => hook(context, ex)).Where(result => result != null)
                    .Select(result => _negotiator.NegotiateResponse(result, context)).FirstOrDefault()
                    ?? new Response { StatusCode = HttpStatusCode.InternalServerError };
            }
            _statusCodeHandlers.FirstOrDefault(handler => handler.HandlesStatusCode(context.Response.StatusCode, context))
                ?.Handle(context.Response.StatusCode, context);
            foreach (var hook in pipelines.AfterRequest.Items)
            {
                hook(context);
            }

            Response response = context.Response;
            http.Response.StatusCode = (int)response.StatusCode;
            if (response.ContentType != null)
            {
                http.Response.ContentType = response.ContentType;
            }
            foreach (var header in response.Headers)
            {
                http.Response.Headers[header.Key] = header.Value;
            }
            if (!HttpMethods.IsHead(http.Request.Method))
            {
                response.Contents(http.Response.Body);
            }
        }

        private async Task<Response> RunRouteAsync(HttpContext http, NancyContext context)
        {
            string method = HttpMethods.IsHead(context.Request.Method) ? "GET" : context.Request.Method.ToUpperInvariant();
            if (context.Request.Path == null)
            {
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }
            Response file = method == "GET" ? _bootstrapper.Conventions.StaticContentsConventions.Find(context.Request.Path) : null;
            if (file != null)
            {
                return file;
            }

            string[] path = context.Request.Path.SplitPath();
            var match = _routes.Where(entry => entry.Route.Method == method)
                .Select(entry => (entry.Module, entry.Index, Parameters: entry.Route.Match(path, out int literals), Literals: literals))
                .Where(candidate => candidate.Parameters != null)
                .OrderByDescending(candidate => candidate.Literals)
                .FirstOrDefault();
            if (match.Parameters == null)
            {
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }

            var module = (NancyModule)_bootstrapper.Container.Resolve(match.Module);
            module.Context = context;
            context.Parameters = match.Parameters;
            object result = await module.Routes[match.Index].Handler(match.Parameters, http.RequestAborted);
            return _negotiator.NegotiateResponse(result, context);
        }

        private async Task<Request> ReadRequestAsync(HttpContext http)
        {
            HttpRequest source = http.Request;
            string path = source.Path.Value ?? "/";
            var request = new Request
            {
                Method = source.Method,
                Url = source.GetDisplayUrl(),
                Path = _basePath == "/" ? path
                    : path.Equals(_basePath, StringComparison.OrdinalIgnoreCase) || path.StartsWith(_basePath + "/", StringComparison.OrdinalIgnoreCase) ? "/" + path.Substring(_basePath.Length).TrimStart('/')
                    : null,
                Query = ToDictionary(source.Query)
            };
            if (source.HasFormContentType)
            {
                http.Features.Set<IFormFeature>(new FormFeature(source, new FormOptions { MultipartBodyLengthLimit = long.MaxValue }));
                IFormCollection form = await source.ReadFormAsync(http.RequestAborted);
                request.Form = ToDictionary(form);
                request.Files = form.Files.Select(file => new HttpFile(file.FileName, file.OpenReadStream())).ToList();
            }
            else
            {
                // Only a non-form body is buffered into Body, so a form post leaves Body empty.
                // Nancy itself keeps the raw body on Request.Body as well as parsing it into Form.
                var body = new MemoryStream();
                await source.Body.CopyToAsync(body, http.RequestAborted);
                body.Position = 0;
                request.Body = body;
            }
            return request;
        }

        private static DynamicDictionary ToDictionary(IEnumerable<KeyValuePair<string, StringValues>> values)
        {
            var dictionary = new DynamicDictionary();
            foreach (var pair in values)
            {
                dictionary[pair.Key] = pair.Value.ToString();
            }
            return dictionary;
        }
    }
}
