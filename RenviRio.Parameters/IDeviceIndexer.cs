using RenviRio.Communication;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Assigns each connected device a controller index and looks the pair up in both directions,
    /// so other code can refer to a device by index.
    /// </summary>
    public interface IDeviceIndexer
    {
        void AddDevices(List<IDeviceConnection> devices);
        uint GetIndex(IDeviceConnection device);
        IDeviceConnection GetDevice(uint index);
        /// <summary>
        /// Takes index-to-name maps alongside the currently connected devices.
        /// </summary>
        void UpdateIndexNameMaps(List<DeviceIndexMap> indexNameMaps, List<IDeviceConnection> connectedDevices);
    }
}
