namespace WindToolsService.Common
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using global::Common.Tools;
    using global::Common.Tools.Background;
    using RenviRio.BulkOperations;
    using RenviRio.Communication;
    using RenviRio.Communication.BluetoothClassic;
    using RenviRio.Communication.ConnectionManager;
    using RenviRio.FileOperations;
    using RenviRio.LoggingInterface;
    using RenviRio.Parameters;
    using RenviRio.Reprogramming;
    using j1939PubSubClient.Common;

    /// <summary>
    /// A default implementation of IWorkerFactory
    /// </summary>
    public class WorkerFactory : IWorkerFactory
    {
        /// <summary>
        /// The appSettings key of the first expected TCP controller's address
        /// </summary>
        public const string FIRST_TCP_DEVICE_SETTING = "FirstTcpDeviceAddress";

        /// <summary>
        /// The provider object for ILog implementations
        /// </summary>
        private readonly ILogProvider _logProvider;

        /// <summary>
        /// The poller factory
        /// </summary>
        private readonly IBackgroundPollFactory _pollerFactory;

        /// <summary>
        /// The device connection manager
        /// </summary>
        private readonly DeviceConnectionManager _deviceConnectionManager;

        /// <summary>
        /// Contains a map of pgn to logical controller index
        /// </summary>
        private readonly IDeviceIndexer _deviceIndexer;

        /// <summary>
        /// The singe instance of the paramater manager (singleton pattern)
        /// </summary>
        private IParameterManager _parameterManager;

        /// <summary>
        /// The singe instance of the log listener (singleton pattern)
        /// </summary>
        private ILogListener _logListener;

        /// <summary>
        /// The singe instance of the bulk operations manager (singleton pattern)
        /// </summary>
        private IBulkOperationsManager _bulkOperationsManager;

        /// <summary>
        /// The currently selected application configuration
        /// </summary>
        private ApplicationConfiguration _appConfig;

        /// <summary>
        /// Initializes a new instance of the WorkerFactory class
        /// </summary>
        /// <param name="logProvider">The provider object for ILog implementations</param>
        /// <param name="socketFactory">The socket factory</param>
        /// <param name="client">The j1939 client</param>
        /// <param name="serialPortFactory">The serial port factory</param>
        /// <param name="bluetoothClassicAdapter">The bluetooth classic adapter, may be null</param>
        /// <param name="appConfig">The currently selected app config</param>
        /// <param name="pollerFactory">The poller factory</param>
        public WorkerFactory(
            ILogProvider logProvider,
            ISocketFactory socketFactory,
            Ij1939Client client,
            ISerialPortFactory serialPortFactory,
            IBluetoothClassicAdapter bluetoothClassicAdapter,
            ApplicationConfiguration appConfig,
            IBackgroundPollFactory pollerFactory)
        {
            _logProvider = logProvider;
            _appConfig = appConfig;
            _pollerFactory = pollerFactory;
            // The indexer is built from the DeviceMaps of the config passed in, so appConfig must
            // not be null here.
            _deviceIndexer = new DeviceIndexer(_appConfig.DeviceMaps, logProvider);

            // Bluetooth Classic devices are only managed when an adapter is supplied. Otherwise
            // the overload without Bluetooth is used.
            if (bluetoothClassicAdapter != null)
            {
                // At construction the connection manager receives the fixed list from
                // GetExpectedTcpDevices, not the config's ExpectedTcpDevices. The AppConfig setter
                // later replaces that list.
                _deviceConnectionManager = new DeviceConnectionManager(logProvider, socketFactory, GetExpectedTcpDevices(), bluetoothClassicAdapter, client, serialPortFactory, pollerFactory, true);
            }
            else
            {
                _deviceConnectionManager = new DeviceConnectionManager(logProvider, socketFactory, GetExpectedTcpDevices(), client, serialPortFactory, pollerFactory, true);
            }
        }

        /// <summary>
        /// Gets or sets the information about currently selected app config, also updates all necessary calls like connection manager that rely on the dynamic nature of the app config
        /// </summary>
        public ApplicationConfiguration AppConfig
        {
            get 
            {
                return _appConfig;
            }
            set
            {
                _appConfig = value;
                // _parameterManager is created lazily, so GetParameterManager must have been
                // called before AppConfig is set.
                // The index maps are rebuilt against a snapshot of the devices connected at this
                // moment, before the engine rebuilds its device maps from the indexer.
                _deviceIndexer.UpdateIndexNameMaps(_appConfig.DeviceMaps, _deviceConnectionManager.ConnectedDevices.ToList());
                _parameterManager.GetSetEngine.AppConfig = _appConfig;
                // The config's list may be null. The flag passed alongside it tells the connection
                // manager whether a list was supplied.
                bool manuallyManageDevices = _appConfig.ExpectedTcpDevices != null;
                // The configuration's Bluetooth and serial filters are handed on here as well.
                _deviceConnectionManager.UpdateManagedDevices(manuallyManageDevices, null, _appConfig.ExpectedTcpDevices, null, _appConfig.BluetoothFilter);
                _deviceConnectionManager.UpdateSerialFilter(_appConfig.SerialFilter);
                _deviceConnectionManager.UpdateTcpEnabled(!_appConfig.DisableTcp);
                _deviceConnectionManager.UpdateJ1939Enabled(!_appConfig.DisableJ1939);
            }
        }
        
        /// <summary>
        /// Gets the parameter manager
        /// </summary>
        /// <returns>IParameterManager object</returns>
        public IParameterManager GetParameterManager()
        {
            // The engine is created once with the config current at that time. Later config
            // changes reach it through the AppConfig setter.
            if (_parameterManager == null)
            {
                ParameterGetSetEngine engine = new ParameterGetSetEngine(_pollerFactory, _deviceConnectionManager, _appConfig, _deviceIndexer, _logProvider);
                _parameterManager = new ParameterManager(engine);
            }

            return _parameterManager;
        }
        
        /// <summary>
        /// Gets the reprogram manager
        /// </summary>
        /// <returns>IReprogrammer object</returns>
        public IReprogrammer GetReprogrammer()
        {
            // A new reprogrammer is created on every call, unlike the shared parameter manager.
            return new Reprogrammer(GetLogProvider(), 5000, 5000, 10000, 5000);
        }

        /// <summary>
        /// Gets the file system manager
        /// </summary>
        /// <param name="targetDevice">The device to operate on</param>
        /// <returns>IFileService object</returns>
        public IFileService GetFileOperationService(IDeviceConnection targetDevice = null)
        {
            // A new file service is created per call. When no target device is given, it is built
            // with a null device.
            return new FileService(targetDevice, GetLogProvider());
        }

        /// <summary>
        /// Gets the connection manager
        /// </summary>
        /// <returns>IDeviceConnectionManager object</returns>
        public IDeviceConnectionManager GetDeviceConnectionManager()
        {
            return _deviceConnectionManager;
        }

        /// <summary>
        /// Gets the tcp network connections
        /// </summary>
        /// <returns>The expected TCP devices</returns>
        public List<TcpDeviceConnectionInfo> GetExpectedTcpDevices()
        {
            // All controllers that could be on the TCP network, the connection manager will only attempt to connect to these controllers
            return new List<TcpDeviceConnectionInfo>()
            {
                new TcpDeviceConnectionInfo()
                {
                    // This list is fixed and does not depend on the selected config; the first
                    // address may be set in App.config.
                    Address = ConfigurationManager.AppSettings[FIRST_TCP_DEVICE_SETTING] ?? "192.168.5.1",
                    Port = 2000
                },
                new TcpDeviceConnectionInfo()
                {
                    Address = "127.0.0.1",
                    Port = 2000
                }
            };
        }

        /// <summary>
        /// Gets the device and controllerIndex table
        /// </summary>
        /// <returns>IDeviceIndexer object</returns>
        public IDeviceIndexer GetDeviceIndexer()
        {
            return _deviceIndexer;
        }

        /// <summary>
        /// Gets the log provider
        /// </summary>
        /// <returns>ILogProvider object</returns>
        public ILogProvider GetLogProvider()
        {
            return _logProvider;
        }

        /// <summary>
        /// Gets the background poll factory
        /// </summary>
        /// <returns>IBackgroundPollFactory object</returns>
        public IBackgroundPollFactory GetBackgroundPollFactory()
        {
            return _pollerFactory;
        }

        /// <summary>
        /// Gets the logging methods and parsing controller logs
        /// </summary>
        /// <returns>ILogListener object</returns>
        public ILogListener GetLogListener()
        {
            // The log listener is created once, on first request, and shared afterwards.
            if (_logListener == null)
            {
                _logListener = new LogListener(GetDeviceConnectionManager());
            }

            return _logListener;
        }

        /// <summary>
        /// Gets the bulk operations manager
        /// </summary>
        /// <returns>IBulkOperationsManager object</returns>
        public IBulkOperationsManager GetBulkOperationsManager()
        {
            if (_bulkOperationsManager == null)
            {
                GetDeviceConnectionManager();
                // Created once. It captures the reprogrammer and file service instances made here,
                // the file service having no target device, together with the shared parameter
                // manager.
                _bulkOperationsManager = new BulkOperationsManager(GetDeviceIndexer(), GetReprogrammer(), GetFileOperationService(), GetParameterManager(), GetLogProvider());
            }

            return _bulkOperationsManager;
        }
    }
}
