namespace RenviRio.Parameters
{
    using RenviRio.Communication;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Common.Logging;
    using Common.Tools;
    using Common.Tools.Background;
    using RenviRio.Protocol;

    /// <summary>
    /// The parameter get set engine.
    /// </summary>
    public class ParameterGetSetEngine : IParameterGetSetEngine
    {
        #region Static Fields
        private readonly static ReaderWriterLockSlim _rwlock = new ReaderWriterLockSlim();
        #endregion

        #region Fields
        private object _lock = new object();

        private bool _bulkSetPending;

        private object _sendLock = new object();

        private ConcurrentReadWriteStruct<DateTime> _lastReadParameterPacketReceived = new ConcurrentReadWriteStruct<DateTime>();

        private IDateTimeProvider _dateTimeProvider = new DateTimeWrapper();

        #endregion

        #region private Constants

        private const int MaxPollRateMs = 30000;

        private const int ToleranceMs = 10;

        #endregion private Constants

        #region Fields

        private readonly IBackgroundPollFactory _backgroundPollFactory;

        private IBackgroundPoll _readPoller;

        private IBackgroundPoll _writePoller;

        private readonly IDeviceIndexer _deviceIndexer;

        private List<ParameterId> _parametersToPoll = new List<ParameterId>();

        private readonly ConcurrentDictionary<IDeviceConnection, List<IParameter>> _devicePollParameters;

        private readonly ConcurrentDictionary<IDeviceConnection, List<IParameter>> _deviceWritePollParameters;

        private readonly ConcurrentDictionary<IParameter, IDeviceConnection> _parameterDeviceLookup;

        private readonly ConcurrentDictionary<IDeviceConnection, List<IParameter>> _deviceParametersLookup;

        private List<GetRequest> _parametersToGet = new List<GetRequest>();

        private List<IDeviceConnection> _devices;

        /// <summary>
        /// The log.
        /// </summary>
        private ILog _log;

        private ApplicationConfiguration _appConfig;

        #endregion

        #region Events

        /// <summary>
        /// Event is triggered when a Parameter has been updated from the controller and 
        /// decoded by the service and the class instance.
        /// </summary>
        /// <remarks>
        /// This is the primary method for updating the value of the parameter in the service.
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1003:UseGenericEventHandlerInstances", Justification = "This event is frequent and so having a bespoke event handler delegate is more efficient.")]
        public event EventHandler<ParametersReadAndUpdatedEventArgs> ParametersReadAndUpdated;

        /// <summary>
        /// Event triggered when a set request has returned from the controller.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1003:UseGenericEventHandlerInstances", Justification = "The event handler is frequent and so having a bespoke delegate is more efficient.")]
        public event EventHandler<SetParameterEventArgs> ParameterSetResult;

        /// <summary>
        /// Event triggered when a read request has returned from controller reporting an error
        /// </summary>
        public event EventHandler<ParametersReadFailEventArgs> ParametersReadFailure;


        /// <summary>
        /// Event is triggered upon conclusion of the asynchronous Get Parameters request for a set of parameters
        /// from the controller.
        /// </summary>
        public event EventHandler<ParametersGetRequestCompleteEventArgs> ParametersGetRequestComplete;

        #endregion

        #region Properties

        public ApplicationConfiguration AppConfig
        {
            get
            {
                return _appConfig;
            }
            set
            {
                // The pollers are stopped without waiting while the dictionaries are rebuilt, so a
                // poll cycle does not read half-cleared lists. They restart only if they were
                // running before.
                bool startPolling = !_readPoller.IsStopped;
                if (startPolling) StopNoWait();

                // The old configuration's parameters are no longer looked up, so they stop
                // reaching this engine.
                foreach (var parameter in _appConfig.Parameters)
                {
                    parameter.UpdatedFromApplicationEvent -= this.Parameter_UpdatedFromApplicationEvent;
                }
                _appConfig = value;
                UpdateDictionaries();
                // Clearing the cache makes Parameters rebuild from the new configuration the next
                // time it is read.
                _parameters = null;

                // A rate of zero keeps the current poll periods instead of setting them to zero.
                if (_appConfig.ParameterPollRateMs != 0)
                {
                    _readPoller.PollPeriod = _appConfig.ParameterPollRateMs;
                    _writePoller.PollPeriod = _appConfig.ParameterPollRateMs;
                }
                if (startPolling) Start();
            }
        }

