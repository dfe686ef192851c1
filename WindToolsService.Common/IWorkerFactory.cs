namespace WindToolsService.Common
{
    using System.Collections.Generic;
    using global::Common.Tools;
    using global::Common.Tools.Background;
    using RenviRio.BulkOperations;
    using RenviRio.Communication;
    using RenviRio.FileOperations;
    using RenviRio.LoggingInterface;
    using RenviRio.Parameters;
    using RenviRio.Reprogramming;

    /// <summary>
    /// Acts a thread safe singleton pattern accross the service while allowing for access by dependency injection
    /// </summary>
    public interface IWorkerFactory
    {
        /// <summary>
        /// Gets or sets the information about currently selected app config, also updates all necessary calls like connection manager that rely on the dynamic nature of the app config
        /// </summary>
        ApplicationConfiguration AppConfig { get; set; }

        /// <summary>
        /// Gets the parameter manager
        /// </summary>
        /// <returns>IParameterManager object</returns>
        IParameterManager GetParameterManager();

        /// <summary>
        /// Gets the reprogram manager
        /// </summary>
        /// <returns>IReprogrammer object</returns>
        IReprogrammer GetReprogrammer();

        /// <summary>
        /// Gets the file system manager
        /// </summary>
        /// <param name="targetDevice">The device to operate on</param>
        /// <returns>IFileService object</returns>
        IFileService GetFileOperationService(IDeviceConnection targetDevice);

        /// <summary>
        /// Gets the connection manager
        /// </summary>
        /// <returns>IDeviceConnectionManager object</returns>
        IDeviceConnectionManager GetDeviceConnectionManager();

        /// <summary>
        /// Gets the tcp network connections
        /// </summary>
        /// <returns>The expected TCP devices</returns>
        List<TcpDeviceConnectionInfo> GetExpectedTcpDevices();

        /// <summary>
        /// Gets the device and controllerIndex table
        /// </summary>
        /// <returns>IDeviceIndexer object</returns>
        IDeviceIndexer GetDeviceIndexer();

        /// <summary>
        /// Gets the log provider
        /// </summary>
        /// <returns>ILogProvider object</returns>
        ILogProvider GetLogProvider();

        /// <summary>
        /// Gets the background poll factory
        /// </summary>
        /// <returns>IBackgroundPollFactory object</returns>
        IBackgroundPollFactory GetBackgroundPollFactory();

        /// <summary>
        /// Gets the logging methods and parsing controller logs
        /// </summary>
        /// <returns>ILogListener object</returns>
        ILogListener GetLogListener();

        /// <summary>
        /// Gets the bulk operations manager
        /// </summary>
        /// <returns>IBulkOperationsManager object</returns>
        IBulkOperationsManager GetBulkOperationsManager();
    }
}
