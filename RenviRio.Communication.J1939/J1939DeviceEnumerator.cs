/*
 * Finds J1939 devices by sending address-claim requests and tracking which source addresses answer
 * with a matching manufacturer code, then routes proprietary data frames to the connection mapped
 * for each address. StartEnumeration runs once per poll pass. Claims and data arrive on the
 * client's receive thread through _client_J1939MessageReceived, which runs under _closeLock. A new
 * connection enters the address mapping at once, but it enters ConnectedDevices only when it
 * reports itself connected through ConnectionStatusChanged, which then raises
 * ConnectedDevicesUpdated. CloseDevices empties the mapping and blocks new claims until the next
 * StartEnumeration.
 */
using Common.Logging;
using Common.Tools;
using j1939PubSubClient.Common;
using RenviRio.Protocol;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using ConnectionMapping = System.Collections.Concurrent.ConcurrentDictionary<byte, RenviRio.Communication.IDeviceConnection>;

namespace RenviRio.Communication.J1939
{
    public class J1939DeviceEnumerator : IDeviceEnumerator
    {
        /// <summary>
        /// Maps a source address to its connection. An entry is added on the first matching address
        /// claim and is removed only by CloseDevices.
        /// </summary>
        readonly ConnectionMapping _j1939ConnectionMapping;
        // Held while a received message is handled and while CloseDevices runs, so a reply handled during a close
        // cannot connect again a connection that the close takes out of the mapping.
        readonly object _closeLock = new object();
        // Set by CloseDevices and cleared by the next StartEnumeration: a claim answered after a close (to the request of
        // a pass that was still running) maps no connection, since nothing polls it until the next pass.
        bool _closed;

        /// <summary>
        /// Holds only connections that have reported themselves connected, so the mapping may hold
        /// more.
        /// </summary>
        ConcurrentList<IDeviceConnection> _connectedDevices = new ConcurrentList<IDeviceConnection>(); //Make thread-safe storage of device connections
        public ConcurrentList<IDeviceConnection> ConnectedDevices => _connectedDevices;

        readonly ILogProvider _logProvider;
        readonly ILog _logger;
        readonly Ij1939Client _client;

        const uint _pelsalixElectronicsManufacturerCode = 587;
        List<byte> _managedDevices;
        bool _manuallyManageDevices;

        public IDeviceConnection MainDeviceConnection { get; private set; }
        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

        public J1939DeviceEnumerator(ILogProvider logProvider, Ij1939Client client)
        {
            _j1939ConnectionMapping = new ConnectionMapping();
            _logProvider = logProvider;
            _logger = logProvider.GetLogger<J1939DeviceEnumerator>();
            _client = client;

            // Each received message is handled under _closeLock, so handling cannot overlap
            // CloseDevices or the _closed reset in StartEnumeration.
            _client.J1939MessageReceived += (sender, message) => { lock (_closeLock) { _client_J1939MessageReceived(sender, message); } };
        }

        public void UpdateExpectedDevices(bool manuallyManageDevices, List<byte> managedDeviceSourceAddresses = null)
        {
            // A null list resets to automatic mode with an empty list. Otherwise the caller's list
            // is kept by reference, so changes the caller makes to it later show up on the next
            // pass.
            if (managedDeviceSourceAddresses != null)
            {
                _managedDevices = managedDeviceSourceAddresses;
                _manuallyManageDevices = manuallyManageDevices;
            }
            else
            {
                _managedDevices = new List<byte>();
                _manuallyManageDevices = false;
            }
        }

        private void _client_J1939MessageReceived(object sender, J1939Message message)
        {
            IDeviceConnection connection = null;
            byte saByte = 0;

            // Frames without data are ignored entirely.
            if (message.Data != null)
            {
                // Determine device.
                saByte = message.SA;
                _j1939ConnectionMapping.TryGetValue(saByte, out connection);

                var pgn = message.PGN;
                switch (pgn)
                {
                    // Address claim: a connection is created only when the mapping is not closed,
                    // the address is not yet mapped and the manufacturer code matches.
                    case 60928:
                        // The manufacturer code spans two bytes: the top three bits of byte 2 are
                        // its low bits, and byte 3 supplies the bits above them. For example,
                        // Data[2] = 0x60 gives 3 and Data[3] = 0x49 gives 73 << 3 = 584, so the
                        // sum is 587 and the claim matches.
                        var manLowBits = (message.Data[2] & 0xE0) >> 5;
                        var manHighBits = message.Data[3] << 3;
                        if (_closed || connection != null || manLowBits + manHighBits != _pelsalixElectronicsManufacturerCode)
                        {
                            break;
                        }
                        _logger.DebugFormat("A new PELSALIX J1939 device has claimed 0x{0:x} as its source address", saByte);
                        // A repeat claim from a mapped address never reaches this point, so each
                        // address gets one connection until CloseDevices removes it.
                        connection = new J1939DeviceConnection(_logProvider, _client, saByte, new TimeSpan(0, 0, 20), new DateTimeWrapper());
                        connection.ConnectionStatusChanged += DeviceConnection_ConnectionStatusChanged;
                        connection.LastReceived = DateTime.Now;
                        connection.RequestDeviceInformation(false, false);
                        // Stored after the information request is sent. The connection joins
                        // ConnectedDevices only later, if its status changes to connected.
                        _j1939ConnectionMapping[saByte] = connection;
                        break;
                    // Proprietary data from a mapped address: byte 0 must be zero, and bytes 1
                    // through DataLength - 1 go into one new packet. A payload spread over several
                    // frames is therefore logged as incomplete and dropped, while frames with a
                    // nonzero first byte are dropped without a log.
                    case 61184:
                        if (connection != null && message.DataLength > 0)
                        {
                            var packet = new ReceivedPacket();

                            if (message.Data[0] == 0)
                            {
                                for (int i = 1; i < message.DataLength; i++)
                                {
                                    packet.Packet.Append(message.Data[i]);
                                }

                                if (packet.Packet.IsComplete)
                                {
                                    _logger.Trace("EF00 received a complete message");
                                    packet.ReceiveComplete();
                                    // LastReceived is refreshed only by complete packets, not by
                                    // incomplete ones or by other kinds of frame.
                                    connection.LastReceived = System.DateTime.Now;
                                    connection.ReceivePacket(packet);
                                }
                                else
                                {
                                    _logger.Error("Incomplete Packet received");
                                }
                            }
                        }
                        break;
                    default:
                        _logger.DebugFormat("Unknown message received from J1939 source address {0}", message.SA);
                        break;
                }
                
            }
        }

