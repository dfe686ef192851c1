using Common.Logging;
using RenviRio.Communication;
using Common.Tools;
using Common.Tools.Background;
using System;
using System.Collections;
using System.Collections.Generic;

namespace RenviRio.Communication.BluetoothClassic
{
	/// <summary>
	/// This interface is to be implemented by classes that will implement device
	/// enumaration processes, for example the enumeration process for Expo Vents.
	/// </summary>
	public interface IBTClassicDeviceEnumerator : IDeviceEnumerator
	{   /// <summary>
		/// Event fired when there is change in available devices
		/// </summary>
		event EventHandler<IList<BTClassicDeviceInfo>> AvailableDevicesUpdated;

		/// <summary>
		/// Raised with the live list after a device is added or removed.
		/// </summary>
		event EventHandler<IList<BTClassicDeviceConnectionCommon>> ConnectedBluetoothDevicesUpdated;

		/// <summary>
		/// Bluetooth device name filter (empty for all) to apply during discovery.
		/// </summary>
		string Filter { get; set; }

		/// <summary>
		/// Passed to each connection's device info request when the connection is opened.
		/// </summary>
		bool PollSlaves { get; set; }

		ConcurrentList<BTClassicDeviceInfo> AvailableDevices { get; }

		ConcurrentList<BTClassicDeviceInfo> PairedDevices { get; }

		/// <summary>
		/// Enable Bluetooth on device.
		/// </summary>
		/// <returns>Bluetooth is enabled</returns>
		bool EnableDevice();

		/// <summary>
		///  Disable Bluetooth on device.
		/// </summary>
		/// <returns>Disable is not enabled</returns>
		bool DisableDevice();

		/// <summary>
		/// Search for bluetooth devices based on the filter (empty for all)
		/// </summary>
		void DiscoverBluetoothDevices();

		/// <summary>
		/// Called instead of the parameterless overload when Filter is non-empty.
		/// </summary>
		void DiscoverBluetoothDevices(string filter);

		/// <summary>
		/// Request for all connection to stop.
		/// </summary>
		void StopEnumeration();

		/// <summary>
		/// Try block shall be used to wrap the use of this method. Cancels an active discovery.
		/// </summary>
		void CancelDiscovery();

		/// <summary>
		/// Try to connect to a BT device, starting the communication by sending device information request.
		/// </summary>
		/// <param name="attemptsNumber">How many times have we tried so far</param>
		/// <param name="name">BT device name</param>
		/// <param name="address">BT mac address</param>
		/// <returns>If BT connection was started</returns>
		bool StartConnection(short attemptsNumber, string name, string address);

		/// <summary>
		/// Try to connect to a BT device, starting the communication by sending device information request.
		/// </summary>
		/// <param name="btDevice">BT device name and mac address</param>
		/// <returns>If BT connection was started</returns>
		bool ConnectToDevice(BTClassicDeviceInfo btDevice);
		/// <summary>
		/// Closes connection to the device
		/// </summary>
		/// <param name="bluetoothCComm"></param>
		/// <returns></returns>
		bool DisconnectDevice(BTClassicDeviceConnectionCommon bluetoothCComm);
		/// <summary>
		/// Connect to all available devices
		/// </summary>
		/// <returns></returns>
		bool ConnectToAllDevices();

		/// <summary>
		/// Disconnect from all devices
		/// </summary>
		void DisconnectFromAllDevices();

		/// <summary>
		/// Check if current device supports bluetooth.
		/// </summary>
		/// <returns></returns>
		bool IsBluetoothSuported { get; }

	}
}
