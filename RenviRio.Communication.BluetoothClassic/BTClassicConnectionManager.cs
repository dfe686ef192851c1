/*
 * Wraps one BTClassicDeviceEnumerator built from the adapter and timing values, and passes start,
 * stop, filter, disconnect and slave-polling calls through to it. Whenever the enumerator reports
 * its connected devices, the manager replaces its own ConnectedDevices with them and raises its
 * own update event. Start enables the adapter before enumerating, and Stop stops enumerating
 * before disabling the adapter.
 */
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
	public class BTClassicConnectionManager : IBaseDeviceConnectionManager
	{
		private ILog _logger;
		private BTClassicDeviceEnumerator _enumerator;
		/// <summary>
		/// Mirrors the enumerator's PollSlaves; the setter writes both.
		/// </summary>
		private bool _pollSlaves;

		public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

		public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

		public DeviceConnectionType ConnectionType => DeviceConnectionType.BluetoothClassic;

		/// <summary>
		/// Read live from the enumerator, so it follows whichever connection the enumerator makes
		/// main.
		/// </summary>
		public IDeviceConnection MainDeviceConnection { get { return _enumerator.MainDeviceConnection; } }

		/// <summary>
		/// Builds the enumerator over the adapter's paired devices. The second flag is accepted for
		/// the callers' signature; polling is driven by the enumerator and each connection.
		/// </summary>
		public BTClassicConnectionManager(IBluetoothClassicAdapter bluetoothClassicAdapter, ILogProvider logProvider, IBackgroundPollFactory backgroundPollFactory, bool pollSlaves, bool discover, int enumerateTimeMs, int timeOutTimeMs)
		{
			// Created before the enumerator subscription below, so an update never finds it null.
			ConnectedDevices = new ConcurrentList<IDeviceConnection>();

			_logger = logProvider.GetLogger<BTClassicConnectionManager>();
			_pollSlaves = pollSlaves;
			_enumerator = new BTClassicDeviceEnumerator(bluetoothClassicAdapter, logProvider, backgroundPollFactory, new DateTimeWrapper(), enumerateTimeMs, timeOutTimeMs);
			_enumerator.PollSlaves = pollSlaves;
			_enumerator.ConnectedDevicesUpdated += Enumerator_ConnectedDevicesUpdated;
		}

		private void Enumerator_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> connectedDevices)
		{
			// The list is replaced wholesale, so a device the enumerator dropped disappears here
			// too; handlers receive this manager's list, not the enumerator's.
			this.ConnectedDevices.Clear();
			this.ConnectedDevices.AddRange(connectedDevices);
			this.ConnectedDevicesUpdated?.Invoke(this, this.ConnectedDevices);
		}

		/// <summary>
		/// Unlike Start, this starts enumeration without enabling the adapter.
		/// </summary>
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

		/// <summary>
		/// The filter limits which paired devices the enumerator connects to.
		/// </summary>
		public void UpdateExpectedDevices(BluetoothClassicConnectionFilter filter)
		{
			_enumerator.Filter = filter;
		}

		/// <summary>
		/// All paired devices, each marked with whether it matches the filter.
		/// </summary>
		public IList<BluetoothClassicDeviceInfo> GetAllPairedDevices()
		{
			return _enumerator.GetAvailablePairedDevices();
		}

		public bool DisconnectDevice(BTClassicDeviceConnectionCommon bluetoothCDevice)
		{
			bool status = false;

			// Either a name or a MAC address is enough; a null device, or one with neither,
			// returns false without reaching the enumerator.
			if (!string.IsNullOrEmpty(bluetoothCDevice?.BluetoothName) || !string.IsNullOrEmpty(bluetoothCDevice?.MacAddress))
			{
				status = _enumerator.DisconnectDevice(bluetoothCDevice);
				_logger.Debug(string.Format("Device {0} address {1} disconnection status : {2}", bluetoothCDevice.BluetoothName, bluetoothCDevice.MacAddress, status));
			}

			return status;
		}

		public void Start()
		{
		   _enumerator.EnableDevice();
		   _enumerator.StartEnumeration();
		}

		public void Stop()
		{
		   _enumerator.StopEnumeration();
		   _enumerator.DisableDevice();
		}

		/// <summary>
		/// Leaves the adapter enabled, unlike Stop.
		/// </summary>
		public void StopNoWait()
		{
		   _enumerator.StopEnumeration();
		}
	}
}