        private List<IParameter> _parameters;
        public List<IParameter> Parameters
        {
            get
            {
                if (_parameters == null)
                {
                    _parameters = AppConfig.Parameters.Cast<IParameter>().ToList();
                }
                return _parameters;
            }
        }

        private List<IParameter> _polledParameters;
        public List<IParameter> PolledParameters
        {
            get
            {
                // Callers always receive a list, even before the first device mapping has run.
                return _polledParameters ?? new List<IParameter>();
            }
        }
        #endregion

        /// <summary>
        /// Constructor of the ParameterGetSet Class.
        /// </summary>
        /// <param name="pollerFactory">
        /// A factory for supplying background pollers for regularly polling parameters for get / set on server.
        /// </param>
        /// <param name="connectionManager">A IDeviceConnectionManager with access to the active device connections</param>
        /// <param name="appConfig">The active application configuration</param>
        /// <param name="deviceIndexer">Supplies the device index of the device</param>
        /// <param name="logProvider">Log provider</param>
        /// <param name="dateTimeProvider">Used during unit-tests to supply a custom date / time implementation</param>
        public ParameterGetSetEngine(
            IBackgroundPollFactory pollerFactory,
            IBaseDeviceConnectionManager connectionManager,
            ApplicationConfiguration appConfig,
            IDeviceIndexer deviceIndexer,
            ILogProvider logProvider,
            IDateTimeProvider dateTimeProvider) : this(pollerFactory, connectionManager, appConfig, deviceIndexer, logProvider)
        {
            _dateTimeProvider = dateTimeProvider;
        }

        /// <summary>
        /// Constructor of the ParameterGetSet Class.
        /// </summary>
        /// <param name="pollerFactory">
        /// A factory for supplying background pollers for regularly polling parameters for get / set on server.
        /// </param>
        /// <param name="connectionManager">A IDeviceConnectionManager with access to the active device connections</param>
        /// <param name="appConfig">The active application configuration</param>
        /// <param name="deviceIndexer">Supplies the device index of the device</param>
        /// <param name="logProvider">Log provider</param>
        public ParameterGetSetEngine(
            IBackgroundPollFactory pollerFactory, 
            IBaseDeviceConnectionManager connectionManager,
            ApplicationConfiguration appConfig,
            IDeviceIndexer deviceIndexer,
            ILogProvider logProvider)
        {
            _log = logProvider.GetLogger<ParameterGetSetEngine>();
            _backgroundPollFactory = pollerFactory;

            _devicePollParameters = new ConcurrentDictionary<IDeviceConnection, List<IParameter>>();
            _deviceWritePollParameters = new ConcurrentDictionary<IDeviceConnection, List<IParameter>>();
            _parameterDeviceLookup = new ConcurrentDictionary<IParameter, IDeviceConnection>();
            _deviceParametersLookup = new ConcurrentDictionary<IDeviceConnection, List<IParameter>>();
            _deviceIndexer = deviceIndexer;

            _appConfig = appConfig;
            _devices = connectionManager.ConnectedDevices.ToList();
            _deviceIndexer.AddDevices(_devices);

            connectionManager.ConnectedDevicesUpdated += ConnectionManager_ConnectedDevicesUpdated;

            UpdateDictionaries();

            // The pollers are created after the dictionaries, because their poll methods read
            // those maps.
            _readPoller = _backgroundPollFactory.GetNewBackgroundPoll(AppConfig.ParameterPollRateMs, "reader");
            _readPoller.PollMethod = ParameterReader;

            _writePoller = _backgroundPollFactory.GetNewBackgroundPoll(AppConfig.ParameterPollRateMs, "writer");
            _writePoller.PollMethod = ParameterWriter;
        }

