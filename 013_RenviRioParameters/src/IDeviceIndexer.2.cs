using System.Collections.Generic;
using RenviRio.Communication;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Maps connected devices to numeric indexes and back, so other code can refer to a device by
    /// index.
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
