/*
 * Builds one instance of each web-facing controller from a single worker factory and exposes them
 * as properties. All controllers share one log provider taken from the factory. The configuration
 * controller is created before the bulk operations controller and handed to it, so a config
 * produced by a bulk run is applied through the same instance that callers use.
 */
using Common.Tools;
using WindToolsService.Common;

namespace WindToolsWebService.Controllers
{
	public class ControllerContainer : IControllerContainer
	{
		public ControllerContainer(VersionInfo versionInfo, IWorkerFactory workerFactory)
		{
			LogProvider = workerFactory.GetLogProvider();

			// PagesController receives the parameter manager's get/set engine rather than the
			// manager itself.
			this.PagesController = new PagesController(workerFactory.GetBackgroundPollFactory(), workerFactory.GetDeviceConnectionManager(), workerFactory.GetParameterManager().GetSetEngine, versionInfo, LogProvider);
			this.ParametersController = new ParametersController(workerFactory.GetParameterManager(), LogProvider);
			this.DeviceController = new DeviceConnectionManagerController(workerFactory.GetDeviceConnectionManager(), workerFactory.GetDeviceIndexer(), workerFactory, LogProvider);
			this.ReprogrammingController = new ReprogrammingController(workerFactory, LogProvider);
			this.FileOperationsController = new FileOperationsController(workerFactory, LogProvider);
			this.ConfigurationController = new ConfigurationController(workerFactory, LogProvider);
			this.TerminalAccessController = new TerminalAccessController(workerFactory.GetExpectedTcpDevices(), LogProvider);
			this.LogListenerController = new LogListenerController(workerFactory.GetLogListener());
			this.DeviceOperationsController = new DeviceOperationsController(workerFactory.GetDeviceConnectionManager(), LogProvider);
			// This line relies on ConfigurationController already being assigned above; moving it
			// earlier would pass null.
			this.BulkOperationsController = new BulkOperationsController(workerFactory.GetBulkOperationsManager(), ConfigurationController, LogProvider);
		}

		/// <summary>
		/// The setters are private, so the set of controllers is fixed once construction ends.
		/// </summary>
		public IDeviceConnectionManagerController DeviceController { get; private set; }
		public IParametersController ParametersController { get; private set; }
		public IReprogrammingController ReprogrammingController { get; private set; }
		public IFileOperationsController FileOperationsController { get; private set; }
		public IConfigurationController ConfigurationController { get; private set; }
		public ITerminalAccessController TerminalAccessController { get; private set; }
		public IPagesController PagesController { get; private set; }
		public ILogProvider LogProvider { get; private set; }
		public ILogListenerController LogListenerController { get; private set; }
		public IDeviceOperationsController DeviceOperationsController { get; private set; }
		public IBulkOperationsController BulkOperationsController { get; private set; }
	}
}