        private void ConnectionManager_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> e)
        {
            lock (_lock)
            {
                // Packet handlers come off the old device list here. UpdateDictionaries attaches
                // them again to the new list. The information-updated handler comes off the old
                // list and goes on the new one, so each device has it exactly once.
                foreach (var device in _devices)
                {
                    device.PacketReceived -= DeviceConnection_PacketReceived;
                    device.DeviceInformationUpdated -= Device_DeviceInformationUpdated;
                }

                _devices = e.ToList();
                foreach (var device in _devices)
                {
                    device.DeviceInformationUpdated += Device_DeviceInformationUpdated;
                }
                _deviceIndexer.AddDevices(_devices);
                UpdateDictionaries();

                _log.Info($"Updated Device Information - resetting read poll rate {_appConfig.ParameterPollRateMs}");
                // A device change resets any backoff so that new devices are polled at the
                // configured rate straight away.
                _readPoller.PollPeriod = _appConfig.ParameterPollRateMs;
            }
        }

        private void Device_DeviceInformationUpdated(object sender, DeviceInfo e)
        {
            _log.Debug("Updated Device Information, re-mapping device maps");
            _deviceIndexer.AddDevices(_devices);
        }

        /// <summary>
        /// Updates the device dictionaries for polling / writing after changes to the
        /// application config / device list.
        /// </summary>
        private void UpdateDictionaries()
        {
            // All four maps and the poll list are cleared before rebuilding. Entries for devices
            // that have disconnected would otherwise stay behind, because AddOrUpdate keeps any
            // existing value.
            _devicePollParameters.Clear();
            _deviceWritePollParameters.Clear();
            _deviceParametersLookup.Clear();
            _parameterDeviceLookup.Clear();
            _parametersToPoll.Clear();

            SetUpPolledParameters();
            MatchParametersToDevices();
        }

        private void SetUpPolledParameters()
        {
            List<IParameter> allLiveDataParams = new List<IParameter>();
            List<IParameter> liveDataWritableParams = new List<IParameter>();

            foreach (ApplicationParameterConfig pageParamConfig in _appConfig.Configs)
            {
                // A live data page configured for Set feeds the write poller. Any other live data
                // page feeds the read poller. A parameter appearing on several pages is added only
                // once per list, and ids with no matching parameter are skipped.
                if (pageParamConfig.PageType == PageType.LiveDataPage &&
                    pageParamConfig.ParameterGetSetType == ParameterGetSetType.Set &&
                    pageParamConfig.Parameters != null)
                {
                    foreach (var parameterId in pageParamConfig.Parameters)
                    {
                        var parameter = _appConfig.Parameters.FirstOrDefault(x => x.Description.ParameterId == parameterId);
                        if (parameter != null && !liveDataWritableParams.Any(x => x.Description.ParameterId == parameterId))
                        {
                            liveDataWritableParams.Add(parameter);
                        }
                    }
                }
                else if (pageParamConfig.PageType == PageType.LiveDataPage &&
                    pageParamConfig.Parameters != null)
                {
                    foreach (var parameterId in pageParamConfig.Parameters)
                    {
                        var parameter = _appConfig.Parameters.FirstOrDefault(x => x.Description.ParameterId == parameterId);
                        if (parameter != null && !allLiveDataParams.Any(x => x.Description.ParameterId == parameterId))
                        {
                            allLiveDataParams.Add(parameter);
                        }
                    }
                }
            }

            foreach (var device in _devices)
            {
                var selectedDeviceIndex = _deviceIndexer.GetIndex(device);

                var deviceSpecificLDPs = allLiveDataParams.Where(x =>
                    x.Description.ParameterId.ControllerIndex == selectedDeviceIndex).ToList();

                // For read parameters
                _devicePollParameters.AddOrUpdate(device, deviceSpecificLDPs, (k, v) => v);

                var deviceSpecificLDWritableParameters = liveDataWritableParams.Where(x =>
                    x.Description.ParameterId.ControllerIndex == selectedDeviceIndex).ToList();

                // For writable (set) parameters
                _deviceWritePollParameters.AddOrUpdate(device, deviceSpecificLDWritableParameters, (k, v) => v);

                // Removing before adding keeps exactly one subscription when the dictionaries are
                // rebuilt repeatedly.
                device.PacketReceived -= DeviceConnection_PacketReceived;
                device.PacketReceived += DeviceConnection_PacketReceived;

                _polledParameters = _devicePollParameters.Values.SelectMany(y => y).ToList();
                _log.Info($"Found {deviceSpecificLDPs.Count} live data parameters for {device.DeviceInformation.DeviceName}");
            }

            using (_rwlock.Write())
            {
                // This replaces any list set earlier through RequestParametersToPoll.
                _parametersToPoll = allLiveDataParams.Select(x => x.Description.ParameterId).ToList();
                _log.Info($"Found {_parametersToPoll.Count} total live data parameters to poll");
            }
        }

