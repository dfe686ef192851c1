/*
 * Holds two lists of TCP device connections: the expected devices from construction and the
 * managed devices set by UpdateExpectedDevices. The manual-management flag chooses which list is
 * used. Each LocateConnectedDevices pass opens and starts receivers on closed devices, then
 * requests information from every open one. Connection-status events keep ConnectedDevices current
 * and raise ConnectedDevicesUpdated. A packet that a master cannot route creates or reuses a slave
 * connection for the packet's source address, and that slave reports through the same status
 * handler. When a master drops, its slaves are timed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using RenviRio.Protocol;

namespace RenviRio.Communication.Wifi
{
    public class TcpDeviceEnumerator : IDeviceEnumerator
    {
        private readonly ILog _logger;
        private readonly ISocketFactory _socketFactory;
        private readonly IBackgroundPollFactory _backgroundPollFactory;
        /// <summary>
        /// Filled once in the constructor and never changed afterwards.
        /// </summary>
        private readonly IList<TcpDeviceConnection> _expectedDevices;
        private readonly ILogProvider _logProvider;
        /// <summary>
        /// Null until UpdateExpectedDevices first runs, and read only while _manuallyManageDevices
        /// is true, which is set only there.
        /// </summary>
        private List<TcpDeviceConnection> _managedDevices;
        private bool _manuallyManageDevices;

        /// <summary>
        /// Serialises enumeration passes with list replacement.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Holds masters and slaves alike. Entries are added and removed only by the status
        /// handler.
        /// </summary>
        public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

        public bool PollSlaves { get; set; }
        public IDeviceConnection MainDeviceConnection { get; private set; }

        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

        public TcpDeviceEnumerator(
            ILogProvider logProvider,
            ISocketFactory socketFactory,
            List<Communication.TcpDeviceConnectionInfo> expectedDevicesInfo,
            bool pollSlaves,
            IBackgroundPollFactory backgroundPollFactory)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();

            _logProvider = logProvider;
            _logger = logProvider.GetLogger<TcpDeviceEnumerator>();
                _socketFactory = socketFactory;
            _backgroundPollFactory = backgroundPollFactory;

            _expectedDevices = new List<TcpDeviceConnection>();

            // Entries that are null or have a null Address are skipped. For example, infos [null,
            // A, B] give two devices, with A as the main connection.
            foreach (var deviceInfo in expectedDevicesInfo)
            {
                if (deviceInfo != null && deviceInfo.Address != null)
                {
                    // create a device connection
                    var device = new TcpDeviceConnection(
                        logProvider,
                        socketFactory,
                        backgroundPollFactory,
                        deviceInfo.Address,
                        deviceInfo.Port,
                        deviceInfo.Timeout,
                        new DateTimeWrapper());

                    device.ConnectionStatusChanged += ExpectedDevice_ConnectionStatusChanged;
                    device.UnroutedPacketReceived += ExpectedDevice_UnroutedPacketReceived;

                    _expectedDevices.Add(device);

                    if (MainDeviceConnection == null)
                    {
                        MainDeviceConnection = device;
                    }
                }
            }

            PollSlaves = pollSlaves;
        }

        public void UpdateExpectedDevices(
            bool manuallyManageDevices,
            List<Communication.TcpDeviceConnectionInfo> managedDevicesInfo = null)
        {
            // Taken with the pass's lock, so a pass over the old list cannot reopen the devices
            // closed here.
            lock (_lock)
            {
                // Runs while the flag still holds its old value, so it closes the list that is
                // active now, before that list is replaced.
                CloseDevices();

                var managedDevices = new List<TcpDeviceConnection>();

                if (managedDevicesInfo != null)
                {
                    foreach (var deviceInfo in managedDevicesInfo)
                    {
                        if (deviceInfo != null && deviceInfo.Address != null)
                        {
                            // create a device connection
                            var device = new TcpDeviceConnection(
                                _logProvider,
                                _socketFactory,
                                _backgroundPollFactory,
                                deviceInfo.Address,
                                deviceInfo.Port,
                                deviceInfo.Timeout,
                                new DateTimeWrapper());

                            device.ConnectionStatusChanged += ExpectedDevice_ConnectionStatusChanged;
                            device.UnroutedPacketReceived += ExpectedDevice_UnroutedPacketReceived;

                            managedDevices.Add(device);

                            // Set only while still null, so a managed device becomes main only
                            // when no expected device had an address.
                            if (MainDeviceConnection == null)
                            {
                                MainDeviceConnection = device;
                            }
                        }
                    }
                }

                _managedDevices = managedDevices;
                // From the next pass on, LocateConnectedDevices and CloseDevices use this list. A
                // null managedDevicesInfo leaves it empty.
                _manuallyManageDevices = (managedDevices != null) ? manuallyManageDevices : false;
            }
        }

        /// <summary>
        /// Senders that are not an IDeviceConnection are ignored.
        /// </summary>
        private void ExpectedDevice_ConnectionStatusChanged(object sender, bool connected)
        {
            var device = sender as IDeviceConnection;

            var connectedDevicesChanged = false;

            if (device != null)
            {
                if (connected)
                {
                    // update state by adding to connected devices list
                    if (!ConnectedDevices.Contains(device))
                    {
                        _logger.InfoFormat(string.Format(
                            "Adding device {0}", DeviceConnection.GetDeviceConnectionString(device)));
                        ConnectedDevices.Add(device);
                        connectedDevicesChanged = true;
                    }
                }
                else
                {
                    if (ConnectedDevices.Contains(device))
                    {
                        _logger.InfoFormat("Removing device Address: " + DeviceConnection.GetDeviceConnectionString(device));
                        device.Close();

                        // Remove the slave devices that were connected with this master (same IP address with a diff port).
                        RemoveSlaveDevices(device);

                        // update state by removing from connected devices list
                        ConnectedDevices.Remove(device);
                        connectedDevicesChanged = true;
                    }
                }

                if (connectedDevicesChanged)
                {
                    var connectedDevicesUpdated = ConnectedDevicesUpdated;
                    if (connectedDevicesUpdated != null)
                    {
                        connectedDevicesUpdated(this, ConnectedDevices);
                    }
                }
            }
        }

        private void RemoveSlaveDevices(IDeviceConnection device)
        {
            // Slaves are matched by their MasterConnection reference. The list is copied before
            // the loop so that changes to ConnectedDevices during the timeouts do not disturb
            // iteration.
            var slaveDevices = ConnectedDevices
                .Where(x => x is SlaveDeviceConnection && ((SlaveDeviceConnection)x).MasterConnection == device)
                .Cast<SlaveDeviceConnection>()
                .ToList();

            _logger.Debug($"Removing {slaveDevices.Count()} slave devices");

            foreach (var slaveDevice in slaveDevices)
            {
                slaveDevice.TimeoutSlaveDeviceConnection();
            }
        }

        /// <summary>
        /// Acts only when the sender is a TcpDeviceConnection. From other senders the packet is
        /// dropped.
        /// </summary>
        private void ExpectedDevice_UnroutedPacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            SlaveDeviceConnection slaveDeviceConnection;
            var tcpMasterDeviceConnection = device as TcpDeviceConnection;
            if (tcpMasterDeviceConnection != null)
            {
                _logger.Debug("Creating slave connection instance");
                // Create a new slave device connection
                slaveDeviceConnection = tcpMasterDeviceConnection.CreateSlaveConnection(e.ReceivedPacket.Packet.SourceAddress);

                // This == compares references, so the stored slave is reused only when
                // CreateSlaveConnection returns that same instance.
                var existingDevice = ConnectedDevices.FirstOrDefault(d => d == slaveDeviceConnection);
                if (existingDevice != null)
                {
                    _logger.Debug("Slave device already exists.");
                    slaveDeviceConnection = existingDevice as SlaveDeviceConnection;
                }
                else
                {
                    // slave not already stored, so now start it listening
                    _logger.Debug("Starting receiver for the slave device.");
                    // A new slave is not added to ConnectedDevices here. It joins the list when
                    // its own status event reports it as connected.
                    slaveDeviceConnection.StartReceiver();
                    slaveDeviceConnection.ConnectionStatusChanged += ExpectedDevice_ConnectionStatusChanged;

                    // register filter on the master
                    tcpMasterDeviceConnection.RegisterFilter(slaveDeviceConnection.PacketFilter, slaveDeviceConnection);
                }

                // route original packet
                slaveDeviceConnection.ReceivePacket(e.ReceivedPacket);
            }
        }

        public bool StartEnumeration()
        {
            // Attempt to locate any connected devices
            return LocateConnectedDevices();
        }

        private bool LocateConnectedDevices()
        {
            // Turns false if any device fails to open or fails its information request, but the
            // loop still goes on through the remaining devices.
            var success = true;

            lock (_lock)
            {
                var deviceList = !_manuallyManageDevices ? _expectedDevices : _managedDevices;

                // Iterates over a copy, so status events raised during Open cannot change the
                // collection under the loop.
                foreach (var device in new List<TcpDeviceConnection>(deviceList))
                {
                    if (!device.IsOpened)
                    {
                        try
                        {
                            // Only InvalidOperationException is caught; any other exception leaves
                            // the pass and releases the lock.
                            device.Open();
                            device.StartReceiver();
                        }
                        catch (InvalidOperationException e)
                        {
                            _logger.Error("Invalid operation on the socket for the expected TCP connection.", e);
                            success = false;
                        }
                    }

                    //We must still request info, otherwise a no-config connection won't check alive.
                    if (device.IsOpened)
                    {
                        // Runs even for a device that has just been opened, because the request is
                        // what lets the connection check that the device is alive.
                        if (!device.RequestDeviceInformation(PollSlaves, true))
                        {
                            success = false;
                        }
                    }
                }
            }

            return success;
        }

        public bool CloseDevices()
        {
            // Copies whichever list is active. This method takes no lock, and it always returns
            // true.
            var deviceList = new List<TcpDeviceConnection>(!_manuallyManageDevices ? _expectedDevices : _managedDevices);

            foreach (var expectedDevice in deviceList)
            {
                expectedDevice.Close();
            }

            // The count includes devices that were already closed.
            _logger.Info(string.Format("Stopped {0} device(s)", deviceList.Count));
            return true;
        }
    }
}
