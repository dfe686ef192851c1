using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using System;
using System.Collections.Generic;

namespace RenviRio.Communication.Serial
{
    public class SerialDeviceConnectionManager : IBaseDeviceConnectionManager
    {
        readonly ILog _logger;
        readonly IBackgroundPoll _poller;
        readonly SerialDeviceEnumerator _enumerator;
        private bool _pollSlaves;
        private bool _manuallyManageDevices;
        private bool _stopRequested;

        public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

        public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

        public DeviceConnectionType ConnectionType => DeviceConnectionType.Serial;

        public bool PollSlaves
        {
            get => _pollSlaves;
            set
            {
                _pollSlaves = value;
                _enumerator.PollSlaves = value;
            }
        }

        public SerialConnectionFilter Filter
        {
            get
            {
                return _enumerator.Filter;
            }
            set
            {
                _enumerator.Filter = value;
            }
        }

        public IDeviceConnection MainDeviceConnection => _enumerator.MainDeviceConnection;

        /// <summary>
        /// Constructor for the DeviceConnectionManager given a Log Provider, IPoll factory, and whether to poll slaves.
        /// </summary>
        /// <param name="logProvider">Which log provider to use, via injection.</param>
        /// <param name="serialPortFactory"></param>
        /// <param name="backgroundPollFactory">IPoll implementation, how to create a poll loop.</param>
        /// <param name="pollSlaves">Whether to poll this device for any slave connections.</param>
        /// <param name="deviceInfoPeriodMilliseconds">Polling interval.</param>
        public SerialDeviceConnectionManager(ILogProvider logProvider, ISerialPortFactory serialPortFactory, IBackgroundPollFactory backgroundPollFactory,
                                        bool pollSlaves = true, int deviceInfoPeriodMilliseconds = 10000)
        {
            ConnectedDevices = new ConcurrentList<IDeviceConnection>();
            _logger = logProvider.GetLogger<SerialDeviceConnectionManager>();
            _poller = backgroundPollFactory.GetNewBackgroundPoll(deviceInfoPeriodMilliseconds);
            // Each poll tick runs one enumeration pass, every deviceInfoPeriodMilliseconds (10000
            // by default).
            _poller.PollMethod = RunEnumerator;
            _pollSlaves = pollSlaves;

            _enumerator = new SerialDeviceEnumerator(logProvider, serialPortFactory, _pollSlaves, backgroundPollFactory);
            _enumerator.ConnectedDevicesUpdated += _enumerator_ConnectedDevicesUpdated;
            // Polling starts in the constructor, so enumeration runs without calling Start.
            _poller.StartPolling();
        }

        private void _enumerator_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> connectedDevices)
        {
            // The list is rebuilt from the enumerator's list so it mirrors it; listeners get this
            // manager's list, not the enumerator's.
            this.ConnectedDevices.Clear();
            this.ConnectedDevices.AddRange(connectedDevices);
            ConnectedDevicesUpdated?.Invoke(this, this.ConnectedDevices);
        }

        /// <summary>
        /// Method to run the enumerator, it will stop the polling.
        /// </summary>
        public bool RunEnumerator()
        {
            _enumerator.StartEnumeration();
            // A Stop can arrive while a pass is running; closing again here shuts ports that pass
            // may have just opened.
            if (_stopRequested == true)
            {
                _logger.Info($"Stop requested");
                _enumerator.CloseDevices();
            }
            return true;
        }

        public void Start()
        {
            _stopRequested = false;
            _poller.StartPolling();
        }

        /// <summary>
        /// Stops the poller for the DeviceConnectionManager.
        /// </summary>
        public void Stop()
        {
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
        /// Updates the Serial Port list that will be polled for available devices to connect to
        /// </summary>
        /// <param name="manuallyManageDevices">whether to poll for any serial port, or a specific serial port, essentially can override SerialConnectionFilter to restrict to certain ports</param>
        /// <param name="managedDevices">The list of ports to poll, OVERRIDE ALL Filtering on the SerialConnectionFilter</param>
        public void UpdateExpectedDevices(bool manuallyManageDevices, List<string> managedDevices = null)
        {
            _enumerator.UpdateExpectedDevices(manuallyManageDevices, managedDevices);
        }

        /// <summary>
        /// Updates the Serial Connection Filter with new criteria
        /// </summary>
        /// <param name="serialConnectionFilter"></param>
        public void UpdateSerialConnectionFilter(SerialConnectionFilter serialConnectionFilter)
        {
            Filter = serialConnectionFilter;
            // A null filter counts as enabled; only a filter with DisableSerial set stops polling
            // and closes the ports.
            if (Filter == null || !Filter.DisableSerial)
            {
                Start();
            }
            else // DisableSerial is true
            {
                StopNoWait();
            }
        }
    }
}
