using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using RenviRio.Communication;
using RenviRio.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RenviRio.Communication.BluetoothClassic
{
    public class BTClassicDeviceEnumerator : IDeviceEnumerator
    {
        private IBluetoothClassicAdapter _bluetoothClassicAdapter;
        private ILog _logger;
        private ILogProvider _logProvider;
        private IBackgroundPollFactory _backgroundPollFactory;
        private IDateTimeProvider _dateTimeProvider;
        private readonly int _timeOutTimeMs;
        /// <summary>
        /// The enumerate poller runs at the caller's interval, the timeout checker every 500 ms;
        /// both are started and stopped together.
        /// </summary>
        private readonly IBackgroundPoll _enumeratePoller, _timeOutCheckerPoller;
        private BluetoothClassicConnectionFilter _filter;

        /// <summary>
        /// The main connection and the extra ones still in use; an extra one leaves the list when
        /// its open fails or it is closed. Walked by both pollers, so it is a concurrent list.
        /// </summary>
        private ConcurrentList<BTClassicDeviceConnectionCommon> _deviceShortList = new ConcurrentList<BTClassicDeviceConnectionCommon>();

        /// <summary>
        /// last known set of available devices.
        /// </summary>
        private IList<BluetoothClassicDeviceInfo> _availableDevicesCache = new List<BluetoothClassicDeviceInfo>(); //last known BC available devices
        private object _filterLock = new object();

        public BTClassicDeviceEnumerator(IBluetoothClassicAdapter bluetoothClassicAdapter, ILogProvider logProvider, IBackgroundPollFactory backgroundPollFactory, IDateTimeProvider dateTimeProvider, int enumerateTimeMs, int timeOutTimeMs)
        {
            this._bluetoothClassicAdapter = bluetoothClassicAdapter;
            this._logProvider = logProvider;
            this._backgroundPollFactory = backgroundPollFactory;
            this._logger = _logProvider.GetLogger<BTClassicDeviceEnumerator>();

            this._enumeratePoller = _backgroundPollFactory.GetNewBackgroundPoll(enumerateTimeMs);
            this._enumeratePoller.PollMethod = ConnectAndSendDeviceInfoRequest;

            this._timeOutCheckerPoller = _backgroundPollFactory.GetNewBackgroundPoll(500);
            this._timeOutCheckerPoller.PollMethod = TimeOutChecker;

            this.ConnectedDevices = new ConcurrentList<IDeviceConnection>();

            _timeOutTimeMs = timeOutTimeMs;

            _dateTimeProvider = dateTimeProvider;
            // The main connection is created up front and kept at index 0 of the short list;
            // StartConnection reuses it for the first matching device whenever it is not open, so
            // only extra devices get new connection objects.
            MainDeviceConnection = new BTClassicDeviceConnectionCommon(CreateIBluetoothClassicConnection(), _backgroundPollFactory, _logProvider, _dateTimeProvider, _timeOutTimeMs, true);
            _deviceShortList.Add((BTClassicDeviceConnectionCommon)MainDeviceConnection);
        }

        /// <summary>
        /// Gets or sets a value indicating whether to poll slave devices for information.
        /// </summary>
        public bool PollSlaves { get; set; }

        /// <summary>
        /// A list of devices currently connected.
        /// </summary>
        public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

        /// <inheritdoc/>
        public IDeviceConnection MainDeviceConnection { get; protected set; }

        /// <summary>
        /// Bluetooth classic device filter.
        /// </summary>
        public BluetoothClassicConnectionFilter Filter
        {
            get
            {
                // The lock keeps reads and writes of the filter reference atomic across poller
                // threads; callers that read Filter twice may still see two different filters.
                lock (_filterLock)
                {
                    return _filter;
                }
            }
            set
            {
                lock (_filterLock)
                {
                    _filter = value;
                    _logger.Info($"Set Filter {_filter}");
                }
            }
        }

        /// <summary>
        /// Event raised when updates are made to the <see
        /// cref="ConnectedDevices"/> collection.
        /// </summary>
        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

        /// Enables the device (such as the bluetooth service)
        public bool EnableDevice()
        {
            return _bluetoothClassicAdapter.EnableBluetooth();
        }

        public bool DisableDevice()
        {
            return _bluetoothClassicAdapter.DisableBluetooth();
        }

        public bool IsBluetoothSuported
        {
            get
            {
                return _bluetoothClassicAdapter.IsBluetoothSuported;
            }
        }

        /// <summary>
        /// Gets the list of Bluetooth classic devices that are paired and not
        /// restricted by the filter.
        /// </summary>
        /// <returns></returns>
        public IList<BluetoothClassicDeviceInfo> GetAvailablePairedDevices()
        {
            // Each device's MatchesFilter flag is set only when a valid filter exists; otherwise
            // the flag keeps whatever value the adapter gave it.
            var availableDevices = _bluetoothClassicAdapter.GetAvailablePairedDevices();

            // Apply filter if one is in place
            if (Filter != null && Filter.HasValidFilters())
            {
                foreach (BluetoothClassicDeviceInfo availableDevice in availableDevices)
                {
                    availableDevice.MatchesFilter = Filter.DoesNameOrMacAddressMatchFilter(availableDevice.Name, availableDevice.MacAddress);
                }
            }

            return availableDevices;
        }

        /// <summary>
        /// Gets the list of all connected devices.
        /// </summary>
        /// <returns></returns>
        public IList<BluetoothClassicDeviceInfo> GetConnectedPairedDevices()
        {
            var connectedDevices = new List<BluetoothClassicDeviceInfo>();
            var devices = ConnectedDevices.ToList();
            foreach (var device in devices)
            {
                // Slave connections are skipped because they share the parent's Bluetooth link and
                // have no name or address of their own.
                if (!device.IsSlave)
                {
                    string name = ((BTClassicDeviceConnectionCommon)device).BluetoothName;
                    string macAddress = ((BTClassicDeviceConnectionCommon)device).MacAddress;
                    // With no filter set every device matches, as with a filter that has no valid
                    // entries.
                    connectedDevices.Add(new BluetoothClassicDeviceInfo() { Name = name, MacAddress = macAddress, IsBound = true, IsConnected = true, MatchesFilter = Filter?.DoesNameOrMacAddressMatchFilter(name, macAddress) ?? true });
                }
            }
            return connectedDevices;
        }

        /// <summary>
        /// Gets the instance of a Bluetooth classic connection that matches the specified
        /// <param name="name">The name of the BT device.</param>
        /// <param name="address">The address of the BT device.</param>
        private BTClassicDeviceConnectionCommon GetMatchingConnectedDevice(string name, string address)
        {
            BTClassicDeviceConnectionCommon btDevice = null;

            foreach (var device in ConnectedDevices)
            {
                if (!device.IsSlave)
                {
                    var btDeviceCandidate = (BTClassicDeviceConnectionCommon)device;
                    // A device counts as already connected only when name, address and
                    // ConnectionStatus all match; an entry with the same address but a different
                    // name is treated as a new device.
                    if (btDeviceCandidate.BluetoothName == name && btDeviceCandidate.MacAddress == address && btDeviceCandidate.ConnectionStatus)
                    {
                        btDevice = btDeviceCandidate;
                        break;
                    }
                }
            }

            return btDevice;
        }

        /// <summary>
        /// Connect to a specified Bluetooth classic device.
        /// </summary>
        /// <param name="btDevice">The device to connect to.</param>
        /// <returns></returns>
        private bool ConnectToDevice(BluetoothClassicDeviceInfo btDevice)
        {
            var returnValue = false;
            if (CheckBluetoothSupport())
            {
                var btObject = GetMatchingConnectedDevice(btDevice.Name, btDevice.MacAddress);

                if (btObject == null)
                {
                    try
                    {
                        // Connection is attempted when either name or address is present;
                        // StartConnection then opens by address alone.
                        if (!String.IsNullOrEmpty(btDevice?.Name) || !String.IsNullOrEmpty(btDevice?.MacAddress))
                        {
                            returnValue = StartConnection(btDevice.Name, btDevice.MacAddress);
                        }
                    }
                    catch (ArgumentNullException ex)
                    {
                        _logger.Error($" ConnectToDevice Error : {ex.Message}");
                        return returnValue;
                    }
                }
                else
                {
                    _logger.Trace($" ConnectToDevice Already connected : {btDevice.Name}");
                }
            }
                                  
            return returnValue;
        }

        /// <summary>
        /// Starts the enumeration for all Bluetooth Classic devices.
        /// </summary>
        /// <returns></returns>
        public bool StartEnumeration()
        {
            _logger.Info("Start BT Classic enumeration");
            // Polling starts even without Bluetooth support; each poll repeats the check and does
            // nothing until support appears.
            if (!CheckBluetoothSupport())
            {
                _logger.Warn("BT Classic not supported/enabled");
            }
            _enumeratePoller.StartPolling();
            _timeOutCheckerPoller.StartPolling();

            return true;
        }

        /// <summary>
        /// Main enumeration method. Connects to any new available paired devices and send device information requests 
        /// to all those that are already connected.
        /// </summary>
        private bool ConnectAndSendDeviceInfoRequest()
        {
            if (CheckBluetoothSupport())
            {
                // Order matters: disconnecting non-matching devices first means a filter change
                // frees the main connection before new matches are connected in the same pass, and
                // info requests go only to what is open afterwards.
                DisconnectDevicesThatDontMatchFilter();
                ConnectToAvailablePairedDevicesThatMatchTheFilter();               
                SendDeviceInfoRequests();
            }
            return true;
        }

        /// <summary>
        /// Retrieves the list of available paired devices and tries to connect to those that match the filter.
        /// </summary>
        private void ConnectToAvailablePairedDevicesThatMatchTheFilter()
        {
            IList<BluetoothClassicDeviceInfo> availableDevices = GetAvailablePairedDevices();
            LogAvailableDevicesChanges(availableDevices);

            // The adapter result is narrowed only when a valid filter exists; with no filter every
            // paired device is tried.
            if (Filter != null && Filter.HasValidFilters())
            {
                availableDevices = Filter.FilterDevices(availableDevices);
            }

            foreach (var availableDevice in availableDevices)
            {
                if (ConnectToDevice(availableDevice))
                {
                    _logger.Info($"Device {availableDevice.Name} : Address {availableDevice.MacAddress}  Connected");
                }
                else
                {
                    _logger.Trace($"Device {availableDevice.Name} : Address {availableDevice.MacAddress}  Couldnt connect");
                }
            }
        }

        /// <summary>
        /// Compares the latest list of available devices with the list of previously retrieved ones and logs any changes.
        /// </summary>
        /// <param name="latest">The latest retrieved list of available Bluetooth classic devices.</param>
        private void LogAvailableDevicesChanges(IList<BluetoothClassicDeviceInfo> latest)
        {
            //what new records are available by comparing what we found against cache
            IEnumerable<BluetoothClassicDeviceInfo> discoveredNew = latest.Except(_availableDevicesCache);

            //what old records no longer exist in the latest set
            IEnumerable<BluetoothClassicDeviceInfo> maybeRemoved = _availableDevicesCache.Except(latest);

            //only display message if we actually have something to display
            if (discoveredNew.Count() > 0)
            {
                _logger.Info("New Bluetooth devices available for enumeration:");
            }

            foreach (var newlyAvailableDevice in discoveredNew)
            {
                _logger.Info(newlyAvailableDevice.ToString());
            }

            if (maybeRemoved.Count() > 0)
            {
                _logger.Info("Bluetooth devices no longer available for enumeration:");
            }

            foreach (var unAvailableDevice in maybeRemoved)
            {
                _logger.Info(unAvailableDevice.ToString());
            }

            // update our cached list
            _availableDevicesCache = latest;
        }

        /// <summary>
        /// Sends device information requests to all the connected Bluetooth Classic devices.
        /// </summary>
        private void SendDeviceInfoRequests()
        {
            // Requests go to every open connection in the short list, including the main one, but
            // not to slaves.
            foreach (var item in _deviceShortList)
            {
                if (item.IsOpened)
                {
                    item.RequestDeviceInformation(true, true);
                }
            }
        }

        /// <summary>
        /// Disconnects from any Bluetooth classic devices that no longer match the given filter.
        /// </summary>
        private void DisconnectDevicesThatDontMatchFilter()
        {
            var devices = ConnectedDevices.ToList();
            foreach (var device in devices)
            {
                // Only direct Bluetooth connections are checked; slaves are not matched against
                // the filter here.
                if (device is BTClassicDeviceConnectionCommon btDevice)
                {
                    // With no filter set every device matches, so none is disconnected.
                    if (Filter?.DoesNameOrMacAddressMatchFilter(btDevice.BluetoothName, btDevice.MacAddress) == false)
                    {
                        _logger.Info($"Connected Bluetooth device {btDevice.BluetoothName} no longer matches filter");
                        btDevice.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loop to check for connection timeouts
        /// </summary>
        /// <returns></returns>
        private bool TimeOutChecker()
        {
            // Only connections still reporting a live status are checked for timeout; CheckTimeout
            // decides what a timeout does.
            foreach (BTClassicDeviceConnectionCommon btDevice in _deviceShortList)
            {
                if (btDevice.ConnectionStatus)
                {
                    btDevice.CheckTimeout();
                }
            }
            return true;
        }

        /// <summary>
        /// Disconnects from all connected devices.
        /// </summary>
        private void DisconnectFromAllDevices()
        {
            // A snapshot is taken because Close raises ConnectionStatusChanged, which removes
            // entries from ConnectedDevices during the loop.
            var devices = ConnectedDevices.ToList();

            foreach (var device in devices)
            {
                device.Close();
            }
            _logger.Info(string.Format("Stopped {0} device(s)", devices.Count));
        }

        /// <summary>
        /// Creates a new IBluetoothClassicConnection instance.
        /// </summary>
        public IBluetoothClassicConnection CreateIBluetoothClassicConnection()
        {
            return _bluetoothClassicAdapter.CreateBluetoothClassicConnection(_logProvider); 
        }

        /// <summary>
        /// Stops Bluetooth device enumeration.
        /// </summary>
        public void StopEnumeration()
        {
            // Clearing the cache makes the next start log every available device as new.
            _availableDevicesCache.Clear();
            _logger.Info("Stop enumeration");
            // The no-wait stop returns at once, so a poll already running may overlap with the
            // disconnects that follow.
            _enumeratePoller.StopPollingNoWait();
            _timeOutCheckerPoller.StopPollingNoWait();
            DisconnectFromAllDevices();
        }

        /// <summary>
        /// Checks whether bluetooth is enabled or supported in this device.
        /// </summary>
        public bool CheckBluetoothSupport()
        {
            if (!IsBluetoothSuported)
            {
                _logger.Trace("Bluetooth is not enabled or not supported in this device."); 
                return false;
            }
            return true;
        }


        /// <summary>
        /// Disconnects from an specific Bluetooth device
        /// Current use case: validate the binding data.
        /// </summary>
        /// <param name="device">The device to disconnect from.</param>
        public bool DisconnectDevice(BTClassicDeviceConnectionCommon device)
        {
            // Without Bluetooth support nothing is closed, yet true is still returned.
            if (CheckBluetoothSupport())
            {
                device.Close();
            }
            return true;
        }

        /// <summary>
        /// Starts a Bluetooth connection to a specified address. 
        /// </summary>
        /// <param name="name">The Bluetooth device name</param>
        /// <param name="macAddress">Mac address of the device</param>
        private bool StartConnection(string name, string macAddress)
        {
            var returnValue = false;
            if (CheckBluetoothSupport())
            {
                var btDevice = GetMatchingConnectedDevice(name, macAddress);
                if (btDevice == null)
                {
                    // The main connection is handed to any matching device when it is not open,
                    // and its name and address are overwritten; DisconnectRequested is reset so an
                    // earlier Close does not keep the reused connection down.
                    if (!((BTClassicDeviceConnectionCommon)MainDeviceConnection).IsOpened)
                    {
                        btDevice = (BTClassicDeviceConnectionCommon)MainDeviceConnection;
                        if (btDevice.BluetoothName != name)
                        {
                            _logger.Info("Filter match main => Adding Bluetooth Device : " + name + " " + macAddress + " to enumeration");
                        }
                        btDevice.BluetoothName = name;
                        btDevice.MacAddress = macAddress;
                        btDevice.DisconnectRequested = false;
                    }
                    else
                    {
                        _logger.Info("Filter match => Adding Bluetooth Device : " + name + " " + macAddress + " to enumeration");
                        btDevice = new BTClassicDeviceConnectionCommon(CreateIBluetoothClassicConnection(), _backgroundPollFactory, _logProvider, _dateTimeProvider, _timeOutTimeMs, true);

                        btDevice.BluetoothName = name;
                        btDevice.MacAddress = macAddress;
                        _deviceShortList.Add(btDevice);

                    }
 
                }

                // Open is attempted both for a new or reused connection and for one already found
                // connected; a false result closes that connection, which also drops it from
                // ConnectedDevices through the status handler.
                if (btDevice.Open(new object[] { macAddress }))
                {
                    // Handlers are attached on every successful open and detached only when a
                    // disconnect is reported, so each open is paired with one later removal.
                    btDevice.ConnectionStatusChanged += BluetoothCDeviceConnectionCommon_ConnectionStatusChanged;
                    btDevice.UnroutedPacketReceived += ExpectedDevice_UnroutedPacketReceived;
                    btDevice.StartReceiver();
                    returnValue = true;
                }
                else
                {
                    _logger.Trace(" The connection reached the maximum number of attempts ");
                    btDevice.Close();
                    if (btDevice != MainDeviceConnection)
                    {
                        _deviceShortList.Remove(btDevice);
                    }
                    returnValue = false;
                }
            }
            return returnValue;
        }

        private void ExpectedDevice_UnroutedPacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            var expectedDevice = device as BTClassicDeviceConnectionCommon;
            if (expectedDevice != null)
            {
                _logger.Debug("Creating slave connection instance");
                // A packet no routing filter claimed is taken as coming from a secondary device
                // behind this connection, addressed by the packet's source address.
                var deviceLocal = expectedDevice.CreateSlaveConnection(e.ReceivedPacket.Packet.SourceAddress);

                // Equality here decides whether the new slave object stands for one already
                // connected; if so the existing instance receives the packet and no second
                // receiver or filter is registered.
                var deviceActive = ConnectedDevices.FirstOrDefault(d => d == deviceLocal);
                if (deviceActive != null)
                {
                    _logger.Debug("Slave device already exists.");
                    deviceLocal = deviceActive as SlaveDeviceConnection;
                    }
                else
                {
                    _logger.Debug("Starting receiver for the slave device.");
                    deviceLocal.StartReceiver();
                    deviceLocal.ConnectionStatusChanged += BluetoothCDeviceConnectionCommon_ConnectionStatusChanged;
                    // Registering the slave's packet filter on the parent routes later packets
                    // from that source straight to the slave instead of raising this event again.
                    expectedDevice.RegisterFilter(deviceLocal.PacketFilter, deviceLocal);
                }

                // The packet that caused the slave to be created is passed on so it is not lost.
                deviceLocal.ReceivePacket(e.ReceivedPacket);
            }
        }

        private void BluetoothCDeviceConnectionCommon_ConnectionStatusChanged(object sender, bool connected)
        {
            bool devicesChanged = false;

            try
            {
                if (sender is IDeviceConnection device)
                {
                    if (connected)
                    {
                        // Ignore duplicates
                        if (!ConnectedDevices.Contains(device))
                        {
                            _logger.InfoFormat("Adding device " + DeviceConnection.GetDeviceConnectionString(device));
                            ConnectedDevices.Add(device);
                            devicesChanged = true;
                        }
                    }
                    else
                    {
                        // Ignore duplicates
                        if (ConnectedDevices.Contains(device))
                        {
                            _logger.InfoFormat("Removing device Address: " + DeviceConnection.GetDeviceConnectionString(device));
                            ConnectedDevices.Remove(device);
                            devicesChanged = true;
                        }

                        // Detaching on disconnect stops a closed connection from reporting into
                        // this enumerator; a later successful StartConnection attaches the
                        // handlers again.
                        if (sender is BTClassicDeviceConnectionCommon deviceConn)
                        {
                            // If we fail to connect to an expected slave device remove the
                            // reference to facillitate enumeration to reconnect
                            deviceConn.ConnectionStatusChanged -= BluetoothCDeviceConnectionCommon_ConnectionStatusChanged;
                            deviceConn.UnroutedPacketReceived -= ExpectedDevice_UnroutedPacketReceived;
                            // A closed extra connection is not used again; the next pass makes a
                            // new one for its device.
                            if (deviceConn != MainDeviceConnection)
                            {
                                _deviceShortList.Remove(deviceConn);
                            }
                        }
                        
                    }

                    if (devicesChanged)
                    {
                        // The live ConcurrentList is passed, not a copy, so handlers see later
                        // changes as well.
                        ConnectedDevicesUpdated?.Invoke(this, ConnectedDevices);
                    }
                }
            }
            catch (Exception ex) when (ex is AggregateException || ex is System.Net.Sockets.SocketException || ex is ArgumentNullException || ex is NullReferenceException)
            {
                _logger.Error($"BluetoothCDeviceConnectionCommon_ConnectionStatusChanged Exception : ", ex);
            }
        }
    }
}
