// Stand-in for the ServiceStack v3 web framework, which NuGet does not serve: a small working
// replacement on System.Net.HttpListener with only the members vSIC's web service calls. Routes
// with {Name} segments bind to the request DTO, XML bodies and responses go through
// DataContractSerializer, HttpResult sets status and content type, no route answers 404 and a
// service that throws answers 500.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace Funq
{
    /// <summary>
    /// Funq's container registers and resolves dependencies. This one has no members, so Configure
    /// gets nothing to register into.
    /// </summary>
    public class Container
    {
    }
}

namespace ServiceStack.ServiceHost
{
    public interface IRequestContext
    {
        string AbsoluteUri { get; }
    }

    internal class RequestContext : IRequestContext
    {
        public string AbsoluteUri { get; set; }
    }
}

namespace ServiceStack.Common.Web
{
    public class HttpResult
    {
        public HttpResult()
        {
            StatusCode = HttpStatusCode.OK;
        }

        public HttpResult(object response, string contentType) : this()
        {
            Response = response;
            ContentType = contentType;
        }

        public object Response { get; set; }
        public string ContentType { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }
}

namespace ServiceStack.ServiceInterface
{
    public interface IRestService
    {
        IRequestContext RequestContext { get; set; }
        object Call(string verb, object request);
    }

    public abstract class RestServiceBase<T> : IRestService
    {
        public IRequestContext RequestContext { get; set; }

        public virtual object OnGet(T request)
        {
            throw new NotImplementedException("GET");
        }

        public virtual object OnPost(T request)
        {
            throw new NotImplementedException("POST");
        }

        object IRestService.Call(string verb, object request)
        {
            return verb == "POST" ? OnPost((T)request) : OnGet((T)request);
        }
    }
}

namespace ServiceStack.WebHost.Endpoints
{
    public class EndpointHostConfig
    {
        public EndpointHostConfig()
        {
            GlobalResponseHeaders = new Dictionary<string, string>();
            DefaultContentType = "application/xml";
        }

        public Dictionary<string, string> GlobalResponseHeaders { get; private set; }
        /// <summary>
        /// ServiceStack reads settings such as DebugMode and WriteErrorsToResponse when it writes
        /// errors. Here they are only stored, and Handle never reads them: a failure answers 500
        /// with an empty body.
        /// </summary>
        public string MarkdownSearchPath { get; set; }
        public bool AllowJsonpRequests { get; set; }
        public bool DebugMode { get; set; }
        public bool WriteErrorsToResponse { get; set; }
        public string WsdlServiceNamespace { get; set; }
        public string DefaultContentType { get; set; }
    }

    public class ContentTypeFilters
    {
        /// <summary>
        /// Does nothing in this stub. ServiceStack's version removes the registered custom
        /// content-type filters.
        /// </summary>
        public void ClearCustomFilters()
        {
        }
    }

    public class ServiceRoutes
    {
        internal readonly List<Route> All = new List<Route>();

        public ServiceRoutes Add<T>(string path, string verbs)
        {
            All.Add(new Route { RequestType = typeof(T), Segments = path.Trim('/').Split('/'), Verbs = verbs.ToUpperInvariant().Split(',', ' ') });
            return this;
        }
    }

    internal class Route
    {
        public Type RequestType;
        public string[] Segments;
        public string[] Verbs;

        /// <summary>
        /// Binds the path to a new request DTO, or returns null where the path or verb differs.
        /// </summary>
        public object Match(string verb, string[] path)
        {
            if (!Verbs.Contains(verb) || path.Length != Segments.Length)
            {
                return null;
            }
            var values = new Dictionary<string, string>();
            for (int i = 0; i < path.Length; i++)
            {
                if (Segments[i].StartsWith("{") && Segments[i].EndsWith("}"))
                {
                    values[Segments[i].Trim('{', '}')] = Uri.UnescapeDataString(path[i]);
                }
                else if (!string.Equals(Segments[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            object request = Activator.CreateInstance(RequestType);
            foreach (var value in values)
            {
                RequestType.GetProperty(value.Key)?.SetValue(request, value.Value, null);
            }
            return request;
        }
    }

    public abstract class AppHostHttpListenerBase : IDisposable
    {
        private readonly Assembly serviceAssembly;
        private HttpListener listener;

        protected AppHostHttpListenerBase(string serviceName, Assembly serviceAssembly)
        {
            this.serviceAssembly = serviceAssembly;
            Config = new EndpointHostConfig();
            Routes = new ServiceRoutes();
            ContentTypeFilters = new ContentTypeFilters();
            ResponseFilters = new List<Action<HttpListenerRequest, HttpListenerResponse, object>>();
        }

        public EndpointHostConfig Config { get; private set; }
        public ServiceRoutes Routes { get; private set; }
        public ContentTypeFilters ContentTypeFilters { get; private set; }
        public List<Action<HttpListenerRequest, HttpListenerResponse, object>> ResponseFilters { get; private set; }

        public abstract void Configure(Funq.Container container);

        public void SetConfig(EndpointHostConfig config)
        {
            Config = config;
        }

        public void Init()
        {
            Configure(new Funq.Container());
        }

        public void Start(string urlBase)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(urlBase);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        public virtual void Dispose()
        {
            Stop();
        }

        private void Listen()
        {
            var current = listener;
            while (current != null && current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = current.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                foreach (var header in Config.GlobalResponseHeaders)
                {
                    response.AddHeader(header.Key, header.Value);
                }
                string verb = context.Request.HttpMethod.ToUpperInvariant();
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                object request = null;
                Route route = Routes.All.FirstOrDefault(r => (request = r.Match(verb, path)) != null);
                Type serviceType = route == null ? null : serviceAssembly.GetTypes().FirstOrDefault(t => !t.IsAbstract
                    && typeof(RestServiceBase<>).MakeGenericType(route.RequestType).IsAssignableFrom(t));
                if (serviceType == null)
                {
                    Write(response, new HttpResult { StatusCode = HttpStatusCode.NotFound });
                    return;
                }
                if (context.Request.HasEntityBody)
                {
                    using (var body = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(body);
                        if (body.Length > 0)
                        {
                            body.Position = 0;
                            request = new DataContractSerializer(route.RequestType).ReadObject(body);
                        }
                    }
                }
                var service = (IRestService)Activator.CreateInstance(serviceType);
                service.RequestContext = new RequestContext { AbsoluteUri = context.Request.Url.AbsoluteUri };
                object result = service.Call(verb, request);
                Write(response, result as HttpResult ?? new HttpResult(result, Config.DefaultContentType));
            }
            catch (Exception)
            {
                Write(response, new HttpResult { StatusCode = HttpStatusCode.InternalServerError });
            }
        }

        private void Write(HttpListenerResponse response, HttpResult result)
        {
            try
            {
                var body = new MemoryStream();
                try
                {
                    if (result.Response != null)
                    {
                        // ServiceStack chooses a serializer from the request's Accept header or
                        // format. This stub writes every body with DataContractSerializer,
                        // whatever was asked for.
                        new DataContractSerializer(result.Response.GetType()).WriteObject(body, result.Response);
                    }
                }
                catch (Exception)
                {
                    body.SetLength(0);
                    result = new HttpResult { StatusCode = HttpStatusCode.InternalServerError };
                }
                response.StatusCode = (int)result.StatusCode;
                response.ContentType = result.ContentType ?? Config.DefaultContentType;
                response.ContentLength64 = body.Length;
                body.WriteTo(response.OutputStream);
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }
    }
}
