/*
 * Keeps a list of J1939 devices on the CAN link by running a J1939DeviceEnumerator on a background
 * poll. Each poll pass calls RunEnumerator, which has the enumerator send an address-claim request
 * and query known devices. Replies arrive on the client's receive thread, and the enumerator's
 * ConnectedDevicesUpdated event is copied into this class's own list and raised again. Start, Stop
 * and StopNoWait switch the poll on and off and set a stop flag that each pass checks.
 */
using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using j1939PubSubClient.Common;
using System;
using System.Collections.Generic;

namespace RenviRio.Communication.J1939
{
    public class J1939DeviceConnectionManager : IBaseDeviceConnectionManager
    {
        private readonly ILog _logger;
        ConcurrentList<IDeviceConnection> _connectedDevices;
        private readonly IBackgroundPoll _poller;

        private readonly Ij1939Client _client;
        private readonly RenviRio.Communication.J1939.J1939DeviceEnumerator _enumerator;
        private bool _stopRequested;

        /// <summary>
        /// Hands out the live list, which _enumerator_ConnectedDevicesUpdated clears and refills in
        /// place, so callers see later changes without getting a new reference.
        /// </summary>
        public ConcurrentList<IDeviceConnection> ConnectedDevices { get { return _connectedDevices; } private set { _connectedDevices = value; } }
        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

        // constructor
        public J1939DeviceConnectionManager(ILogProvider logProvider, Ij1939Client client, IBackgroundPollFactory backgroundPollFactory)
        {
            _connectedDevices = new ConcurrentList<IDeviceConnection>();
            _logger = logProvider.GetLogger<J1939DeviceConnectionManager>();
            _poller = backgroundPollFactory.GetNewBackgroundPoll(4000);
            // Every poller pass runs RunEnumerator, and polling begins as soon as construction
            // ends, before any call to Start.
            _poller.PollMethod = RunEnumerator;

            _client = client;

            _enumerator = new J1939DeviceEnumerator(logProvider, client);
            _enumerator.ConnectedDevicesUpdated += _enumerator_ConnectedDevicesUpdated;

            _poller.StartPolling();
        }

        public DeviceConnectionType ConnectionType { get { return DeviceConnectionType.CAN; } }
        public IDeviceConnection MainDeviceConnection => _enumerator.MainDeviceConnection;

        private void _enumerator_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> connectedDevices)
        {
            // Clear and then AddRange are two separate steps, so a reader can briefly see an empty
            // or partial list. The lock keeps updates from the receive and poll threads from
            // interleaving, which left devices listed twice.
            lock (_connectedDevices)
            {
                _connectedDevices.Clear();
                _connectedDevices.AddRange(connectedDevices);
            }

            // Raised outside the lock, with the shared list itself rather than a copy.
            ConnectedDevicesUpdated?.Invoke(this, ConnectedDevices);
        }

        public bool RunEnumerator()
        {
            _enumerator.StartEnumeration();

            // A pass already running when Stop was called resets the enumerator's closed state in
            // StartEnumeration and may map devices again, so closing here after such a pass keeps
            // them closed.
            if(_stopRequested)
            {
                _logger.Info("Stop requested");
                _enumerator.CloseDevices();
            }

            return true;
        }

        public void Start()
        {
            _stopRequested = false;
            _poller.StartPolling();
        }

        public void Stop()
        {
            // The flag is set before polling stops, so a pass that finishes during the stop closes
            // its devices too.
            _stopRequested = true;
            _poller.StopPolling();
            _enumerator.CloseDevices();
        }

        public void StopNoWait()
        {
            _stopRequested = true;
            _poller.StopPollingNoWait();
            _enumerator.CloseDevices();
        }

        /// <summary>
        /// A null list puts the enumerator back into automatic mode, whatever manuallyManageDevices
        /// says.
        /// </summary>
        public void UpdateExpectedDevices(bool manuallyManageDevices, List<byte> managedDevices = null)
        {
            _enumerator.UpdateExpectedDevices(manuallyManageDevices, managedDevices);
        }

    }
}
