/*
 * Self-hosts the Nancy application on one URI, using a Bootstrapper built on a ControllerContainer
 * made from the version info and worker factory; RewriteLocalhost lets a localhost URI listen on
 * all host names.
 */
using Nancy.Hosting.Self;
using System;
using WindToolsService.Common;
using WindToolsWebService.Controllers;

namespace WindToolsWebService
{
    public class NancyApp
    {
        private readonly NancyHost _host;

        public NancyApp(string uri, VersionInfo versionInfo, IWorkerFactory workerFactory)
        {
            var bootstrapper = new Bootstrapper(new ControllerContainer(versionInfo, workerFactory));
            _host = new NancyHost(bootstrapper, new HostConfiguration { RewriteLocalhost = true }, new Uri(uri));
        }

        public void Start()
        {
            _host.Start();
        }

        public void Stop()
        {
            _host.Stop();
        }
    }
}
