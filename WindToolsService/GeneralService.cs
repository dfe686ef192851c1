/*
 * Runs the service's lifecycle. Start reads three config sections, starts logging, connects a
 * J1939 pub-sub client and subscribes it to two PGNs, picks a socket factory for the platform,
 * loads the app config, builds a worker factory from all of these, and then starts a Nancy web
 * host with that factory. Stop shuts things down in order: the web host, the device connection
 * manager, the get/set engine, and then the bus client. The fields carry what Start creates over
 * to Stop, so Stop relies on Start having run. Received J1939 messages are only logged.
 */
using Common.Logging;
using RenviRio.Communication;
using RenviRio.Communication.BluetoothClassic;
using RenviRio.Communication.BluetoothClassic.Windows;
using j1939PubSubClient;
using j1939PubSubClient.Common;
using WindToolsService.Common;
using System;
using System.Configuration;
using System.Reflection;
using Topshelf;
using WindToolsWebService;
using RenviRio.Parameters;
using Common.Tools.Background;

namespace WindToolsService
{
    /// <summary>
    /// WinTools Service
    /// </summary>
    public class GeneralService : ServiceControl
    {
        #region private fields
        /// <summary>
        /// Version shown in the logs and passed to the web host through _versionInfo; unlike the
        /// title, it is not read from the assembly.
        /// </summary>
        private const string VERSION = "4.0.100.40";
        /// <summary>
        /// Assigned in Start; Stop and the message handler use it, so they need Start to have run
        /// first.
        /// </summary>
        private static ILog _logger;
        private NancyApp _nancyApp;
        private IWorkerFactory _workerfactory;
        private j1939Client _j1939Client;
        private ISocketFactory _socketFactory;
        private IBluetoothClassicAdapter _bluetoothClassicAdapter;
        private VersionInfo _versionInfo;
        private ApplicationConfiguration _appConfig;

        #endregion

        #region public methods
        /// <summary>
        ///     Start the service
        /// </summary>
        /// <param name="hostControl"></param>
        /// <returns></returns>
        public bool Start(HostControl hostControl)
        {
            // Only the catch around the web host start sets this to false; exceptions earlier in
            // Start leave the method instead.
            bool result = true;
            // get section of the config that names the j1939 connections
            var j1939Section = (J1939ConnectionStrings)ConfigurationManager.GetSection("J1939ConnectionStrings");
            // get section of the config that names the nancy host and address with port
            var nancyConfigSection = (NancyConfigs)ConfigurationManager.GetSection("NancyConfigs");
            // get section of the config that selects the app config
            var appConfigSelectorSection = (AppConfigFactorySelector)ConfigurationManager.GetSection("AppConfigFactorySelector");

            // start serilog and use common logging logger
            SerilogProvider serilog = SerilogProvider.Instance;
            _logger = serilog.GetLogger<GeneralService>();
            _logger.InfoFormat("WindTools Service Starting");

            // The title comes from the executing assembly's title attribute, while the version is
            // the constant above.
            var assembly = Assembly.GetExecutingAssembly();
            _versionInfo = new VersionInfo
            {
                Title = assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title,
                Version = VERSION
            };
            // Used twice: it is logged, and its Platform chooses the socket factory below.
            var os = Environment.OSVersion;
            _logger.InfoFormat("WindTools Service Starting {0} {1} on {2}",
                _versionInfo.Version,
                _versionInfo.Title,
                os.VersionString);

            // get a background poll factory
            var factory = new BackgroundThreadPollFactory();
            //start J1939PubSub
            _j1939Client = new j1939Client(serilog, factory, "WindTools", 30u, 10);
            // Uses the transmit and subscribe connections named in config; the subscription and
            // handler hookup come after the connect.
            _j1939Client.Connect(j1939Section.TxConnection, j1939Section.SubConnection);

            // The handler attached next logs each message received for these PGNs.
            _j1939Client.SubscribeToPGNs(new uint[] { 60928u, 61184u });
            _j1939Client.J1939MessageReceived += j1939Client_J1939MessageReceived;

            // On Unix the adapter field stays null and is passed to the worker factory that way;
            // other platforms get console sockets and a Bluetooth Classic adapter.
            if (os.Platform == PlatformID.Unix)
            {
                _socketFactory = new SocketFactory(PlatformSocketType.Linux);
            }
            else
            {
                _socketFactory = new SocketFactory(PlatformSocketType.Console);
                _bluetoothClassicAdapter = new BluetoothClassicAdapter();
            }

            // get the App COnfig
            AppConfigFactory.GetAppConfigByConfigNameAndVersion(appConfigSelectorSection.ConfigName,
                                                                appConfigSelectorSection.ConfigVersion,
                                                                out _appConfig);

            /* Inject dependencies into Worker Factory */
            _workerfactory = new WorkerFactory(serilog,
                                               _socketFactory,
                                               _j1939Client,
                                               new SerialPortFactory(),
                                               _bluetoothClassicAdapter,
                                               _appConfig,
                                               factory);

            // start Nancy
            try
            {
                // Built last because it takes the worker factory, which needs every dependency
                // created above.
                _nancyApp = new NancyApp(nancyConfigSection.Address,
                                         _versionInfo,
                                         _workerfactory);

                _logger.InfoFormat("Starting Nancy {0}", nancyConfigSection.Address);
                _nancyApp.Start();
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught; any other exception from the web host
                // leaves Start uncaught.
                _logger.Error("Failed to start the TCP session", ex);
                // Stop is not called after a failed start, so the connected bus client is
                // released here.
                _j1939Client.Dispose();
                // Returning false tells Topshelf that the start failed.
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Stop the Service
        /// </summary>
        /// <param name="hostControl"></param>
        /// <returns></returns>
        public bool Stop(HostControl hostControl)
        {
            // All steps share one try, so an exception in any step skips every later one,
            // including disposing the bus client; the error is logged and Stop still returns true.
            try
            {
                _logger.Info("Stopping Nancy");
                _nancyApp.Stop();

                _logger.Info("Stopping DeviceConnectionManager");
                // The manager is taken from the worker factory and cast to the base interface to
                // reach Stop.
                var deviceCtrlMgr = (IBaseDeviceConnectionManager)_workerfactory.GetDeviceConnectionManager();
                deviceCtrlMgr.Stop();

                _logger.Info("Stopping GetSetEngine");
                // The get/set engine stops before the bus client is disposed.
                _workerfactory.GetParameterManager().GetSetEngine.Stop();
                _logger.Info("Stopping j1939Client");
                _j1939Client.Dispose();

                _logger.Info("Logger Stopped");
            }
            catch (Exception ex)
            {
                _logger.Error("Stop error", ex);
            }
            // Always true, so the host treats the stop as successful even after a logged error.
            return true;
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Attached in Start after subscribing; it only logs the message text.
        /// </summary>
        private void j1939Client_J1939MessageReceived(object sender, J1939Message e)
        {
            _logger.InfoFormat("Received Message {0}", e.ToString());
        }
        #endregion
    }
}
