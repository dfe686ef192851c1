/*
 * Extends the base manager with per-transport controls. These include enable flags for J1939 and
 * TCP, a serial filter and polled serial ports, and separate start and stop calls for TCP and
 * serial. UpdateManagedDevices takes the manual-management flag plus optional per-transport lists,
 * each defaulting to null. GetDeviceConnection looks up a connection from device information.
 */
using System.Collections.Generic;

namespace RenviRio.Communication
{
    public interface IDeviceConnectionManager: IBaseDeviceConnectionManager
    {
        bool PollSlaves { get; set; }
        bool ManuallyManagingDevices { get; }
        IDeviceConnection GetDeviceConnection(Protocol.DeviceInfo deviceInfo);
        void UpdateManagedDevices(
            bool manuallyManageDevices,
            List<string> serialDevices = null,
            List<TcpDeviceConnectionInfo> tcpDevices = null,
            List<byte> j1939Devices = null,
            BluetoothClassicConnectionFilter bluetoothClassicConnectionFilter = null);

        IList<BluetoothClassicDeviceInfo> GetAllPairedDevices();

        void UpdateJ1939Enabled(bool isEnabled);

        void UpdateTcpEnabled(bool isEnabled);

        void UpdateSerialFilter(SerialConnectionFilter serialConnectionFilter);

        void UpdateSerialPolledDevices(bool arePortsManuallyManaged, List<string> serialDevices);

        void StartTCP();

        void StopNoWaitTCP();

        void StopTCP();

        void StartSerial();

        void StopNoWaitSerial();

        void StopSerial();
    }
}
