// Stand-in for the Nancy web framework (no registry serves it): modules that declare routes, and the view lookup.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Extensions;
using Nancy.Responses.Negotiation;
using Nancy.Validation;
using Nancy.ViewEngines;

namespace Nancy
{
    /// <summary>
    /// Base class of the web modules: the constructor declares routes with Get/Post. A new instance serves each request.
    /// </summary>
    public abstract class NancyModule
    {
        /// <summary>
        /// The routes declared by the constructor, in order.
        /// </summary>
        internal List<Route> Routes { get; } = new List<Route>();

        /// <summary>
        /// The current request's context.
        /// </summary>
        public NancyContext Context { get; set; }

        /// <summary>
        /// The current request.
        /// </summary>
        public Request Request => Context?.Request;

        /// <summary>
        /// Starts a negotiated response (model, status code, content type).
        /// </summary>
        public Negotiator Negotiate => new Negotiator(Context);

        /// <summary>
        /// Renders views: <c>View["app"]</c> serves Views/app.html beside the executing assembly.
        /// </summary>
        public ViewRenderer View { get; } = new ViewRenderer();

        /// <summary>
        /// The current request's validation result (the same object as <see cref="NancyContext.ModelValidationResult"/>).
        /// </summary>
        public ModelValidationResult ModelValidationResult
        {
            get
            {
                return Context.ModelValidationResult;
            }
            set
            {
                Context.ModelValidationResult = value;
            }
        }

        /// <summary>
        /// Declares a GET route with a synchronous handler; <c>{name}</c> segments are captured into the handler's parameters.
        /// </summary>
        public void Get(string path, Func<dynamic, object> action)
        {
            AddRoute("GET", path, (parameters, token) => Task.FromResult(action(parameters)));
        }

        /// <summary>
        /// Declares a GET route with an asynchronous handler.
        /// </summary>
        public void Get(string path, Func<dynamic, Task<object>> action)
        {
            AddRoute("GET", path, (parameters, token) => action(parameters));
        }

        /// <summary>
        /// Declares a GET route with an asynchronous handler that gets the request's cancellation token.
        /// </summary>
        public void Get(string path, Func<dynamic, CancellationToken, Task<object>> action)
        {
            AddRoute("GET", path, (parameters, token) => action(parameters, token));
        }

        /// <summary>
        /// Declares a POST route with a synchronous handler.
        /// </summary>
        public void Post(string path, Func<dynamic, object> action)
        {
            AddRoute("POST", path, (parameters, token) => Task.FromResult(action(parameters)));
        }

        /// <summary>
        /// Declares a POST route with an asynchronous handler.
        /// </summary>
        public void Post(string path, Func<dynamic, Task<object>> action)
        {
            AddRoute("POST", path, (parameters, token) => action(parameters));
        }

        /// <summary>
        /// Declares a POST route with an asynchronous handler that gets the request's cancellation token.
        /// </summary>
        public void Post(string path, Func<dynamic, CancellationToken, Task<object>> action)
        {
            AddRoute("POST", path, (parameters, token) => action(parameters, token));
        }

        private void AddRoute(string method, string path, Func<DynamicDictionary, CancellationToken, Task<object>> handler)
        {
            Routes.Add(new Route(method, path.SplitPath(), handler));
        }
    }

    /// <summary>
    /// One declared route: method, path segments (literal or <c>{name}</c>) and handler.
    /// </summary>
    internal sealed class Route
    {
        internal Route(string method, string[] segments, Func<DynamicDictionary, CancellationToken, Task<object>> handler)
        {
            Method = method;
            Segments = segments;
            Handler = handler;
        }

        internal string Method { get; }

        internal string[] Segments { get; }

        internal Func<DynamicDictionary, CancellationToken, Task<object>> Handler { get; }

        /// <summary>
        /// Matches path segments case-insensitively; returns the captured parameters and the number of literal segments, or null.
        /// </summary>
        internal DynamicDictionary Match(string[] path, out int literals)
        {
            literals = 0;
            if (path.Length != Segments.Length)
            {
                return null;
            }
            var parameters = new DynamicDictionary();
            for (int i = 0; i < path.Length; i++)
            {
                string segment = Segments[i];
                if (segment.Length > 2 && segment[0] == '{' && segment[segment.Length - 1] == '}')
                {
                    parameters[segment.Substring(1, segment.Length - 2)] = path[i];
                }
                else if (string.Equals(segment, path[i], StringComparison.OrdinalIgnoreCase))
                {
                    literals++;
                }
                else
                {
                    return null;
                }
            }
            return parameters;
        }
    }

    /// <summary>
    /// Finds and renders views from the Views folder beside the executing assembly.
    /// </summary>
    public class ViewRenderer
    {
        /// <summary>
        /// An HTML response with Views/<paramref name="viewName"/>.html; throws <see cref="ViewNotFoundException"/> when there is no such file.
        /// </summary>
        public object this[string viewName]
        {
            get
            {
                string file = Path.Combine(AppContext.BaseDirectory, "Views", viewName + ".html");
                if (!File.Exists(file))
                {
                    throw new ViewNotFoundException(viewName, file);
                }
                byte[] html = File.ReadAllBytes(file);
                return new Response { ContentType = "text/html; charset=utf-8", Contents = stream => stream.Write(html, 0, html.Length) };
            }
        }
    }
}

namespace Nancy.ViewEngines
{
    /// <summary>
    /// Thrown when a view file cannot be found.
    /// </summary>
    public class ViewNotFoundException : Exception
    {
        /// <summary>
        /// Creates the exception for a view name and the file that was looked for.
        /// </summary>
        public ViewNotFoundException(string viewName, string location)
            : base("Unable to locate view '" + viewName + "' (looked for " + location + ")")
        {
        }
    }
}

namespace Nancy.Extensions
{
    /// <summary>
    /// Path and type-scanning helpers used by the routing, static content and discovery code.
    /// </summary>
    internal static class NancyExtensions
    {
        /// <summary>
        /// The non-empty segments of a path, so "api/x", "/api/x" and "/api/x/" are the same.
        /// </summary>
        internal static string[] SplitPath(this string path)
        {
            return (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The concrete types in the loaded assemblies that are assignable to <paramref name="baseType"/>.
        /// </summary>
        internal static IEnumerable<Type> ConcreteTypesOf(this Type baseType)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }
                foreach (var type in types)
                {
                    if (type != null && type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && baseType.IsAssignableFrom(type))
                    {
                        yield return type;
                    }
                }
            }
        }
    }
}
