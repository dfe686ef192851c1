using Common.Tools;
using System.Collections.Generic;

namespace RenviRio.Communication.BluetoothClassic
{
    /// <summary>
    /// Interface for a wrapper used to discover available bluetooth devices 
    /// on the local device.
    /// </summary>
    public interface IBluetoothClassicAdapter
    {
        /// <summary>
        /// Checks whether bluetooth is enabled or supported in this device.
        /// </summary>
        bool IsBluetoothSuported { get; }

        /// <summary>
        /// Gets a list of <see cref="BluetoothClassicDeviceInfo"/> objects representing the available 
        /// bluetooth paired devices from the Bluetooth Classic interface.
        /// </summary>
        /// <returns>List of objects representing the available devices.</returns>
        List<BluetoothClassicDeviceInfo> GetAvailablePairedDevices();

        /// <summary>
        /// Creates a new IBluetoothClassicConnection instance.
        /// </summary>
        /// <returns>A new IBluetoothClassicConnection</returns>
        IBluetoothClassicConnection CreateBluetoothClassicConnection(ILogProvider logProvider);

        /// <summary>
        /// Enables the bluetooth classic.
        /// </summary>
        /// <returns>true if the bluetooth hardware was properly enable</returns>
        bool EnableBluetooth();

        /// <summary>
        /// Disables the bluetooth classic.
        /// </summary>
        /// <returns>true if the bluetooth hardware was properly disabled</returns>
        bool DisableBluetooth();

    }
}
