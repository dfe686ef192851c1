// Stand-in for the Nancy web framework (no registry serves it): bootstrapper, pipelines, conventions, status code handlers and the TinyIoC container.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Extensions;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;
using Newtonsoft.Json;

namespace Nancy
{
    /// <summary>
    /// Sets the application up: override to register services, add conventions and hook each request's pipelines.
    /// </summary>
    public class DefaultNancyBootstrapper
    {
        internal TinyIoCContainer Container { get; private set; }

        internal NancyConventions Conventions { get; private set; }

        /// <summary>
        /// Registers the application's services. The defaults (a plain <see cref="JsonSerializer"/> and the
        /// <see cref="DefaultResponseNegotiator"/>) are registered before, so they can be replaced.
        /// </summary>
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        /// <summary>
        /// Adds conventions such as static content folders.
        /// </summary>
        protected virtual void ConfigureConventions(NancyConventions nancyConventions)
        {
        }

        /// <summary>
        /// Called at the start of each request to add to that request's pipelines.
        /// </summary>
        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        internal void Initialise()
        {
            Container = new TinyIoCContainer();
            Container.Register(new JsonSerializer());
            Container.Register<IResponseNegotiator, DefaultResponseNegotiator>();
            ConfigureApplicationContainer(Container);
            Conventions = new NancyConventions();
            ConfigureConventions(Conventions);
        }

        internal IPipelines StartRequest(NancyContext context)
        {
            var pipelines = new Pipelines();
            RequestStartup(Container, pipelines, context);
            return pipelines;
        }
    }
}

namespace Nancy.Bootstrapper
{
    /// <summary>
    /// The hooks of one request.
    /// </summary>
    public interface IPipelines
    {
        /// <summary>
        /// Run after the response is made (also for errors and status code handler responses); may change <see cref="NancyContext.Response"/>.
        /// </summary>
        Pipeline<Action<NancyContext>> AfterRequest { get; }

        /// <summary>
        /// Run in order when a route throws; the first non-null result becomes the response, otherwise the status is 500.
        /// </summary>
        Pipeline<Func<NancyContext, Exception, object>> OnError { get; }
    }

    /// <summary>
    /// An ordered list of hooks.
    /// </summary>
    public class Pipeline<TItem>
    {
        internal List<TItem> Items { get; } = new List<TItem>();

        /// <summary>
        /// Appends a hook.
        /// </summary>
        public void AddItemToEndOfPipeline(TItem item)
        {
            Items.Add(item);
        }
    }

    internal sealed class Pipelines : IPipelines
    {
        public Pipeline<Action<NancyContext>> AfterRequest { get; } = new Pipeline<Action<NancyContext>>();

        public Pipeline<Func<NancyContext, Exception, object>> OnError { get; } = new Pipeline<Func<NancyContext, Exception, object>>();
    }
}

namespace Nancy.Conventions
{
    /// <summary>
    /// The application's conventions.
    /// </summary>
    public class NancyConventions
    {
        /// <summary>
        /// The folders served as static files.
        /// </summary>
        public StaticContentsConventions StaticContentsConventions { get; } = new StaticContentsConventions();
    }

    /// <summary>
    /// Folders whose files are served for GET requests below the folder's own path.
    /// </summary>
    public class StaticContentsConventions
    {
        private readonly List<string> _directories = new List<string>();

        /// <summary>
        /// Serves GET /<paramref name="requestedPath"/>/file from the folder of the same name, looked up under the application folder
        /// (AppContext.BaseDirectory) and, when it is not there, under the file system root.
        /// </summary>
        public void AddDirectory(string requestedPath)
        {
            _directories.Add(string.Join("/", requestedPath.SplitPath()));
        }

        /// <summary>
        /// A response with the file a path names, or null when no folder has it.
        /// </summary>
        internal Response Find(string path)
        {
            string relative = string.Join("/", path.SplitPath());
            foreach (var directory in _directories.Where(d => d.Length > 0 && relative.StartsWith(d + "/", StringComparison.Ordinal)))
            {
                foreach (var root in new[] { AppContext.BaseDirectory, Path.GetPathRoot(AppContext.BaseDirectory) })
                {
                    string folder = Path.GetFullPath(Path.Combine(root, directory)) + Path.DirectorySeparatorChar;
                    string file = Path.GetFullPath(Path.Combine(folder, relative.Substring(directory.Length + 1)));
                    if (file.StartsWith(folder, StringComparison.Ordinal) && File.Exists(file))
                    {
                        return new StreamResponse(() => File.OpenRead(file), MimeTypes.GetMimeType(file));
                    }
                }
            }
            return null;
        }
    }
}

namespace Nancy.ErrorHandling
{
    /// <summary>
    /// Replaces or changes the response for some status codes; implementations in the loaded assemblies are found and
    /// built (by constructor injection) when the host starts, and the first that handles a code is used.
    /// </summary>
    public interface IStatusCodeHandler
    {
        /// <summary>
        /// Whether this handler deals with the code.
        /// </summary>
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);

        /// <summary>
        /// Handles it, usually by setting <see cref="NancyContext.Response"/>.
        /// </summary>
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>
    /// A small dependency container: registered instances, registered type pairs (one lazily built instance each) and
    /// unregistered concrete classes built anew by constructor injection.
    /// </summary>
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        /// <summary>
        /// Registers an instance under its static type.
        /// </summary>
        public void Register<RegisterType>(RegisterType instance)
            where RegisterType : class
        {
            _factories[typeof(RegisterType)] = () => instance;
        }

        /// <summary>
        /// Registers an implementation for a type; it is built on first use and then reused.
        /// </summary>
        public void Register<RegisterType, RegisterImplementation>()
            where RegisterType : class
            where RegisterImplementation : class, RegisterType
        {
            var instance = new Lazy<object>(() => Build(typeof(RegisterImplementation)));
            _factories[typeof(RegisterType)] = () => instance.Value;
        }

        /// <summary>
        /// The registered object for a type, or a new instance of an unregistered concrete class.
        /// </summary>
        internal object Resolve(Type type)
        {
            if (_factories.TryGetValue(type, out Func<object> factory))
            {
                return factory();
            }
            if (type.IsClass && !type.IsAbstract && type != typeof(string))
            {
                return Build(type);
            }
            throw new InvalidOperationException("Unable to resolve type " + type.FullName);
        }

        /// <summary>
        /// Builds a type with the public constructor that has the most parameters the container can supply.
        /// </summary>
        private object Build(Type type)
        {
            Exception failure = null;
            foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                object[] arguments;
                try
                {
                    arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
                }
                catch (InvalidOperationException ex)
                {
                    failure = ex;
                    continue;
                }
                try
                {
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
            throw new InvalidOperationException("Unable to build type " + type.FullName, failure);
        }
    }
}
