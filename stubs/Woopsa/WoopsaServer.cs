// Stand-in for the Woopsa library: WoopsaServer, a Woopsa server that publishes an object model by
// reflection under http://localhost:<port><routePrefix>/ with the verbs meta, read, write and invoke.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;

namespace Woopsa
{
    /// <summary>
    /// Serves the object model of <c>root</c>, published as <c>rootType</c>, at
    /// <c>http://localhost:port{routePrefix}/{verb}/{path}</c>. Every request resolves its path
    /// anew (the model changes) and is served on its own thread, so a slow invoke does not hold
    /// up other requests.
    /// </summary>
    public class WoopsaServer : IDisposable
    {
        private readonly object _root;
        private readonly Type _rootType;
        private readonly WoopsaReflector _reflector = new WoopsaReflector(WoopsaConverters.Default);
        private readonly WoopsaHttpServer _httpServer;

        public WoopsaServer(object root, Type rootType, int port, string routePrefix)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _rootType = rootType ?? root.GetType();
            Port = port;
            RoutePrefix = "/" + (routePrefix ?? "").Trim('/');
            if (RoutePrefix == "/")
            {
                RoutePrefix = "";
            }

            _httpServer = new WoopsaHttpServer(port, Serve);
        }

        public int Port { get; }

        /// <summary>
        /// The route prefix, starting with "/" and without a trailing "/" ("" when none).
        /// </summary>
        public string RoutePrefix { get; }

        public void Dispose()
        {
            _httpServer.Dispose();
        }

        /// <summary>
        /// The status code and JSON body of the answer to a request (an empty body for a void
        /// invoke). Errors answer {"Error":true,"Message":...,"Type":...}: 404 for an unknown
        /// element, 400 for an invalid request, 500 for an exception of the published object
        /// (its own message and type name).
        /// </summary>
        private KeyValuePair<int, string> Serve(WoopsaHttpRequest request)
        {
            try
            {
                return new KeyValuePair<int, string>(200, Answer(request));
            }
            catch (Exception ex)
            {
                Exception error = Unwrap(ex);
                int status = error is WoopsaNotFoundException ? 404 : error is WoopsaInvalidOperationException ? 400 : 500;
                var answer = new OrderedDictionary
                {
                    { "Error", true },
                    { "Message", error.Message },
                    { "Type", error.GetType().Name }
                };
                return new KeyValuePair<int, string>(status, WoopsaJsonData.Serialize(answer));
            }
        }

