// Stand-in for what IIS gives a WCF service in ASP.NET compatibility mode, which Mono's WCF under
// ASP.NET lacks: HttpContext.Current inside operations, the session, an empty reply for void
// operations, a 400 reply for a body that does not fit, the service behaviour dataContractSerializer,
// IIS's default authentication, each request handed to the endpoint whose address it names, and
// the status and headers an operation sets applied on every endpoint.
// Registrations adds these to the served copy of web.config.
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Web.SessionState;
using System.Xml;

namespace IisHost
{
    /// <summary>Makes ASP.NET load the session for .svc requests.</summary>
    public class SessionModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostMapRequestHandler += (sender, e) =>
            {
                HttpContext context = application.Context;
                if (context.Handler != null && !(context.Handler is IRequiresSessionState)
                    && context.Request.FilePath.EndsWith(".svc", StringComparison.OrdinalIgnoreCase))
                {
                    context.Handler = new SessionHandler(context.Handler);
                }
            };
        }

        public void Dispose()
        {
        }
    }

    public class SessionHandler : IHttpHandler, IRequiresSessionState
    {
        private readonly IHttpHandler _handler;

        public SessionHandler(IHttpHandler handler)
        {
            _handler = handler;
        }

        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            _handler.ProcessRequest(context);
        }
    }

    public class EndpointsBehaviorElement : BehaviorExtensionElement
    {
        public override Type BehaviorType { get { return typeof(EndpointsBehavior); } }

        protected override object CreateBehavior()
        {
            return new EndpointsBehavior();
        }
    }

    /// <summary>
    /// Gives every endpoint of the service HttpContextBehavior, and opens the listeners with the
    /// longest address first. Mono's ASP.NET hosting looks a request's listeners up by its URL,
    /// then by its URL less the last segment; a listener opened after one at its own address less
    /// the last segment joins that one's listeners, and the first of them takes every POST.
    /// </summary>
    public class EndpointsBehavior : IServiceBehavior
    {
        public void Validate(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
            foreach (ServiceEndpoint endpoint in serviceDescription.Endpoints)
            {
                if (endpoint.Behaviors.Find<HttpContextBehavior>() == null)
                {
                    endpoint.Behaviors.Add(new HttpContextBehavior());
                }
            }
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
            var dispatchers = serviceHostBase.ChannelDispatchers.OrderByDescending(d => d.Listener.Uri.AbsolutePath.Length).ToList();
            serviceHostBase.ChannelDispatchers.Clear();
            dispatchers.ForEach(serviceHostBase.ChannelDispatchers.Add);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase,
            System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }
    }

    public class HttpContextBehavior : IEndpointBehavior
    {
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Only the REST endpoint answers a void operation with an empty body and a body that
            // does not fit with 400; the SOAP endpoint answers with its envelopes and faults.
            bool web = endpoint.Behaviors.Find<WebHttpBehavior>() != null;
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                OperationDescription description = endpoint.Contract.Operations.Find(operation.Name);
                bool isVoid = web && description != null && description.SyncMethod != null && description.SyncMethod.ReturnType == typeof(void);
                operation.CallContextInitializers.Add(new HttpContextInitializer(web, isVoid));
            }
            if (web)
            {
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new FaultReply());
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// The service behaviour dataContractSerializer. Mono's own element makes an endpoint behaviour,
    /// which its service host cannot take as a service behaviour; this one sets the same values on
    /// the serializer of every operation.
    /// </summary>
    public class DataContractSerializerElement : BehaviorExtensionElement
    {
        [ConfigurationProperty("maxItemsInObjectGraph", DefaultValue = 65536)]
        public int MaxItemsInObjectGraph { get { return (int)this["maxItemsInObjectGraph"]; } }

        public override Type BehaviorType { get { return typeof(DataContractSerializerBehavior); } }

        protected override object CreateBehavior()
        {
            return new DataContractSerializerBehavior { MaxItemsInObjectGraph = MaxItemsInObjectGraph };
        }
    }

    public class DataContractSerializerBehavior : IServiceBehavior
    {
        public int MaxItemsInObjectGraph;

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
            foreach (ServiceEndpoint endpoint in serviceDescription.Endpoints)
            {
                foreach (OperationDescription operation in endpoint.Contract.Operations)
                {
                    var serializer = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                    if (serializer != null)
                    {
                        serializer.MaxItemsInObjectGraph = MaxItemsInObjectGraph;
                    }
                }
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase,
            System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
        }
    }

    /// <summary>Sets the request's HttpContext for the operation and restores the previous one after it.</summary>
    public class HttpContextInitializer : ICallContextInitializer
    {
        private const BindingFlags Field = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly bool _web, _isVoid;

        public HttpContextInitializer(bool web, bool isVoid)
        {
            _web = web;
            _isVoid = isVoid;
        }

        public object BeforeInvoke(System.ServiceModel.InstanceContext instanceContext, System.ServiceModel.IClientChannel channel, Message message)
        {
            HttpContext previous = HttpContext.Current;
            HttpContext.Current = RequestHttpContext();
            if (_isVoid)
            {
                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
            }
            return previous;
        }

        /// <summary>The HttpContext of the request the current operation context answers.</summary>
        public static HttpContext RequestHttpContext()
        {
            object requestContext = System.ServiceModel.OperationContext.Current.RequestContext;
            object info = requestContext.GetType().GetField("context", Field).GetValue(requestContext);
            return (HttpContext)info.GetType().GetField("ctx", Field).GetValue(info);
        }

        public void AfterInvoke(object correlationState)
        {
            HttpContext.Current = (HttpContext)correlationState;
            if (!_web)
            {
                // Mono applies the status and headers an operation sets through WebOperationContext
                // on webHttp endpoints only; IIS's WCF applies them on every HTTP endpoint.
                OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
                var property = new HttpResponseMessageProperty { StatusCode = response.StatusCode };
                property.Headers.Add(response.Headers);
                System.ServiceModel.OperationContext.Current.OutgoingMessageProperties[HttpResponseMessageProperty.Name] = property;
            }
        }
    }

    /// <summary>
    /// Answers a request that fails outside the operation (a body that does not fit its parameters)
    /// with an empty 400 reply, as IIS does; Mono cannot write the fault and ends the process.
    /// </summary>
    public class FaultReply : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            // Called once with the request's operation context, and once more after Mono failed to
            // write its fault; the status set first is what the client gets.
            if (System.ServiceModel.OperationContext.Current != null)
            {
                HttpContextInitializer.RequestHttpContext().Response.StatusCode = 400;
            }
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }
    }

    /// <summary>Adds the module and the behaviours to a web.config, where missing.</summary>
    public static class Registrations
    {
        public const string ServiceBehavior = "ServiceBehavior";
        public const string ExtensionName = "iisHostHttpContext";

        public static void AddTo(string webConfig)
        {
            var doc = new XmlDocument();
            doc.Load(webConfig);
            XmlElement root = doc.DocumentElement;
            bool changed = false;

            XmlElement web = Child(root, "system.web", null, null, ref changed);
            // IIS's default; Mono's own default (Forms) turns an Unauthorized answer into a redirect.
            XmlElement authentication = Child(web, "authentication", null, null, ref changed);
            if (!authentication.HasAttribute("mode"))
            {
                authentication.SetAttribute("mode", "Windows");
            }
            XmlElement modules = Child(web, "httpModules", null, null, ref changed);
            Child(modules, "add", "name", "IisHostSession", ref changed).SetAttribute("type", typeof(SessionModule).FullName + ", IisHost");

            XmlElement model = Child(root, "system.serviceModel", null, null, ref changed);
            XmlElement extensions = Child(Child(model, "extensions", null, null, ref changed), "behaviorExtensions", null, null, ref changed);
            Child(extensions, "add", "name", ExtensionName, ref changed).SetAttribute("type", typeof(EndpointsBehaviorElement).AssemblyQualifiedName);
            Child(extensions, "remove", "name", "dataContractSerializer", ref changed);
            Child(extensions, "add", "name", "dataContractSerializer", ref changed).SetAttribute("type", typeof(DataContractSerializerElement).AssemblyQualifiedName);

            XmlElement behaviors = Child(Child(model, "behaviors", null, null, ref changed), "serviceBehaviors", null, null, ref changed);
            Child(Child(behaviors, "behavior", "name", ServiceBehavior, ref changed), ExtensionName, null, null, ref changed);

            if (changed)
            {
                doc.Save(webConfig);
            }
        }

        private static XmlElement Child(XmlElement parent, string name, string key, string value, ref bool changed)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node.Name == name && (key == null || ((XmlElement)node).GetAttribute(key) == value))
                {
                    return (XmlElement)node;
                }
            }
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            if (key != null)
            {
                element.SetAttribute(key, value);
            }
            changed = true;
            return (XmlElement)parent.AppendChild(element);
        }
    }
}
