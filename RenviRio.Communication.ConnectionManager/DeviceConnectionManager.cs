/*
 * Merges the devices found by up to four link managers (TCP, J1939, serial and Bluetooth Classic)
 * into one shared ConnectedDevices list. The constructor chosen decides which links exist, and
 * every other member skips the links left null. Each link manager raises ConnectedDevicesUpdated
 * with its whole current device list. The handler swaps that link's entries in the shared list and
 * raises this class's own event with the merged list. Start, Stop and StopNoWait pass down to each
 * link that was built, and the Update methods and PollSlaves pass settings down to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using RenviRio.Communication.BluetoothClassic;
using RenviRio.Communication.J1939;
using RenviRio.Communication.Serial;
using RenviRio.Communication.Wifi;
using RenviRio.Protocol;
using j1939PubSubClient.Common;

namespace RenviRio.Communication.ConnectionManager
{
    /// <summary>
    /// This class manages the DeviceConnections to connected PELSALIX devices.
    /// It should be able to manage devices connected via:
    /// * WiFi/TCP (Can handle multiple connections)
    /// * J1939 CAN Bus (Can handle multiple connections)
    /// </summary>
    public class DeviceConnectionManager : IDeviceConnectionManager, IBaseDeviceConnectionManager
    {
        /// <summary>
        /// Only the Info calls in Start, Stop, StopNoWait and the per-link start and stop methods
        /// use this logger.
        /// </summary>
        private readonly ILog _logger;
        /// <summary>
        /// Each link manager field stays null unless the constructor in use builds it, so every
        /// member checks it before use.
        /// </summary>
        private TcpDeviceConnectionManager _tcpDeviceConnectionManager;
        private J1939DeviceConnectionManager _j1939DeviceConnectionManager;
        private SerialDeviceConnectionManager _serialDeviceConnectionManager;
        private BTClassicConnectionManager _bluetoothCConnectionManager;
        /// <summary>
        /// Holds the last PollSlaves value; it is set at construction and by the property setter.
        /// </summary>
        private bool _pollSlaves;
        /// <summary>
        /// Read only by Start, so a later Start does not restart TCP while UpdateTcpEnabled(false)
        /// is in effect; StartTCP itself ignores it.
        /// </summary>
        private bool _tcpEnabled = true;
        /// <summary>
        /// Read only by Start, which skips J1939 while UpdateJ1939Enabled(false) is in effect.
        /// </summary>
        private bool _j1939Enabled = true;

        /// <summary>
        /// List of currently connected devices.
        /// </summary>
        public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

        /// <summary>
        /// Changing this reaches only the TCP and serial managers. Bluetooth gets the value once,
        /// when it is built, and J1939 never takes it.
        /// </summary>
        public bool PollSlaves
        {
            get { return _pollSlaves; }
            // The new value is stored before it is pushed down, so the getter matches what the
            // link managers received.
            set
            {
                _pollSlaves = value;
                UpdateConnectionManagersPollSlaves(value);
            }
        }

        /// <summary>
        /// Set only by UpdateManagedDevices, after the link managers have been updated; it starts
        /// out false.
        /// </summary>
        public bool ManuallyManagingDevices { get; private set; }

        /// <summary>
        /// Occures whenever the list of connected devices is updated.
        /// </summary>
        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;
        /// <summary>
        /// Builds only TCP and J1939, so serial and Bluetooth members do nothing and
        /// GetAllPairedDevices returns an empty list.
        /// </summary>
        public DeviceConnectionManager(ILogProvider logProvider, ISocketFactory socketFactory, List<TcpDeviceConnectionInfo> expectedDevices, Ij1939Client j1939Client, IBackgroundPollFactory backgroundPollFactory, bool pollSlaves = true)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();
            _logger = logProvider.GetLogger<DeviceConnectionManager>();
            _pollSlaves = pollSlaves;
            _tcpDeviceConnectionManager = new TcpDeviceConnectionManager(logProvider, socketFactory, expectedDevices, backgroundPollFactory, pollSlaves, 3000);
            // Every link manager uses this same handler, which tells them apart by the sender's
            // ConnectionType.
            _tcpDeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            _j1939DeviceConnectionManager = new J1939DeviceConnectionManager(logProvider, j1939Client, backgroundPollFactory);
            _j1939DeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
        }

        /// <summary>
        /// Builds TCP, J1939 and Bluetooth Classic; serial stays null, so the serial methods and
        /// UpdateSerialFilter do nothing.
        /// </summary>
        public DeviceConnectionManager(ILogProvider logProvider, ISocketFactory socketFactory, List<TcpDeviceConnectionInfo> expectedDevices, IBluetoothClassicAdapter bluetoothClassicAdapter, Ij1939Client j1939Client, IBackgroundPollFactory backgroundPollFactory, bool pollSlaves = true)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();
            _logger = logProvider.GetLogger<DeviceConnectionManager>();
            _pollSlaves = pollSlaves;
            _tcpDeviceConnectionManager = new TcpDeviceConnectionManager(logProvider, socketFactory, expectedDevices, backgroundPollFactory, pollSlaves, 3000);
            _tcpDeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            _j1939DeviceConnectionManager = new J1939DeviceConnectionManager(logProvider, j1939Client, backgroundPollFactory);
            _j1939DeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            // Bluetooth gets _pollSlaves here only, so later PollSlaves changes do not reach it.
            _bluetoothCConnectionManager = new BTClassicConnectionManager(bluetoothClassicAdapter, logProvider, backgroundPollFactory, _pollSlaves, false, 5000, 10000);
            _bluetoothCConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
        }

        /// <summary>
        /// Builds TCP, J1939 and serial; Bluetooth stays null, so GetAllPairedDevices returns an
        /// empty list.
        /// </summary>
        public DeviceConnectionManager(ILogProvider logProvider, ISocketFactory socketFactory, List<TcpDeviceConnectionInfo> tcpExpectedDevices, Ij1939Client j1939Client, ISerialPortFactory serialPortFactory, IBackgroundPollFactory backgroundPollFactory, bool pollSlaves = true)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();
            _logger = logProvider.GetLogger<DeviceConnectionManager>();
            _pollSlaves = pollSlaves;
            _tcpDeviceConnectionManager = new TcpDeviceConnectionManager(logProvider, socketFactory, tcpExpectedDevices, backgroundPollFactory, pollSlaves, 3000);
            _tcpDeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            _j1939DeviceConnectionManager = new J1939DeviceConnectionManager(logProvider, j1939Client, backgroundPollFactory);
            _j1939DeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            _serialDeviceConnectionManager = new SerialDeviceConnectionManager(logProvider, serialPortFactory, backgroundPollFactory, pollSlaves, 10000);
            _serialDeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
        }

        /// <summary>
        /// Builds all four link managers, so every member of this class acts on each link.
        /// </summary>
        public DeviceConnectionManager(ILogProvider logProvider, ISocketFactory socketFactory, List<TcpDeviceConnectionInfo> expectedDevices, IBluetoothClassicAdapter bluetoothClassicAdapter, Ij1939Client j1939Client, ISerialPortFactory serialPortFactory, IBackgroundPollFactory backgroundPollFactory, bool pollSlaves = true)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();
            _logger = logProvider.GetLogger<DeviceConnectionManager>();
            _pollSlaves = pollSlaves;
            _tcpDeviceConnectionManager = new TcpDeviceConnectionManager(logProvider, socketFactory, expectedDevices, backgroundPollFactory, pollSlaves, 3000);
            _tcpDeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            _j1939DeviceConnectionManager = new J1939DeviceConnectionManager(logProvider, j1939Client, backgroundPollFactory);
            _j1939DeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            _serialDeviceConnectionManager = new SerialDeviceConnectionManager(logProvider, serialPortFactory, backgroundPollFactory, pollSlaves, 10000);
            _serialDeviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;

            _bluetoothCConnectionManager = new BTClassicConnectionManager(bluetoothClassicAdapter, logProvider, backgroundPollFactory, _pollSlaves, false, 5000, 10000);
            _bluetoothCConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
        }

        /// <summary>
        /// Many marks this as the aggregate. The handler instead matches devices against the
        /// ConnectionType of the link manager that sent the update.
        /// </summary>
        public DeviceConnectionType ConnectionType => DeviceConnectionType.Many;

        /// <summary>
        /// There is no single main connection here, so callers must use ConnectedDevices or
        /// GetDeviceConnection.
        /// </summary>
        public IDeviceConnection MainDeviceConnection => throw new NotSupportedException();

        /// <summary>
        /// The sender must implement IBaseDeviceConnectionManager, or the cast throws
        /// InvalidCastException. An empty list from a link clears all of that link's devices.
        /// </summary>
        internal void DeviceConnectionManager_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> connectedDevices)
        {
            // All connected devices from the sending ConnectionManager are removed and replaced,
            // under a lock so that two updates of one link cannot interleave and list its devices
            // twice.
            lock (ConnectedDevices)
            {
                // For example, if the shared list holds TCP devices A and B and J1939 device C,
                // and TCP now reports only A, then A and B are removed and A is added back. That
                // leaves C and A, and C is untouched.
                ConnectedDevices.RemoveAll(x => x.ConnectionType == ((IBaseDeviceConnectionManager)sender).ConnectionType);
                ConnectedDevices.AddRange(connectedDevices);
            }

            // Raised after the lock is released and passes the shared list itself, not a copy.
            ConnectedDevicesUpdated?.Invoke(this, ConnectedDevices);
        }

        /// <summary>
        /// Builds only Bluetooth Classic, so Start starts just that link. UpdateTcpEnabled and
        /// UpdateJ1939Enabled then only record their flags.
        /// </summary>
        public DeviceConnectionManager(ILogProvider logProvider, IBluetoothClassicAdapter bluetoothClassicAdapter, IBackgroundPollFactory backgroundPollFactory, bool pollSlaves = true)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();
            _logger = logProvider.GetLogger<DeviceConnectionManager>();
            _pollSlaves = pollSlaves;

            _bluetoothCConnectionManager = new BTClassicConnectionManager(bluetoothClassicAdapter, logProvider, backgroundPollFactory, _pollSlaves, false, 5000, 10000);
            _bluetoothCConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
        }

        /// <summary>
        /// Start polling for devices on this DeviceConnectionManager
        /// </summary>
        public void Start()
        {
            // Every link that Stop and StopNoWait stop is started again here, except TCP and J1939
            // while UpdateTcpEnabled or UpdateJ1939Enabled has disabled them.
            if (_tcpEnabled)
            {
                // StartTCP checks for null on its own, so this branch is safe to reach when TCP
                // was not built.
                StartTCP();
            }
            // Serial has no enable flag, so it starts whenever the serial manager exists.
            StartSerial();
            if (_j1939DeviceConnectionManager!=null && _j1939Enabled)
            {
                _logger.Info($"Start J1939 Connection");
                _j1939DeviceConnectionManager.Start();
            }

            if (_bluetoothCConnectionManager != null)
            {
                _logger.Info($"Start Bluetooth Connection");
                _bluetoothCConnectionManager.Start();
            }
        }

        /// <summary>
        /// Starts TCP regardless of _tcpEnabled, unlike Start.
        /// </summary>
        public void StartTCP()
        {
            if (_tcpDeviceConnectionManager != null)
            {
                _logger.Info($"Start TCP Connection");
                _tcpDeviceConnectionManager.Start();
            }
        }

        /// <summary>
        /// Does nothing when the constructor in use did not build a serial manager.
        /// </summary>
        public void StartSerial()
        {
            if (_serialDeviceConnectionManager != null)
            {
                _logger.Info($"Start Serial Connection");
                _serialDeviceConnectionManager.Start();
            }
        }

        /// <summary>
        /// Returns before serial polling has stopped; StopSerial is the variant that waits.
        /// </summary>
        public void StopNoWaitSerial()
        {
            if (_serialDeviceConnectionManager != null)
            {
                _logger.Info($"StopNoWait Serial Connection");
                _serialDeviceConnectionManager.StopNoWait();
            }
        }

        /// <summary>
        /// Returns before TCP polling has stopped; it leaves _tcpEnabled unchanged, so a later
        /// Start still restarts TCP.
        /// </summary>
        public void StopNoWaitTCP()
        {
            if (_tcpDeviceConnectionManager != null)
            {
                _logger.Info($"StopNoWait TCP Connection");
                _tcpDeviceConnectionManager.StopNoWait();
            }
        }

        /// <summary>
        /// Blocks until the serial manager's Stop returns.
        /// </summary>
        public void StopSerial()
        {
            if (_serialDeviceConnectionManager != null)
            {
                _logger.Info($"Stop Serial Connection");
                _serialDeviceConnectionManager.Stop();
            }
        }

        /// <summary>
        /// Blocks until TCP polling has stopped; like StopNoWaitTCP, it leaves _tcpEnabled
        /// unchanged.
        /// </summary>
        public void StopTCP()
        {
            if (_tcpDeviceConnectionManager != null)
            {
                _logger.Info($"Stop TCP Connection");
                _tcpDeviceConnectionManager.Stop();
            }
        }

        /// <summary>
        /// Stop polling for devices on this DeviceConnectionManager
        /// Returns after the polling has stopped.
        /// </summary>
        public void Stop()
        {
            // The links stop one after another in a fixed order, TCP, J1939, Bluetooth and then
            // serial, and each Stop returns before the next begins.
            _logger.Info($"Stop");
            // Like Start, this covers every link that was built, including TCP and serial.
            if (_tcpDeviceConnectionManager != null)
            {
                _tcpDeviceConnectionManager.Stop();
            }
            if (_j1939DeviceConnectionManager != null)
            {
                _j1939DeviceConnectionManager.Stop();
            }
            if (_bluetoothCConnectionManager != null)
            {
                // Bluetooth receives a blocking Stop and then a StopNoWait, in that order.
                _bluetoothCConnectionManager.Stop();
                _bluetoothCConnectionManager.StopNoWait();
            }
            if (_serialDeviceConnectionManager != null)
            {
                _serialDeviceConnectionManager.Stop();
            }
        }
        /// <summary>
        /// Stop polling for devices on this DeviceConnectionManager
        /// Returns before the polling has been stopped
        /// </summary>
        public void StopNoWait()
        {
            // Neither stop method changes the enable flags or clears ConnectedDevices; the device
            // list changes only when a link manager reports an update.
            _logger.Info($"StopNoWait");
            if (_tcpDeviceConnectionManager != null)
            {
                _tcpDeviceConnectionManager.StopNoWait();
            }
            if (_j1939DeviceConnectionManager != null)
            {
                _j1939DeviceConnectionManager.StopNoWait();
            }
            if (_bluetoothCConnectionManager != null)
            {
                _bluetoothCConnectionManager.StopNoWait();
            }
            if (_serialDeviceConnectionManager != null)
            {
                _serialDeviceConnectionManager.StopNoWait();
            }
        }

        /// <summary>
        /// Finds the connection for the provided device
        /// </summary>
        /// <param name="deviceInfo"></param>
        public IDeviceConnection GetDeviceConnection(DeviceInfo deviceInfo)
        {
            // Matching falls back in a fixed order: serial number, then device name, and the first
            // device that matches wins. For example, if no connected device has the requested
            // serial number but two share its name, the earlier one in the list is returned. The
            // result is null when nothing matches or the list is empty.
            return ConnectedDevices.FirstOrDefault(x => x.DeviceInformation.SerialNumber == deviceInfo.SerialNumber)
            ?? ConnectedDevices.FirstOrDefault(x => x.DeviceInformation.DeviceName == deviceInfo.DeviceName);
        }

        /// <summary>
        /// Will scan for devices previously added to the device list
        /// </summary>
        public void UpdateManagedDevices(bool manuallyManageDevices,
            List<string> serialDevices = null,
            List<TcpDeviceConnectionInfo> tcpDevices = null,
            List<byte> j1939Devices = null,
            BluetoothClassicConnectionFilter bluetoothClassicConnectionFilter = null)
        {
            // Null lists are passed through to each manager unchanged. A link that was not built
            // is skipped by the null-conditional call.
            _tcpDeviceConnectionManager?.UpdateExpectedDevices(manuallyManageDevices, tcpDevices);
            _j1939DeviceConnectionManager?.UpdateExpectedDevices(manuallyManageDevices, j1939Devices);
            // Bluetooth receives only its filter, not the manuallyManageDevices flag.
            _bluetoothCConnectionManager?.UpdateExpectedDevices(bluetoothClassicConnectionFilter);
            // Routed through the public serial method so that it shares one code path with callers
            // that update serial ports on their own.
            UpdateSerialPolledDevices(manuallyManageDevices, serialDevices);
            // Recorded even when some links were not built, so it reflects the request, not what
            // each link accepted.
            ManuallyManagingDevices = manuallyManageDevices;
        }

        /// <summary>
        /// Updates only the serial ports and leaves ManuallyManagingDevices unchanged.
        /// </summary>
        public void UpdateSerialPolledDevices(bool arePortsManuallyManaged, List<string> serialDevices)
        {
            _serialDeviceConnectionManager?.UpdateExpectedDevices(arePortsManuallyManaged, serialDevices);
        }

        /// <summary>
        /// Acts at once and also records the flag for later Start calls. Disabling uses StopNoWait,
        /// so this returns before TCP polling has stopped.
        /// </summary>
        public void UpdateTcpEnabled(bool isEnabled)
        {
            _tcpEnabled = isEnabled;
            if (isEnabled)
            {
                // Starts TCP whether or not it is already running; the flag is recorded first, so
                // Start agrees with it afterwards.
                _tcpDeviceConnectionManager?.Start();
            }
            else
            {
                _tcpDeviceConnectionManager?.StopNoWait();
            }
        }

        /// <summary>
        /// Same pattern as UpdateTcpEnabled: the flag is stored first, then J1939 is started, or
        /// stopped without waiting.
        /// </summary>
        public void UpdateJ1939Enabled(bool isEnabled)
        {
            _j1939Enabled = isEnabled;
            if (isEnabled)
            {
                _j1939DeviceConnectionManager?.Start();
            }
            else
            {
                _j1939DeviceConnectionManager?.StopNoWait();
            }
        }

        /// <summary>
        /// Does nothing when no serial manager was built; the filter is not stored here.
        /// </summary>
        public void UpdateSerialFilter(SerialConnectionFilter serialConnectionFilter)
        {
            _serialDeviceConnectionManager?.UpdateSerialConnectionFilter(serialConnectionFilter);
        }

        /// <summary>
        /// Only TCP and serial expose PollSlaves here.
        /// </summary>
        private void UpdateConnectionManagersPollSlaves(bool pollSlaves)
        {
            if (_tcpDeviceConnectionManager != null)
            {
                _tcpDeviceConnectionManager.PollSlaves = pollSlaves;
            }
            if (_serialDeviceConnectionManager != null)
            {
                _serialDeviceConnectionManager.PollSlaves = pollSlaves;
            }
        }

        /// <summary>
        /// Return a list of paired devices for the provided Bluetooth driver
        /// Empty if the _bluetoothCConnectionManager is null (Not available for provided Bluetooth driver)
        /// </summary>
        public IList<BluetoothClassicDeviceInfo> GetAllPairedDevices()
        {
            // A new empty list is returned on each call when Bluetooth was not built, so callers
            // may change it without affecting later calls.
            return _bluetoothCConnectionManager == null ?  new List<BluetoothClassicDeviceInfo>() : _bluetoothCConnectionManager.GetAllPairedDevices();
        }
    }
}
