/*
 * Entry point that runs GeneralService under Topshelf. It uses Linux hosting where available, runs
 * as local system with automatic start, uses Serilog, and logs host exceptions with a logger
 * created before the host starts.
 */
using Topshelf;
using Topshelf.Serilog;
using WindToolsService.Common;
using Common.Logging;
using Topshelf.Linux;
using Common.Tools;

namespace WindToolsService
{
    class Program
    {
        static void Main(string[] args)
        {
            SerilogProvider serilogProvider = SerilogProvider.Instance;
            var logger = serilogProvider.GetLogger<Program>();
            logger.Info("Starting.....");

            // HostFactory.Run blocks until the host exits and returns its exit code.
            var exitCode = HostFactory.Run(x =>
            {
                x.UseLinuxIfAvailable();
                x.OnException((ex) =>
                {
                    // The exception goes in as the logged exception, and its message fills the
                    // format placeholder.
                    logger.ErrorFormat("Failed to start {0}", ex, ex.Message);
                });

                x.Service<GeneralService>();
                x.RunAsLocalSystem();

                x.SetDescription("WindTools Service");
                // Both names come from GeneralService's namespace, so renaming that namespace
                // changes the installed service's name.
                x.SetDisplayName(typeof(GeneralService).Namespace);
                x.SetServiceName(typeof(GeneralService).Namespace);

                x.StartAutomatically();

                x.UseSerilog();
            });

            // The host's result becomes the process exit code, so a failed start or install is
            // not reported as success.
            System.Environment.ExitCode = (int)exitCode;
        }
    }
}