        private void MatchParametersToDevices()
        {
            // Gets the device that matched the parameters' controller index
            foreach (var parameter in _appConfig.Parameters)
            {
                // A device is matched by controller index. If no device matches, null is stored,
                // and sends for that parameter are then skipped.
                var device = _devices.FirstOrDefault(x => _deviceIndexer.GetIndex(x) == parameter.Description.ParameterId.ControllerIndex);

                _parameterDeviceLookup.AddOrUpdate(parameter, device, (k, v) => v);

                // Unsubscribing first prevents duplicate handlers, since this method runs on every
                // configuration or device change.
                parameter.UpdatedFromApplicationEvent -= this.Parameter_UpdatedFromApplicationEvent;
                parameter.UpdatedFromApplicationEvent += this.Parameter_UpdatedFromApplicationEvent;
            }

            // One list for each attached device of parameters matching the device's controller index
            foreach (var device in _devices)
            {
                var selectedDeviceIndex = _deviceIndexer.GetIndex(device);
                var deviceSpecificParameters = _appConfig.Parameters.Where(x => x.Description.ParameterId.ControllerIndex == selectedDeviceIndex).ToList<IParameter>();

                // Set up dictionary of parameters specific to each device, used during packet received events
                _deviceParametersLookup.AddOrUpdate(device, deviceSpecificParameters, (k, v) => v);
            }
        }

        #region Parameter requests

        /// <summary>
        /// Requests a specific list of parameters and also updates the internal parameter polling list to 
        /// include the newly requested parameters.
        /// </summary>
        /// <param name="parameters">Parameters to request</param>
        public void RequestParametersGet(List<ParameterId> parameters)
        {
            // Group parameters belonging to originating device and create and send packet
            foreach (var deviceParams in parameters.GroupBy(x => x.ControllerIndex))
            {
                var pendingParams = new GetRequest();

                using (_rwlock.Write())
                {
                    // The request tracks each matching known parameter as not yet answered. Ids
                    // with no configured parameter are ignored. If none match, the request is
                    // empty, counts as complete, and is reported on the next read result.
                    pendingParams.GetParametersResponseStatus = Parameters
                        .Where(p => deviceParams.Any(i => i == p.Description.ParameterId))
                        .ToDictionary(x => x, x => false);

                    _parametersToGet.Add(pendingParams);
                }

                uint selectedDeviceIndex = deviceParams.Key;
                var selectedDevice = _devices.FirstOrDefault(x => _deviceIndexer.GetIndex(x) == selectedDeviceIndex);
                // When no device has the requested index, the request stays pending and no packet
                // is sent.
                if (selectedDevice != null)
                {
                    var readFormatter = new ParameterReadFormatter();
                    readFormatter.CreatePacket(selectedDevice.Address);

                    ParameterHelper.CreateAndSendReadPacket(selectedDevice, pendingParams.GetParametersResponseStatus.Keys.ToList(), readFormatter, _sendLock, _log);
                }
            }
        }

        #endregion Parameter requests

