using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using RenviRio.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenviRio.Communication.Serial
{
    /// <summary>
    /// The class to enumerate connected devices.
    /// </summary>
    public class SerialDeviceEnumerator : IDeviceEnumerator
    {
        /// <summary>
        /// Only names matching these forms (/dev/ttymxcN, /dev/ttyUSBN, COMN) are ever opened; any
        /// other name is logged and skipped.
        /// </summary>
        private const string LINUX_SERIAL_PORT = "(\\/dev\\/ttymxc)(\\d+)";
        private const string LINUX_USB_PORT = "(\\/dev\\/ttyUSB)(\\d+)";
        private const string WINDOWS_COM_PORT = "(COM)(\\d+)";

        private readonly object _lock = new object();
        private readonly object _filterLock = new object();
        readonly ILog _logger;
        private ISerialPortFactory _serialPortFactory;
        private IBackgroundPollFactory _backgroundPollFactory;

        readonly Dictionary<string, SerialDeviceConnection> _serialDevices;
        private readonly ILogProvider _logProvider;
        private Regex _portRegex;
        private bool _manuallyManageDevices;
        private List<string> _managedDevices;
        private SerialConnectionFilter _filter;

        /// <summary>
        /// A list of IDeviceConnections, each represents a connection to a device.
        /// </summary>
        public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

        /// <summary>
        /// Handler for when the list of IDeviceConnections is updated.
        /// </summary>
        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

        public bool PollSlaves { get; set; }

        public SerialConnectionFilter Filter
        {
            get
            {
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
                    _logger.Info($"Set New Serial Connection Filter - {_filter}");
                }
                
            }
        }

        /// <summary>
        /// Keeps a reference to the first device connection that was connected.
        /// </summary>
        public IDeviceConnection MainDeviceConnection { get; private set; }

        /// <summary>
        /// Constructor for the SerialDeviceEnumator given a log provider.
        /// </summary>
        /// <param name="logProvider">The LogProvider to use via injection.</param>
        /// <param name="serialPortFactory"></param>
        /// <param name="pollSlaves">Whether to also auto connect to slave devices.</param>
        public SerialDeviceEnumerator(ILogProvider logProvider, ISerialPortFactory serialPortFactory, bool pollSlaves, IBackgroundPollFactory backgroundPollFactory)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();
            _logProvider = logProvider;
            _logger = _logProvider.GetLogger<SerialDeviceEnumerator>();
            _serialPortFactory = serialPortFactory;
            _backgroundPollFactory = backgroundPollFactory;
            _serialDevices = new Dictionary<string, SerialDeviceConnection>();
            _portRegex = new Regex(LINUX_SERIAL_PORT + "|" + LINUX_USB_PORT + "|" + WINDOWS_COM_PORT);
            PollSlaves = pollSlaves;
            _manuallyManageDevices = false;
        }

        /// <summary>
        /// Updates the Serial Port list that will be polled for available devices to connect to
        /// </summary>
        /// <param name="manuallyManageDevices">whether to poll for any serial port, or a specific serial port, essentially can override SerialConnectionFilter to restrict to certain ports</param>
        /// <param name="managedDevicePorts">The list of ports to poll, OVERRIDE ALL Filtering on the SerialConnectionFilter</param>
        public void UpdateExpectedDevices(bool manuallyManageDevices, List<string> managedDevicePorts = null)
        {
            // Passing null clears the managed list and always switches back to all available
            // ports, whatever manuallyManageDevices says.
            if (managedDevicePorts != null)
            {
                _managedDevices = managedDevicePorts;
                _manuallyManageDevices = manuallyManageDevices;
            }
            else
            {
                _managedDevices = new List<string>();
                _manuallyManageDevices = false;
            }
        }

        /// <summary>
        /// Internal event handler for connection status changes.  Creates or removes a device from the list of connected ones.
        /// </summary>
        /// <param name="sender">Should be an IDeviceConnection instance</param>
        /// <param name="connected">Whether the device is connected or not.</param>
        private void Device_ConnectionStatusChanged(object sender, bool connected)
        {
            IDeviceConnection device = sender as IDeviceConnection;
            bool updateListeners = false;
            if (device != null)
            {
                if (connected == true)
                {
                    if (ConnectedDevices.Contains(device) == false)
                    {
                        _logger.InfoFormat("Adding device " + DeviceConnection.GetDeviceConnectionString(device));
                        ConnectedDevices.Add(device);
                        updateListeners = true;
                        // The first device to report connected stays the main device; removing it
                        // later does not clear or replace this reference.
                        if (MainDeviceConnection == null)
                        {
                            MainDeviceConnection = device;
                        }
                    }
                }
                else
                {
                    if (ConnectedDevices.Contains(device) == true)
                    {
                        _logger.InfoFormat("Removing device " + DeviceConnection.GetDeviceConnectionString(device));
                        // A disconnected device is closed before removal, so its port is free to
                        // be reopened on a later pass.
                        device.Close();
                        ConnectedDevices.Remove(device);
                        updateListeners = true;
                    }
                }
                if (updateListeners)
                {
                    ConnectedDevicesUpdated?.Invoke(this, ConnectedDevices);
                }
            }
        }

        /// <summary>
        /// Method to call if a device sends an unexpected packet.  This is used to Create the slave connections.
        /// </summary>
        /// <param name="device">The device that received a message from a source address that is different from the device address.</param>
        private void Device_UnroutedPacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            var serialDevice = device as SerialDeviceConnection;
            if (serialDevice != null)
            {
                _logger.Debug("Creating slave connection instance");
                SlaveDeviceConnection slave = serialDevice.CreateSlaveConnection(e.ReceivedPacket.Packet.SourceAddress);
                // This compares with ==, so an existing slave is found only if the connection type
                // makes equal instances compare equal by that operator.
                IDeviceConnection existingSlaveDevice = ConnectedDevices.FirstOrDefault(d => d == slave);
                if (existingSlaveDevice != null) // if the new slave connection is NOT a new instance, use that instance.
                {
                    _logger.Debug("Slave device already exists.");
                    slave = existingSlaveDevice as SlaveDeviceConnection;
                }
                else
                {
                    _logger.Debug("Starting receiver for the slave device.");
                    slave.StartReceiver();

                    // Removing the handler before adding it keeps one subscription even if the
                    // same instance arrives here again.
                    slave.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                    slave.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                    serialDevice.RegisterFilter(slave.PacketFilter, slave);
                }
                // The packet that revealed the slave is delivered to it, so the first packet is
                // not lost.
                slave.ReceivePacket(e.ReceivedPacket); // all slaves added, will start the receiver, then handle this packet,
            }
        }

        /// <summary>
        /// Starts polling for serial devices
        /// </summary>
        public bool StartEnumeration()
        {
            return LocateConnectedDevices();
        }

        /// <summary>
        /// Closes all serial device connections
        /// </summary>
        public void CloseDevices()
        {
            // Taken with the pass's lock, so a pass adding a port cannot change the map meanwhile.
            lock (_lock)
            {
                foreach (var item in _serialDevices)
                {
                    item.Value.Close();
                }
                _logger.Info($"Stopped {_serialDevices.Count} device(s)");
            }
        }

        /// <summary>
        /// Locates the connected devices.  Uses the com port to find connected comm ports, attempt to create connections, and find any slave connections for the master/device connection.
        /// </summary>
        private bool LocateConnectedDevices()
        {
            bool attemptedConnectStatus = true;

            // The lock keeps passes from overlapping when enumeration is called from more than one
            // thread.
            lock (_lock)
            {
                //Main device that supports communications
                List<string> serialPortsToUse;
                // At the device limit only ports already connected are revisited; slave
                // connections share their master's port and are passed over.
                if (Filter != null && Filter.MaxDeviceCount > 0 && ConnectedDevices.Count >= Filter.MaxDeviceCount)
                {
                    // Don't enumerate if have reached max device limit.  Only check for already connected devices
                    serialPortsToUse = new List<string>(ConnectedDevices.OfType<SerialDeviceConnection>().Select(y => y.PortName));
                }
                else
                {
                    // this will add from either serial port list, which is either all ports, or managed ports, via the UpdateExpectedDevices method
                    serialPortsToUse = new List<string>(_manuallyManageDevices ? _managedDevices : _serialPortFactory.AvailableSerialPorts);
                }
                foreach (string portName in serialPortsToUse)
                {
                    if (_portRegex.IsMatch(portName) == false)
                    {
                        _logger.Info("Invalid port name: " + portName);
                        continue;
                    }
                    // Managed ports are still skipped unless the port factory lists them as
                    // available now.
                    if (_serialPortFactory.AvailableSerialPorts.Contains(portName) == false)
                    {
                        _logger.Warn("Port " + portName + " not listed in available ports");
                        continue;
                    }

                    SerialDeviceConnection connection;
                    // One connection is kept per port name and reused across passes; it is never
                    // removed from this map.
                    if (_serialDevices.TryGetValue(portName, out connection) == false)
                    {
                        // Each port gets its own poller with a 1 ms period and an 11 second quiet
                        // timeout.
                        connection = new SerialDeviceConnection(_serialPortFactory.GetSerialPort(_logProvider), portName, _backgroundPollFactory.GetNewBackgroundPoll(1), _logProvider, new DateTimeWrapper(), new TimeSpan(0, 0, 11));
                        connection.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                        connection.UnroutedPacketReceived += Device_UnroutedPacketReceived;
                        _serialDevices.Add(portName, connection);
                    }
                    if (connection.IsOpened == false)
                    {
                        try
                        {
                            _logger.Trace("Enumerator open device and start enumeration");
                            if (connection.Open() == true)
                            {
                                _logger.Trace("SerialDeviceEnumerator - portName: " + portName + " is Open");
                                // LastReceived is reset on open so the timeout counts from now,
                                // not from before the link was closed.
                                connection.LastReceived = DateTime.Now;
                                connection.StartReceiver();
                            }
                        }
                        catch (InvalidOperationException e)
                        {
                            _logger.Error("Invalid operation on the serial port for the expected serial connection.", e);
                            attemptedConnectStatus = false;
                        }
                    }
                    else
                    {
                        _logger.Trace("SerialDeviceEnumerator - portName: " + portName + " is ALREADY Open");
                    }

                    // Open the device connection to talk (request device and possibly slave device info).
                    if (connection.IsOpened)
                    {
                        connection.LockBus();
                        // The result of the last open port overwrites earlier results, including a
                        // false set by a failed open on an earlier port.
                        attemptedConnectStatus = connection.RequestDeviceInformation(PollSlaves, true);
                        _logger.Trace($"Device sent info request with result: {attemptedConnectStatus}");
                    }
                }
            }
            return attemptedConnectStatus;
        }
    }
}
