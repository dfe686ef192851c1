// Stand-in for Topshelf (no registry serves it): runs one service as a console host until Ctrl+C, SIGTERM or process exit.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    /// <summary>
    /// How the host ended.
    /// </summary>
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        ServiceControlRequestFailed = 2
    }

    /// <summary>
    /// A service the host starts and stops.
    /// </summary>
    public interface ServiceControl
    {
        /// <summary>
        /// Starts the service; false means it failed to start.
        /// </summary>
        bool Start(HostControl hostControl);

        /// <summary>
        /// Stops the service.
        /// </summary>
        bool Stop(HostControl hostControl);
    }

    /// <summary>
    /// The host running a service, handed to its Start and Stop.
    /// </summary>
    public interface HostControl
    {
    }

    /// <summary>
    /// Runs a service configured by a callback.
    /// </summary>
    public static class HostFactory
    {
        /// <summary>
        /// Configures the host, starts the service, waits for Ctrl+C, SIGTERM or process exit and stops it.
        /// Exceptions from configuring, starting or stopping go to the OnException callback and give AbnormalExit.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            try
            {
                configure(configurator);
                return configurator.Run();
            }
            catch (Exception ex)
            {
                configurator.Log("Service " + configurator.ServiceName + " failed: " + ex.Message);
                configurator.ExceptionCallback?.Invoke(ex);
                return TopshelfExitCode.AbnormalExit;
            }
        }
    }

    /// <summary>
    /// The host's settings, set by the callback given to <see cref="HostFactory.Run"/>.
    /// </summary>
    public class HostConfigurator : HostControl
    {
        private Func<ServiceControl> _factory;

        internal HostConfigurator()
        {
        }

        internal Action<Exception> ExceptionCallback { get; private set; }

        internal string ServiceName { get; private set; } = "service";

        /// <summary>
        /// Where the host's own messages go; the console unless UseSerilog is called.
        /// </summary>
        internal Action<string> Log { get; set; } = Console.WriteLine;

        /// <summary>
        /// Calls <paramref name="callback"/> with exceptions from starting or stopping the service.
        /// </summary>
        public void OnException(Action<Exception> callback)
        {
            ExceptionCallback = callback;
        }

        /// <summary>
        /// The service to run, built with its parameterless constructor.
        /// </summary>
        public void Service<T>()
            where T : class, ServiceControl, new()
        {
            _factory = () => new T();
        }

        /// <summary>
        /// Accepted for compatibility; the console host runs as the current user.
        /// </summary>
        public void RunAsLocalSystem()
        {
        }

        /// <summary>
        /// Accepted for compatibility; the console host starts when run.
        /// </summary>
        public void StartAutomatically()
        {
        }

        /// <summary>
        /// Accepted for compatibility (a description for service managers).
        /// </summary>
        public void SetDescription(string description)
        {
        }

        /// <summary>
        /// Accepted for compatibility (a display name for service managers).
        /// </summary>
        public void SetDisplayName(string displayName)
        {
        }

        /// <summary>
        /// The service name used in the host's messages.
        /// </summary>
        public void SetServiceName(string serviceName)
        {
            ServiceName = serviceName;
        }

        internal TopshelfExitCode Run()
        {
            if (_factory == null)
            {
                throw new InvalidOperationException("No service was configured.");
            }
            ServiceControl service = _factory();
            var stopRequested = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            ConsoleCancelEventHandler onCancel = (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            EventHandler onExit = (sender, e) =>
            {
                stopRequested.Set();
                stopped.Wait(TimeSpan.FromSeconds(30));
            };
            Console.CancelKeyPress += onCancel;
            AppDomain.CurrentDomain.ProcessExit += onExit;
            try
            {
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                {
                    context.Cancel = true;
                    stopRequested.Set();
                }))
                {
                    if (!service.Start(this))
                    {
                        Log("Service " + ServiceName + " failed to start.");
                        return TopshelfExitCode.ServiceControlRequestFailed;
                    }
                    Log("Service " + ServiceName + " started; press Ctrl+C to stop.");
                    stopRequested.Wait();
                    Log("Stopping service " + ServiceName + ".");
                    service.Stop(this);
                    Log("Service " + ServiceName + " stopped.");
                    return TopshelfExitCode.Ok;
                }
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
                AppDomain.CurrentDomain.ProcessExit -= onExit;
                stopped.Set();
            }
        }
    }
}

namespace Topshelf.Linux
{
    /// <summary>
    /// Linux host selection.
    /// </summary>
    public static class LinuxConfigurationExtensions
    {
        /// <summary>
        /// Accepted for compatibility: the console host already runs on Linux.
        /// </summary>
        public static void UseLinuxIfAvailable(this HostConfigurator configurator)
        {
        }
    }
}

namespace Topshelf.Serilog
{
    /// <summary>
    /// Serilog logging for the host.
    /// </summary>
    public static class SerilogConfigurationExtensions
    {
        /// <summary>
        /// Sends the host's own messages to Serilog's static logger instead of the console.
        /// </summary>
        public static void UseSerilog(this HostConfigurator configurator)
        {
            configurator.Log = message => global::Serilog.Log.Information("{Message}", message);
        }
    }
}
