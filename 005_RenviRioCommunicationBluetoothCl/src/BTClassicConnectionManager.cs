using Common.Logging;
using RenviRio.Communication;
using RenviRio.Communication.BluetoothClassic;
using Common.Tools;
using Common.Tools.Background;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenviRio.Communication.BluetoothClassic
{
	/// <summary>
	/// Facade over an enumerator; it mirrors the enumerator's lists into its own copies and
	/// re-raises the enumerator's events with itself as the sender.
	/// </summary>
	public class BTClassicConnectionManager : IBTClassicDeviceConnectionManager, IBaseDeviceConnectionManager
	{
		private ILog _logger;
		private IBTClassicDeviceEnumerator _enumerator;
		private bool _pollSlaves;
		private List<BTClassicDeviceConnectionCommon> _connectedBluetoothDevices;
		private List<BTClassicDeviceInfo> _availableDevices;

		public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

		public event EventHandler<IList<BTClassicDeviceInfo>> AvailableDevicesUpdated;

		public bool IsConnected { get; }

		public bool IsConnectionActive { get; }

		/// <summary>
		/// Returns a copy, so callers can iterate while the enumerator event handler clears and
		/// refills the backing list.
		/// </summary>
		public List<BTClassicDeviceConnectionCommon> ConnectedBluetoothDevices { get { return _connectedBluetoothDevices.ToList(); } private set { _connectedBluetoothDevices = value; } }

		public List<BTClassicDeviceInfo> AvailableDevices { get { return _availableDevices.ToList(); } private set { _availableDevices = value; } }

		public BTClassicDeviceInfo BluetoothDeviceInfo { get; private set; }

		public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

		public DeviceConnectionType ConnectionType => DeviceConnectionType.BluetoothClassic;

		public IDeviceConnection MainDeviceConnection { get { return _enumerator.MainDeviceConnection; } }

		/// <summary>
		/// The poll factory and the device info period are accepted but not stored or used here;
		/// polling is driven by the enumerator and each connection.
		/// </summary>
		public BTClassicConnectionManager(IBTClassicDeviceEnumerator enumerator, ILogProvider logProvider, IBackgroundPollFactory backgroundPollFactory, bool pollSlaves = true, int deviceInfoPeriodMilliseconds = 4000)
		{
			ConnectedDevices = new ConcurrentList<IDeviceConnection>();
			AvailableDevices = new List<BTClassicDeviceInfo>();
			ConnectedBluetoothDevices = new List<BTClassicDeviceConnectionCommon>();

			_logger = logProvider.GetLogger<BTClassicConnectionManager>();
			_pollSlaves = pollSlaves;
			_enumerator = enumerator;
			_enumerator.AvailableDevicesUpdated += Enumerator_AvailableDevicesUpdated;
			_enumerator.ConnectedDevicesUpdated += Enumerator_ConnectedDevicesUpdated;
			_enumerator.ConnectedBluetoothDevicesUpdated += Enumerator_ConnectedBluetoothDevicesUpdated;
		}

		/// <summary>
		/// Replaces the whole mirror on every update rather than diffing, so the list always
		/// matches the enumerator's latest snapshot.
		/// </summary>
		private void Enumerator_ConnectedBluetoothDevicesUpdated(object sender, IList<BTClassicDeviceConnectionCommon> bluetoothCComms)
		{
			_connectedBluetoothDevices.Clear();
			_connectedBluetoothDevices.AddRange(bluetoothCComms);
		}

		private void Enumerator_AvailableDevicesUpdated(object sender, IList<BTClassicDeviceInfo> availableDevices)
		{
			_availableDevices.Clear();
			_availableDevices.AddRange(availableDevices);
			// Subscribers receive a copy taken after the refill, not the backing list.
			this.AvailableDevicesUpdated?.Invoke(this, this.AvailableDevices);
		}

		private void Enumerator_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> connectedDevices)
		{
			this.ConnectedDevices.Clear();
			this.ConnectedDevices.AddRange(connectedDevices);
			// Subscribers receive the live concurrent list itself, so later updates change what
			// they hold.
			this.ConnectedDevicesUpdated?.Invoke(this, this.ConnectedDevices);
		}

		public bool RunEnumerator()
		{
		   return _enumerator.StartEnumeration();
		}

		public bool PollSlaves
		{
			get => _pollSlaves; set
			{
				_pollSlaves = value;
				_enumerator.PollSlaves = value;
			}
		}

		public bool ConnectToDevice(BTClassicDeviceInfo btDevice)
		{
			bool status = false;

			// A device with only a name or only an address is still attempted; a null device skips
			// the call and returns false.
			if (!string.IsNullOrEmpty(btDevice?.Name) || !string.IsNullOrEmpty(btDevice?.Id))
			{
				status = _enumerator.ConnectToDevice(btDevice);
				_logger.Debug(string.Format("Device {0} address {1} connection status : {2}", btDevice.Name, btDevice.Id, status));
			}

			return status;
		}

		public bool DisconnectDevice(BTClassicDeviceConnectionCommon bluetoothCDevice)
		{
			bool status = false;

			if (!string.IsNullOrEmpty(bluetoothCDevice?.PairedDevice) || !string.IsNullOrEmpty(bluetoothCDevice?.PairedAddress))
			{
				status = _enumerator.DisconnectDevice(bluetoothCDevice);
				_logger.Debug(string.Format("Device {0} address {1} disconnection status : {2}", bluetoothCDevice.PairedDevice, bluetoothCDevice.PairedAddress, status));
			}

			return status;
		}

		public void Start()
		{
		   _enumerator.EnableDevice();
		}

		public void Stop()
		{
		   _enumerator.DisableDevice();
		}

		public void StopNoWait()
		{
		   _enumerator.StopEnumeration();
		}

		public void DiscoverBluetoothDevices()
		{
			_enumerator.DiscoverBluetoothDevices();
		}
	}
}
