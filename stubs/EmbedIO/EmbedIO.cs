// Working replacement for the parts of EmbedIO the app uses, on System.Net.HttpListener: a web server with modules
// chosen by base path, CORS, and a Web API module that dispatches to controller methods by [Route].
using System.Net;
using System.Reflection;
using System.Text;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace EmbedIO
{
    /// <summary>
    /// RunAsync hands each accepted request to HandleAsync on the thread pool. HandleAsync offers
    /// it to the modules in the order they were added. A module whose base path matches gets
    /// RequestedPath set to the rest of the path, and the first final handler ends the walk. So
    /// WithCors must be added before WithWebApi for its headers to reach API responses. A request
    /// that no final handler takes gets 404, and an exception gets 500 with its message as the
    /// status text.
    /// </summary>
    public enum HttpListenerMode { EmbedIO, Microsoft }

    public enum HttpVerbs { Any, Delete, Get, Head, Options, Patch, Post, Put }

    public static class MimeType
    {
        public const string PlainText = "text/plain";
        public const string Html = "text/html";
        public const string Json = "application/json";
    }

    public interface IHttpRequest
    {
        Uri Url { get; }
        HttpVerbs HttpVerb { get; }
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
        string? ContentType { get; set; }
        bool SendChunked { get; set; }
        long ContentLength64 { get; set; }
        Stream OutputStream { get; }
        WebHeaderCollection Headers { get; }
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
        /// <summary>The path below the base path of the module that handles the request.</summary>
        string RequestedPath { get; }
    }

    sealed class HttpContext(HttpListenerContext context) : IHttpContext, IHttpRequest, IHttpResponse
    {
        public IHttpRequest Request => this;
        public IHttpResponse Response => this;
        public string RequestedPath { get; set; } = "/";
        public Uri Url => context.Request.Url!;
        public HttpVerbs HttpVerb => Enum.TryParse<HttpVerbs>(context.Request.HttpMethod, true, out var verb) ? verb : HttpVerbs.Any;
        public int StatusCode { get => context.Response.StatusCode; set => context.Response.StatusCode = value; }
        public string StatusDescription { get => context.Response.StatusDescription; set => context.Response.StatusDescription = value; }
        public string? ContentType { get => context.Response.ContentType; set => context.Response.ContentType = value; }
        public bool SendChunked { get => context.Response.SendChunked; set => context.Response.SendChunked = value; }
        public long ContentLength64 { get => context.Response.ContentLength64; set => context.Response.ContentLength64 = value; }
        public Stream OutputStream => context.Response.OutputStream;
        public WebHeaderCollection Headers => context.Response.Headers;
        public void Close() => context.Response.Close();
    }

    public static class HttpContextExtensions
    {
        /// <summary>A UTF-8 writer on the response body; disposing it ends the response.</summary>
        public static TextWriter OpenResponseText(this IHttpContext context) => new StreamWriter(context.Response.OutputStream, new UTF8Encoding(false));
    }

    public interface IWebModule
    {
        string BaseRoute { get; }
        bool IsFinalHandler { get; }
        Task HandleRequestAsync(IHttpContext context);
    }

    public abstract class WebModuleBase : IWebModule
    {
        protected WebModuleBase(string baseRoute) => BaseRoute = "/" + baseRoute.Trim('/');

        public string BaseRoute { get; }

        public abstract bool IsFinalHandler { get; }

        public Task HandleRequestAsync(IHttpContext context) => OnRequestAsync(context);

        protected abstract Task OnRequestAsync(IHttpContext context);

        /// <summary>The path below the base route, or null when the path is not under it.</summary>
        internal string? Match(string path)
        {
            if (BaseRoute == "/") return path;
            if (path.Equals(BaseRoute, StringComparison.Ordinal)) return "/";
            return path.StartsWith(BaseRoute + "/", StringComparison.Ordinal) ? path[BaseRoute.Length..] : null;
        }
    }

    sealed class CorsModule(string origins, string headers, string methods) : WebModuleBase("/")
    {
        public override bool IsFinalHandler => false;

        protected override Task OnRequestAsync(IHttpContext context)
        {
            context.Response.Headers["Access-Control-Allow-Origin"] = origins;
            context.Response.Headers["Access-Control-Allow-Headers"] = headers;
            context.Response.Headers["Access-Control-Allow-Methods"] = methods;
            return Task.CompletedTask;
        }
    }

    public sealed class WebServer : IDisposable
    {
        readonly HttpListener listener = new();
        internal readonly List<WebModuleBase> Modules = [];

        /// <summary>
        /// The mode is ignored and System.Net.HttpListener always serves, whereas EmbedIO uses its
        /// own listener for HttpListenerMode.EmbedIO.
        /// </summary>
        public WebServer(HttpListenerMode mode, params string[] urlPrefixes)
        {
            foreach (var prefix in urlPrefixes)
                listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
        }

        /// <summary>Serves requests until the server is disposed or the token is cancelled.</summary>
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            listener.Start();
            using var registration = cancellationToken.Register(listener.Close);
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                catch (ObjectDisposedException) { return; }
                _ = Task.Run(() => HandleAsync(new HttpContext(context)));
            }
        }

        async Task HandleAsync(HttpContext context)
        {
            try
            {
                var handled = false;
                foreach (var module in Modules)
                {
                    if (module.Match(context.Url.AbsolutePath) is not { } path) continue;
                    context.RequestedPath = path;
                    await module.HandleRequestAsync(context);
                    if (handled = module.IsFinalHandler) break;
                }
                if (!handled) context.StatusCode = 404;
            }
            catch (Exception exception)
            {
                try
                {
                    context.StatusCode = 500;
                    context.StatusDescription = exception.Message.ReplaceLineEndings(" ");
                }
                catch (InvalidOperationException) { }
            }
            try { context.Close(); } catch (ObjectDisposedException) { }
        }

        public void Dispose() => listener.Close();
    }

    public static class WebModuleContainerExtensions
    {
        public static WebServer WithModule(this WebServer server, WebModuleBase module)
        {
            server.Modules.Add(module);
            return server;
        }

        public static WebServer WithCors(this WebServer server, string origins = "*", string headers = "*", string methods = "*") =>
            server.WithModule(new CorsModule(origins, headers, methods));

        public static WebServer WithWebApi(this WebServer server, string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure(module);
            return server.WithModule(module);
        }
    }
}

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute(HttpVerbs verb, string route) : Attribute
    {
        public HttpVerbs Verb { get; } = verb;
        public string Route { get; } = route;
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; } = default!;
    }

    public sealed class WebApiModule(string baseRoute) : WebModuleBase(baseRoute)
    {
        readonly List<(RouteAttribute Route, MethodInfo Method, Func<WebApiController> Factory)> routes = [];

        public override bool IsFinalHandler => true;

        internal void AddController(Type type, Func<WebApiController> factory)
        {
            foreach (var method in type.GetMethods())
                foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                    routes.Add((route, method, factory));
        }

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            var (_, method, factory) = routes.FirstOrDefault(r => (r.Route.Verb == HttpVerbs.Any || r.Route.Verb == context.Request.HttpVerb) && r.Route.Route == context.RequestedPath);
            if (method is null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            var controller = factory();
            controller.HttpContext = context;
            // Routes match only on the exact path, and the method gets no arguments. Its result is
            // dropped after any Task is awaited, whereas EmbedIO binds route parameters and sends
            // results as JSON.
            if (method.Invoke(controller, null) is Task task)
                await task;
        }
    }

    public static class WebApiModuleExtensions
    {
        public static WebApiModule WithController<TController>(this WebApiModule module, Func<TController> factory) where TController : WebApiController
        {
            module.AddController(typeof(TController), factory);
            return module;
        }
    }
}
