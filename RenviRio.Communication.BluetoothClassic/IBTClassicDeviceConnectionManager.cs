using RenviRio.Communication;
using RenviRio.Protocol;
using Common.Tools;
using System;
using System.Collections.Generic;

namespace RenviRio.Communication.BluetoothClassic
{
	/// <summary>
	/// For bluetooth classic based connection managers.
	/// classes that inherit from this interface can be used by the view model.
	/// </summary>
	public interface IBTClassicDeviceConnectionManager : IBaseDeviceConnectionManager
	{   /// <summary>
		/// Connects to the specified device.
		/// </summary>
		bool ConnectToDevice(BTClassicDeviceInfo btDevice);

		/// <summary>
		/// disconnect from the specified device
		/// </summary>
		/// <param name="bluetoothCComm"></param>
		/// <returns></returns>
		bool DisconnectDevice(BTClassicDeviceConnectionCommon bluetoothCComm);

		/// <summary>
		/// Run the device enumeration process, which continuously connects to
		/// devices who are in the application service range.
		/// </summary>
		bool RunEnumerator();

		/// <summary>
		/// Gets a value indicating whether the communication module is connected.
		/// </summary>
		bool IsConnected { get; }

		/// <summary>
		/// Gets a value indicating whether the device enumeration process in running
		/// and connections are being established.
		/// </summary>
		bool IsConnectionActive { get; }

		/// <summary>
		/// Discover bluetooth-enabled devices that are within the application service range
		/// </summary>
		void DiscoverBluetoothDevices();

		/// <summary>
		/// Gets the available list of expo vents
		/// </summary>
		List<BTClassicDeviceInfo> AvailableDevices { get; }

		/// <summary>
		/// Event fired when there is change in available devices
		/// </summary>
		event EventHandler<IList<BTClassicDeviceInfo>> AvailableDevicesUpdated;

		/// <summary>
		/// Device info exposed by the manager; the manager's getter is private-set and is never
		/// assigned in the code here.
		/// </summary>
		BTClassicDeviceInfo BluetoothDeviceInfo { get; }
	}
}