        /// <summary>
        /// Event handler for a parameter event.
        /// Json data, e.g. for console controller needs to be updated from the configuration configuration applied
        /// to the service and not vice-versa.
        /// </summary>
        /// <param name="sender">
        /// The object that sent the event.
        /// </param>
        /// <param name="e">
        /// The event arguments including the id of the parameter.
        /// </param>
        private void Parameter_UpdatedFromApplicationEvent(object sender, EventArgs e)
        {
            var parameter = (IParameter)sender;

            // parameter has updated raw values, attempt to send to controller. 
            SendUpdatedParameterToController(_parameterDeviceLookup[parameter], parameter);
        }

        #region Packet Received handling
        private void DeviceConnection_PacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            // only interested in a subset of packet types
            if (!(e.ReceivedPacket.Packet.Type == PacketType.ReadParameterResult || e.ReceivedPacket.Packet.Type == PacketType.SetParameterResult))
            {
                return;
            }

            if (e.ReceivedPacket.Packet.Type == PacketType.ReadParameterResult)
            {
                PacketReceivedReadParameterResult(device, e);
            }
            else if (e.ReceivedPacket.Packet.Type == PacketType.SetParameterResult)
            {
                PacketReceivedSetParameterResult(device, e);
            }
        }

        private void PacketReceivedReadParameterResult(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            // Any read result counts as a sign of life for the backoff check in ParameterReader,
            // even one with no matching parameters.
            _lastReadParameterPacketReceived.Set(_dateTimeProvider.Now);

            var deviceIndex = _deviceIndexer.GetIndex(device);
            // Lookup list of parameters specific to the device from which we received the packet
            if (!_deviceParametersLookup.TryGetValue(device, out var paramsRequestedFromDevice))
            {
                return;
            }

            var parseIndex = 0;

            var updatedParameters = new List<IParameter>();
            var failedParameters = new List<ParameterReadFail>();

            List<GetRequest> pendingGetRequests;
            using (_rwlock.Read())
            {
                // A snapshot is taken so results can be matched without holding the lock. The
                // flags change on the shared request objects themselves.
                pendingGetRequests = _parametersToGet.ToList();
            }

            foreach (var result in ParameterReadParser.GetParameterResults(e.ReceivedPacket.Packet, ref parseIndex))
            {
                // Results are matched on the numeric id alone, because this list only holds
                // parameters for this device's controller index.
                var targetParameter = paramsRequestedFromDevice.FirstOrDefault(x => x.Description.ParameterId.Id == result.ParameterId.Value);

                if (targetParameter != null)
                {
                    if (result.ResultCode == (byte)ParameterResultCode.Okay)
                    {
                        if (_log.IsTraceEnabled)
                        {
                            _log.TraceFormat("ParameterResultCode.Okay {0}", targetParameter.Description.ParameterId);
                        }

                        try 
                        {
                            if(targetParameter.TryUpdateRawBytes(result.Value))
                            {
                                updatedParameters.Add(targetParameter);
                            }
                        } 
                        catch (Exception ex) when (ex is FormatException || ex is ArgumentNullException)
                        {
                            failedParameters.Add(new ParameterReadFail
                            {
                                ParameterId = paramsRequestedFromDevice
                                    .Where(x => x.Description.ParameterId.Id == result.ParameterId.Value && x.Description.ParameterId.ControllerIndex == deviceIndex)
                                    .Select(y => y.Description.ParameterId)
                                    .FirstOrDefault(),
                                ControllerResultCode = ParameterResultCode.Okay,
                                LocalResultCode = ParameterResult.ParameterTypeMismatch
                            });
                        }
                    }
                    else
                    {
                        if(_log.IsTraceEnabled)
                        {
                            _log.TraceFormat("ParameterResultCode Fail {0} {1}", result.ResultCode, targetParameter.Description.ParameterId);
                        }

                        failedParameters.Add(new ParameterReadFail
                        {
                            ParameterId = paramsRequestedFromDevice
                                .Where(x => x.Description.ParameterId.Id == result.ParameterId.Value && x.Description.ParameterId.ControllerIndex == deviceIndex)
                                .Select(y => y.Description.ParameterId)
                                .FirstOrDefault(),
                            ControllerResultCode = (ParameterResultCode)result.ResultCode
                        });
                    }

                    // Set parameter status
                    if (pendingGetRequests != null)
                    {
                        foreach (var getRequest in pendingGetRequests)
                        {
                            if (getRequest.GetParametersResponseStatus.ContainsKey(targetParameter))
                            {
                                getRequest.GetParametersResponseStatus[targetParameter] = true;
                            }
                        }
                    }
                }
            }
            if(updatedParameters.Count > 0)
            {
                ParametersReadAndUpdated?.Invoke(this, new ParametersReadAndUpdatedEventArgs(device, updatedParameters));
            }
            if(failedParameters.Count > 0)
            {
                ParametersReadFailure?.Invoke(this, new ParametersReadFailEventArgs(failedParameters));
            }
            UpdatePendingGetRequests();
        }

        private void PacketReceivedSetParameterResult(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            var deviceIndex = _deviceIndexer.GetIndex(device);

            // Lookup list of parameters specific to the device from which we received the packet
            if (!_deviceParametersLookup.TryGetValue(device, out var paramsRequestedFromDevice))
            {
                return;
            }

            var parseIndex = 0;
            var parameterSetResults = new List<ParameterSetResult>();

            foreach (var result in ParameterSetParser.GetParameterResults(e.ReceivedPacket.Packet, ref parseIndex))
            {
                parameterSetResults.Add(new ParameterSetResult
                {
                    ParameterId = paramsRequestedFromDevice.Where(x => x.Description.ParameterId.Id == result.ParameterId.Value && x.Description.ParameterId.ControllerIndex == deviceIndex).Select(y => y.Description.ParameterId).FirstOrDefault(),
                    Code = result.ResultCode
                });

                // Notify the client to stop displaying "unsaved"
                var parameter = paramsRequestedFromDevice.FirstOrDefault(x => x.Description.ParameterId.Id == result.ParameterId.Value);
                // FirstOrDefault returns null for an id that is not in this device's list; its
                // result is still reported, with a null ParameterId.
                parameter?.ClearSetValuePending();
            }

            ParameterSetResult?.Invoke(this, new SetParameterEventArgs(parameterSetResults));
        }
        #endregion

        /// <summary>
        /// Requests are reported outside the lock, so handlers can make new requests. Only the
        /// requests reported are removed; one completed meanwhile is reported on the next call.
        /// </summary>
        private void UpdatePendingGetRequests()
        {

            IEnumerable<GetRequest> notifyRequests;

            using (_rwlock.Read())
            {
                // Broadcast complete results for all pending requests that have all their responses fields set to true
                notifyRequests = _parametersToGet.Where(x => x.GetParametersResponseStatus.Values.All(y => y)).ToList();
            }

            foreach (var item in notifyRequests)
            {
                ParametersGetRequestComplete?.Invoke(this, new ParametersGetRequestCompleteEventArgs(item.GetParametersResponseStatus.Keys.ToList()));
            }

            using (_rwlock.Write())
            {
                // Remove the requests reported above
                _parametersToGet.RemoveAll(x => notifyRequests.Contains(x));
            }
        }

        /// <summary>
        /// Changes the list of parameters bound as PollParameters
        /// </summary>
        /// <param name="parameters">The parameter ids to poll</param>
        public void RequestParametersToPoll(List<ParameterId> parameters)
        {
            using (_rwlock.Write())
            {
                // The caller's list is stored as given, so later changes the caller makes to it
                // affect polling.
                _parametersToPoll = parameters;
            }
        }

        /// <summary>
        /// A background task which iterates through the parameters bound to the reader poller and issues
        /// a read request to sync them with the device.
        /// </summary>
        /// <returns>true</returns>
        private bool ParameterReader()
        {
            // With no devices there is nothing to hear from. Refreshing the timestamp here stops
            // the backoff from treating the idle time as silence once devices connect.
            if (_devices.Count == 0)
            {
                _lastReadParameterPacketReceived.Set(_dateTimeProvider.Now);
                return true;
            }

            DateTime lastReceived = _lastReadParameterPacketReceived.GetCopy();

            // Too long without packets, back off poll rate
            if (lastReceived.AddMilliseconds(_readPoller.PollPeriod + ToleranceMs) < _dateTimeProvider.Now)
            {
                if (_readPoller.PollPeriod < MaxPollRateMs)
                {
                    _readPoller.PollPeriod *= 2;
                }

                _log.Debug($"Last parameter {_parametersToPoll.Count} response time  : {lastReceived.ToString("HH:mm:ss.fff")}, " +
                    $"Backing off parameter read request, new poll rate: {_readPoller.PollPeriod}ms");
            }
            else if (_readPoller.PollPeriod != _appConfig.ParameterPollRateMs)
            {
                // responses ok improve response time but keep a little bit of slack
                int newPollRate = Convert.ToInt32(_readPoller.PollPeriod * 0.933033);
                // The configured rate is the lower bound, so recovery never polls faster than
                // configured. When the period equals the configured rate, this branch is skipped
                // entirely.
                newPollRate = Math.Max(newPollRate, _appConfig.ParameterPollRateMs);

                var oldRate = _readPoller.PollPeriod;
                _readPoller.PollPeriod = newPollRate;

                _log.Debug($"Successful parameter {_parametersToPoll.Count}  read request {lastReceived.ToString("HH:mm:ss.fff")}, " +
                    $"adjusting poll rate from {oldRate}ms to {_readPoller.PollPeriod}ms");
            }

            foreach (var kvp in _devicePollParameters)
            {
                // Create new read packet
                var readFormatter = new ParameterReadFormatter();
                readFormatter.CreatePacket(kvp.Key.Address);

                List<ParameterId> idsToPoll;
                using (_rwlock.Read())
                {
                    // The list is copied under the read lock because RequestParametersToPoll can
                    // replace it at any time.
                    idsToPoll = _parametersToPoll.ToList();
                }

                var paramsToPoll = kvp.Value.Where(x => idsToPoll.Contains(x.Description.ParameterId)).ToList();

                if (paramsToPoll.Count > 0)
                {
                    ParameterHelper.CreateAndSendReadPacket(kvp.Key, paramsToPoll, readFormatter, _sendLock, _log);
                }
            }
            return true;
        }

        private bool ParameterWriter()
        {
            // request update - raw bytes is sufficient e.g. do not need to know type.
            // read results will return back the updated value.
            foreach (var item in _deviceWritePollParameters)
            {
                foreach (var param in item.Value)
                {
                    // Parameters that have never received a value have no raw bytes and are not
                    // written.
                    if (param.RawBytes != null)
                    {
                        SendUpdatedParameterToController(item.Key, param);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Converts the changed parameter to its Protobuf byte representation and sends it to
        /// the target controller device.
        /// </summary>
        /// <param name="targetDevice">The device to which to send the set request.</param>
        /// <param name="parameter">The parameter updated.</param>
        private void SendUpdatedParameterToController(IDeviceConnection targetDevice, IParameter  parameter)
        {
            // A parameter whose controller index matched no connected device maps to null in the
            // lookup, so it has nowhere to be sent.
            if(targetDevice == null)
            {
                return;
            }
            // While a bulk set is pending, individual set packets are skipped so they cannot
            // interleave with, or overwrite, the bulk values being sent.
            if(_bulkSetPending)
            {
                return;
            }

            var formatter = new ParameterSetFormatter();
            formatter.CreatePacket(targetDevice.Address);
            formatter.Add((ushort)parameter.Description.ParameterId.Id, parameter.RawBytes);
            formatter.CompletePacket();

            parameter.TryGetObject(out object paramValue);
            _log.TraceFormat("Setting id {0} to {1}", parameter.Description.ParameterId.Id, paramValue);

            // All sends go through _sendLock so that packets from the pollers, event handlers and
            // bulk sets never write to a device at the same time.
            lock (_sendLock)
            {
                targetDevice.Send(formatter.Packet);
            }
        }

        /// <summary>
        /// This is the byte limit for one bulk set packet, counting the header and checksum.
        /// </summary>
        private const uint MaxPacketSize = 1700;

        public void PrepareForBulkSet()
        {
            _bulkSetPending = true;
        }

        public void CompleteBulkSet(List<ParameterId> parameters)
        {
            var groupedByDevice = parameters.GroupBy(x => x.ControllerIndex);

            foreach (var deviceParams in groupedByDevice)
            {
                uint selectedDeviceIndex = deviceParams.Key;
                var selectedDevice = _devices.FirstOrDefault(x => _deviceIndexer.GetIndex(x) == selectedDeviceIndex);

                if (selectedDevice != null)
                {
                    // The running length starts with the 6 bytes of header and checksum that every
                    // packet carries.
                    uint currentLength = 6;

                    var formatter = new ParameterSetFormatter();
                    formatter.CreatePacket(selectedDevice.Address);

                    foreach (var param in deviceParams)
                    {
                        // Ids missing from the configuration give a null p and are skipped, so the
                        // rest are still sent and single writes resume below.
                        var p = Parameters.FirstOrDefault(x => x.Description.ParameterId == param);
                        if (p == null)
                        {
                            continue;
                        }

                        // parameter size + size of header in length-value pair
                        uint targetLength = ParameterHelper.PARAMETER_WRITE_REQUEST_OVERHEAD + ParameterHelper.GetEstimateObjectSize(p.Description);
                        currentLength += targetLength;

                        // The estimate is counted before the entry is added. If it would push the
                        // packet past 1700 bytes, the packet so far is sent, and this entry starts
                        // a new packet whose length is 6 plus this entry. A single entry larger
                        // than the limit still goes out alone in a packet of its own.
                        if (currentLength > MaxPacketSize)
                        {
                            formatter.CompletePacket();

                            lock (_sendLock)
                            {
                                selectedDevice.Send(formatter.Packet);

                                if (_log.IsTraceEnabled)
                                {
                                    _log.TraceFormat("Send Read request device {0} index {1}", selectedDevice.DeviceInformation.SerialNumber, selectedDeviceIndex);
                                }
                            }

                            // create a new packet, then retry adding from this point.
                            formatter.CreatePacket(selectedDevice.Address);
                            // 6: length of header + checksum when sending a packet
                            currentLength = 6 + targetLength;
                        }

                        formatter.Add((ushort)p.Description.ParameterId.Id, p.RawBytes);
                    }
                    // The final packet is sent even if it holds no entries, for example when every
                    // entry overflowed into a fresh packet and none followed.
                    formatter.CompletePacket();

                    lock (_sendLock)
                    {
                        selectedDevice.Send(formatter.Packet);
                    }
                }
            }

            // Single writes resume only after every device's bulk packets have been sent. Until
            // then, SendUpdatedParameterToController drops writes both from the write poller and
            // from application updates.
            _bulkSetPending = false;
        }


        /// <summary>
        /// Starts the background poller.
        /// </summary>
        public void Start()
        {
            // Start only returns early when both pollers are running. Otherwise both are started
            // again.
            if (_readPoller.IsStopped == false && _writePoller.IsStopped == false)
            {
                // Both are running, do nothing
                return;
            }

            // resets the timeout check for last parameter packet received not too aggressively start polling / time-out checking
            _lastReadParameterPacketReceived.Set(_dateTimeProvider.Now);

            _log.Trace("Getset engine start");
            _readPoller.StartPolling();
            _writePoller.StartPolling();
        }

        /// <summary>
        /// Stops the background poller.
        /// </summary>
        public void Stop()
        {
            _log.Trace("Getset engine Stop");
            _readPoller.StopPolling();
            _writePoller.StopPolling();
        }


        /// <summary>
        /// Stops the background poller without waiting for it to complete.
        /// </summary>
        public void StopNoWait()
        {
            _log.Trace("Getset engine StopNoWait");
            _readPoller.StopPollingNoWait();
            _writePoller.StopPollingNoWait();
        }
    }
}
