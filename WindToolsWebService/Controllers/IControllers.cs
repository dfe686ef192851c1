/*
 * Declares the controller contracts that the web modules reach through IControllerContainer, one
 * per area: devices, parameters, reprogramming, files, configuration, terminal, pages, logs,
 * device locks and bulk operations. Devices are named in several ways: by an IDeviceConnection, a
 * DeviceConnectionModel, a connection Guid string or a controller index.
 * IDeviceConnectionManagerController is the place to turn the others into a connection. Long
 * operations return tasks, and reprogramming progress can be read by Guid while such a task is
 * pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Common.Tools;
using RenviRio.BulkOperations.DataModels;
using RenviRio.Communication;
using RenviRio.LoggingInterface;
using RenviRio.Parameters;
using WindToolsService.Common;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// The controllers the bootstrapper hands to the web modules.
    /// </summary>
    public interface IControllerContainer
    {
        /// <summary>
        /// Source of the IDeviceConnection objects that the other controllers take.
        /// </summary>
        IDeviceConnectionManagerController DeviceController { get; }
        IParametersController ParametersController { get; }
        IReprogrammingController ReprogrammingController { get; }
        IFileOperationsController FileOperationsController { get; }
        IConfigurationController ConfigurationController { get; }
        ITerminalAccessController TerminalAccessController { get; }
        IPagesController PagesController { get; }
        ILogProvider LogProvider { get; }
        ILogListenerController LogListenerController { get; }
        IDeviceOperationsController DeviceOperationsController { get; }
        IBulkOperationsController BulkOperationsController { get; }
    }

    public interface IPagesController
    {
        void NewConnection();
        DateTime LastPing { get; set; }
        VersionInfo Version { get; }
        LogLevelModel LevelSwitch { get; set; }
    }

    public interface IDeviceConnectionManagerController
    {
        List<DeviceConnectionModel> GetDevices();
        IDeviceConnectionManager DeviceConnectionManager { get; }
        IDeviceConnection GetDeviceConnection(DeviceConnectionModel device);
        /// <summary>
        /// Looks a device up by controller index, the number that bulk instructions give as
        /// ControllerIndex.
        /// </summary>
        IDeviceConnection GetDeviceConnection(uint controllerIndex);
        void UpdateManagedDeviceConnections(DeviceManagementModel deviceManagement);
        DeviceManagementModel ManuallyManagingDevices { get; }
        IList<BluetoothClassicDeviceInfo> GetAvailableBluetoothClassicPairedDevices();
    }

    public interface IParametersController
    {
        /// <summary>
        /// ParametersController uses only each model's ParameterId here; values come back in the
        /// results.
        /// </summary>
        Task<List<ParameterAsyncGetResult>> GetParameters(List<ParameterModel> parameters);
        Task<List<ParameterAsyncSetResult>> SetParameters(List<ParameterModel> parameters);
        /// <summary>
        /// Starts the live poll that ApplyAndGetPolledParameters and SetPolledParameterValues work
        /// on; StopPollingParameters stops it.
        /// </summary>
        void StartPollingParameters();
        void StopPollingParameters();
        /// <summary>
        /// The given ids replace the poll set, and ids the poll engine does not hold are left out
        /// of the answer.
        /// </summary>
        List<ParameterModel> ApplyAndGetPolledParameters(List<ParameterModel> parameters);
        List<ParameterSynchronousSetResult> SetPolledParameterValues(List<ParameterModel> parameters);
        /// <summary>
        /// False when any id is null or absent from the application configuration; an empty list
        /// gives true.
        /// </summary>
        bool ValidateParametersExist(List<ParameterModel> parameters);
    }

    public interface IReprogrammingController
    {
        /// <summary>
        /// Completes when the run ends, and its progress can be read meanwhile through
        /// GetReprogrammerStatus.
        /// </summary>
        Task<ReprogrammerModel> ReprogramController(IDeviceConnection device, byte[] fileContents, string fileName);
        /// <summary>
        /// guid is the device connection Guid. The result is null when no run was recorded for it
        /// or the guid is null.
        /// </summary>
        ReprogrammerModel GetReprogrammerStatus(string guid);
    }

    public interface IFileOperationsController
    {
        Task<List<FileOperationsModel>> GetFiles(IDeviceConnection device);
        Task<List<FileOperationsModel>> DownloadFile(IDeviceConnection device, List<FileOperationsModel> file);
        Task<List<FileOperationsModel>> DownloadFilesZip(IDeviceConnection device, List<FileOperationsModel> files);
        Task<List<FileOperationsModel>> DownloadConvertDataLogsToCsv(IDeviceConnection device, List<FileOperationsModel> files, List<ParameterDescriptor> parameterDescriptors);
        Task<List<FileOperationsModel>> UploadFiles(IDeviceConnection device, List<FileOperationsModel> files);
        Task<List<FileOperationsModel>> RemoveFiles(IDeviceConnection device, List<FileOperationsModel> files);
        FileOperationsModel GetCurrentFile(string deviceGuid);
        string GetTempFileName(string guid, string fileName = "ControllerFiles.zip");
        void CancelFileOperation(string deviceGuid);
    }

    public interface IConfigurationController
    {
        ConfigurationModel AppConfigInfo { get; }
        ApplicationConfiguration AppConfig { get; }
        ConfigurationModel SetAppConfig(ConfigurationModel configModel);
        ConfigurationModel ConvertConfigFromLegacy(string fileName, Stream legacyFile);
        ConfigurationModel ImportConfig(string fileName, Stream configFile);
        List<ConfigurationModel> GetAvailableConfigs();
    }

    public interface ITerminalAccessController
    {
        /// <summary>
        /// Succeeds only for a TCP master listed among the expected devices, returning address:port
        /// in PuttyAddress.
        /// </summary>
        TerminalAccessModel ReleaseTerminal(IDeviceConnection device);
    }

    public interface ILogListenerController
    {
        /// <summary>
        /// Gives access to the listener that collects each device's event lines.
        /// </summary>
        ILogListener LogListener { get; }
    }

    public interface IDeviceOperationsController
    {
        bool IsDeviceLocked(IDeviceConnection device);
        bool IsBulkOperationsLocked();
        Task<bool> LockDevice(IDeviceConnection device);
        void ReleaseDevice(IDeviceConnection device);
        Task<bool> LockBulkOperation();
        void ReleaseBulkOperation();
    }

    public interface IBulkOperationsController
    {
        StageUpdates LatestStageUpdates { get; }
        void CancelBulkOperation();
        void SkipNextBulkOperationStep();
        /// <summary>
        /// Reads a bulk package from a zip stream; the result lists one stage name per operation
        /// order.
        /// </summary>
        ParseAndValidateResult ParseAndValidateBulkFile(Stream zipStream);
        ParseAndValidateResult ParseAndValidateCumulusBulkFile(string fileName);
        /// <summary>
        /// Runs a package; the stage downloads or configuration file it produces are carried as
        /// GeneratedData.
        /// </summary>
        Task<BulkExecuteResultModel> ExecuteBulkUpdate(Stream zipStream);
        Task<CumulusBulkUpdatesModel> GetCumulusBulkUpdates();
        Task<BulkExecuteResultModel> ExecuteBulkUpdateFromCumulus(string fileName);
    }
}
