/*
 * Holds device management settings: whether devices are managed manually, plus the serial, TCP and
 * J1939 device entries and the Bluetooth Classic connection filter.
 */
using RenviRio.Communication;
using RenviRio.Protocol;
using Nancy.Json;
using System.Collections.Generic;

namespace WindToolsWebService.Models
{
    public class DeviceManagementModel
    {
        public bool ManuallyManageDevices { get; set; }
        public List<string> SerialDevices { get; set; }
        public List<TcpDeviceConnectionInfo> TcpDevices { get; set; }
        public List<byte> J1939Devices { get; set; }
        public BluetoothClassicConnectionFilter BluetoothClassicConnectionFilter { get; set; }
    }
}
