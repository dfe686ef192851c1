/*
 * Drives a TcpDeviceEnumerator from a background poll and republishes the devices it finds. The
 * poll calls RunEnumerator every deviceInfoPeriodMilliseconds (3000 by default), and each pass
 * opens closed devices and requests information from the open ones. When the enumerator reports a
 * changed device list, the manager copies it into its own ConnectedDevices and raises
 * ConnectedDevicesUpdated with itself as sender. Polling starts in the constructor. Stop and
 * StopNoWait set a flag so that a pass already running closes the devices again when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using RenviRio.Protocol;

namespace RenviRio.Communication.Wifi
{
    public class TcpDeviceConnectionManager : IBaseDeviceConnectionManager
    {
        private readonly TcpDeviceEnumerator _enumerator;
        private readonly ILog _logger;
        private readonly IBackgroundPoll _poller;
        /// <summary>
        /// Written by Start and Stop, and read by RunEnumerator on the poll's thread.
        /// </summary>
        private bool _stopRequested;
        private bool _pollSlaves;

        public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

        public DeviceConnectionType ConnectionType
        {
            get { return DeviceConnectionType.TCP; }
        }

        public bool PollSlaves
        {
            get { return _pollSlaves; }
            set
            {
                _pollSlaves = value;
                // Forwarded so the enumerator's next pass passes the new value to
                // RequestDeviceInformation.
                _enumerator.PollSlaves = value;
            }
        }

        /// <summary>
        /// Null when no expected or managed device had an address; otherwise it is the first such
        /// device.
        /// </summary>
        public IDeviceConnection MainDeviceConnection
        {
            get { return _enumerator.MainDeviceConnection; }
        }

        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

        public TcpDeviceConnectionManager(
            ILogProvider logProvider,
            ISocketFactory socketFactory,
            List<Communication.TcpDeviceConnectionInfo> expectedDevicesInfo,
            IBackgroundPollFactory backgroundPollFactory,
            bool pollSlaves = true,
            int deviceInfoPeriodMilliseconds = 3000)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();

            _logger = logProvider.GetLogger<TcpDeviceConnectionManager>();

            _poller = backgroundPollFactory.GetNewBackgroundPoll(deviceInfoPeriodMilliseconds);
            _poller.PollMethod = RunEnumerator;

            _pollSlaves = pollSlaves;
            _enumerator = new TcpDeviceEnumerator(
                logProvider,
                socketFactory,
                expectedDevicesInfo,
                pollSlaves,
                backgroundPollFactory);

            // Subscribed before polling starts, so updates from the first pass reach this manager.
            _enumerator.ConnectedDevicesUpdated += _enumerator_ConnectedDevicesUpdated;

            // start polling
            _poller.StartPolling();
        }

        void _enumerator_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> connectedDevices)
        {
            // Cleared and refilled rather than replaced, so references callers already hold to
            // ConnectedDevices stay live; one update at a time, so two cannot interleave.
            lock (ConnectedDevices)
            {
                ConnectedDevices.Clear();
                ConnectedDevices.AddRange(connectedDevices);
            }

            // Copied to a local so a handler removed between the null check and the call cannot
            // make the call throw.
            var connectedDevicesUpdated = ConnectedDevicesUpdated;
            if (connectedDevicesUpdated != null)
            {
                // Handlers get the live list rather than a snapshot, and they run outside the
                // lock, so a later update can change it while they read it.
                connectedDevicesUpdated(this, ConnectedDevices);
            }
        }

        public bool RunEnumerator()
        {
            _enumerator.StartEnumeration();

            // Checked after the pass: if Stop ran while the pass was reopening devices, those
            // devices are closed again here.
            if (_stopRequested)
            {
                _logger.Info("Stop requested");
                _enumerator.CloseDevices();
            }
            // Always true, whatever the pass reported.
            return true;
        }

        public void Start()
        {
            // Cleared before polling restarts so the first new pass does not close what it opens.
            _stopRequested = false;
            _poller.StartPolling();
        }

        public void Stop()
        {
            _stopRequested = true;
            // Stop and StopNoWait differ only in which poll-stop call they make.
            _poller.StopPolling();
            _enumerator.CloseDevices();
        }

        public void StopNoWait()
        {
            _stopRequested = true;
            _poller.StopPollingNoWait();
            _enumerator.CloseDevices();
        }

        public void UpdateExpectedDevices(
            bool manuallyManageDevices,
            List<Communication.TcpDeviceConnectionInfo> managedDevices = null)
        {
            _enumerator.UpdateExpectedDevices(manuallyManageDevices, managedDevices);
        }
    }
}