        /// <summary>
        /// Runs on each connection's status event. The Contains checks keep a connection from being
        /// listed twice and stop the event from being raised for a change already recorded.
        /// </summary>
        void DeviceConnection_ConnectionStatusChanged(object sender, bool connected)
        {
            var deviceConnection = sender as IDeviceConnection;

            bool doUpdate = false;
            if (deviceConnection != null)
            {
                if (connected)
                {
                    if (!_connectedDevices.Contains(deviceConnection))
                    {
                        _logger.Info("Adding device " + Communication.DeviceConnection.GetDeviceConnectionString(deviceConnection));
                        _connectedDevices.Add(deviceConnection);
                        // The first device to connect becomes MainDeviceConnection, and it stays
                        // so even after it is removed from the list.
                        if (MainDeviceConnection == null)
                        {
                            MainDeviceConnection = deviceConnection;
                        }

                        doUpdate = true;
                    }
                }
                else
                {
                    if (_connectedDevices.Contains(deviceConnection))
                    {
                        _logger.Info("Removing device " + Communication.DeviceConnection.GetDeviceConnectionString(deviceConnection));
                        _connectedDevices.Remove(deviceConnection);
                        doUpdate = true;
                    }
                }

                if (doUpdate)
                {
                    // Listeners get the live list, not a copy.
                    ConnectedDevicesUpdated?.Invoke(this, _connectedDevices);
                }
            }
        }

        /// <summary>
        /// Items are removed while the dictionary is being enumerated. ConcurrentDictionary allows
        /// this. Received messages wait until the loop is done.
        /// </summary>
        public void CloseDevices()
        {
            // Each connection is closed before its entry is removed. A message arriving in the
            // meantime waits on _closeLock, and _closed then keeps a late claim from mapping the
            // address again.
            int numRemoved = 0;
            lock (_closeLock)
            {
                _closed = true;
                foreach (var mapping in _j1939ConnectionMapping)
                {
                    mapping.Value.Close();

                    if (_j1939ConnectionMapping.TryRemove(mapping.Key, out IDeviceConnection dummy))
                    {
                        numRemoved++;
                    }
                }
            }

            _logger.Info($"Removed {numRemoved} device(s) with {_j1939ConnectionMapping.Count} devices remaining");
        }

        /// <summary>
        /// One poll pass reopens the mapping for claims, sends the address-claim request, then
        /// queries and timeout-checks the chosen connections. Answers to the request are handled on
        /// the receive thread, so an address that only answers now is queried on a later pass.
        /// </summary>
        public bool StartEnumeration()
        {
            lock (_closeLock)
            {
                _closed = false;
            }

            _client.TxMessage(j1939PubSubClient.Common.J1939.GetClaimAddressRequest());

            List<IDeviceConnection> connections;
            // Manual mode limits the pass to listed addresses that are already mapped. Unmapped
            // addresses only produce a warning, and an empty list means no queries are sent.
            if (_manuallyManageDevices)
            {
                connections = new List<IDeviceConnection>();
                foreach(var saddr in _managedDevices)
                {
                    if(_j1939ConnectionMapping.TryGetValue(saddr, out IDeviceConnection device))
                    {
                        connections.Add(device);
                    }
                    else
                    {
                        _logger.Warn($"Address {saddr} not listed in available j1939Mappings");
                    }
                }
            }
            else
            {
                connections = _j1939ConnectionMapping.Values.ToList();
            }

            foreach (var thisConnection in connections)
            {
                _logger.TraceFormat("Sending device info requests to devices 0x{0:X}", thisConnection.Address);
                thisConnection.RequestDeviceInformation(false, true);
            }

            // Timeouts are checked only on J1939DeviceConnection instances, and only after every
            // request has gone out.
            foreach (var thisConnection in connections)
            {
                if (thisConnection is J1939DeviceConnection tConnection)
                {
                    tConnection.CheckTimeout();
                }
            }


            // Always returns true.
            return true;
        }
    }
}