        private static Exception Unwrap(Exception ex)
        {
            while (true)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                else if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                {
                    ex = aggregate.InnerExceptions[0];
                }
                else
                {
                    return ex;
                }
            }
        }

        /// <summary>
        /// The JSON answer to a request, or null for an empty answer (void invoke).
        /// </summary>
        private string Answer(WoopsaHttpRequest request)
        {
            string path = request.Path;
            if (!path.StartsWith(RoutePrefix + "/", StringComparison.Ordinal))
            {
                throw new WoopsaNotFoundException($"{path} is outside the route prefix {RoutePrefix}");
            }

            var segments = path.Substring(RoutePrefix.Length)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToList();
            if (segments.Count == 0)
            {
                throw new WoopsaNotFoundException("No Woopsa verb in the request; expected meta, read, write or invoke");
            }

            string verb = segments[0].ToLowerInvariant();
            segments.RemoveAt(0);
            switch (verb)
            {
                case "meta":
                    return Meta(_reflector.Resolve(_root, _rootType, segments));
                case "read":
                    return Read(segments);
                case "write":
                    return Write(segments, request.Form);
                case "invoke":
                    return Invoke(segments, request.Form);
                default:
                    throw new WoopsaNotFoundException($"Unknown Woopsa verb '{verb}'; expected meta, read, write or invoke");
            }
        }

        private string Meta(WoopsaNode node)
        {
            var properties = new List<object>();
            var methods = new List<object>();
            if (!node.IsList)
            {
                var published = _reflector.GetPublishedType(node.Type);
                foreach (var property in published.Properties.Where(p => p.Kind == WoopsaMemberKind.Value))
                {
                    properties.Add(new OrderedDictionary
                    {
                        { "Name", property.Name },
                        { "Type", property.ValueType.ToString() },
                        { "ReadOnly", property.ReadOnly }
                    });
                }

                foreach (var method in published.Methods)
                {
                    methods.Add(new OrderedDictionary
                    {
                        { "Name", method.Name },
                        { "ReturnType", method.ReturnType.ToString() },
                        {
                            "ArgumentInfos",
                            method.Parameters.Select((p, i) => new OrderedDictionary
                            {
                                { "Name", p.Name },
                                { "Type", method.ParameterTypes[i].ToString() }
                            }).ToList()
                        }
                    });
                }
            }

            return WoopsaJsonData.Serialize(new OrderedDictionary
            {
                { "Name", node.Name },
                { "Items", _reflector.ChildNames(node) },
                { "Properties", properties },
                { "Methods", methods }
            });
        }

        private WoopsaPublishedProperty FindProperty(List<string> segments, out WoopsaNode node)
        {
            if (segments.Count == 0)
            {
                throw new WoopsaInvalidOperationException("No property path given");
            }

            string name = segments[segments.Count - 1];
            node = _reflector.Resolve(_root, _rootType, segments.Take(segments.Count - 1).ToList());
            var property = node.IsList ? null : _reflector.GetPublishedType(node.Type).FindProperty(name);
            if (property == null)
            {
                throw new WoopsaNotFoundException($"Woopsa property /{string.Join("/", segments)} not found");
            }

            if (property.Kind != WoopsaMemberKind.Value)
            {
                throw new WoopsaInvalidOperationException($"/{string.Join("/", segments)} is a Woopsa object, not a property");
            }

            return property;
        }

        private string Read(List<string> segments)
        {
            var property = FindProperty(segments, out WoopsaNode node);
            return ValueAnswer(property.Property.GetValue(node.Instance), property.ValueType);
        }

        private string Write(List<string> segments, NameValueCollection form)
        {
            var property = FindProperty(segments, out WoopsaNode node);
            if (property.ReadOnly)
            {
                throw new WoopsaInvalidOperationException($"Woopsa property /{string.Join("/", segments)} is read-only");
            }

            string text = form["value"] ?? throw new WoopsaInvalidOperationException("The form field 'value' is missing");
            property.Property.SetValue(node.Instance, _reflector.Converters.FromText(text, property.Property.PropertyType));
            return ValueAnswer(property.Property.GetValue(node.Instance), property.ValueType);
        }

        private string Invoke(List<string> segments, NameValueCollection form)
        {
            if (segments.Count == 0)
            {
                throw new WoopsaInvalidOperationException("No method path given");
            }

            string name = segments[segments.Count - 1];
            var node = _reflector.Resolve(_root, _rootType, segments.Take(segments.Count - 1).ToList());
            var method = node.IsList ? null : _reflector.GetPublishedType(node.Type).FindMethod(name);
            if (method == null)
            {
                throw new WoopsaNotFoundException($"Woopsa method /{string.Join("/", segments)} not found");
            }

            var arguments = new object[method.Parameters.Length];
            for (int i = 0; i < arguments.Length; i++)
            {
                var parameter = method.Parameters[i];
                string text = form[parameter.Name];
                if (text != null)
                {
                    arguments[i] = _reflector.Converters.FromText(text, parameter.ParameterType);
                }
                else if (parameter.HasDefaultValue)
                {
                    arguments[i] = parameter.DefaultValue;
                }
                else
                {
                    throw new WoopsaInvalidOperationException($"Argument '{parameter.Name}' of method {name} is missing");
                }
            }

            object result = _reflector.Invoke(method, node.Instance, arguments);
            return method.ReturnType == WoopsaValueType.Null ? null : ValueAnswer(result, method.ReturnType);
        }

        private string ValueAnswer(object value, WoopsaValueType type)
        {
            return WoopsaJsonData.Serialize(new OrderedDictionary
            {
                { "Value", _reflector.Converters.ToJsonValue(value) },
                { "Type", type.ToString() }
            });
        }
    }
}
