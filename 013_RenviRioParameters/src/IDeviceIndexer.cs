using RenviRio.Communication;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Assigns each connected device a controller index and looks the pair up in both directions.
    /// </summary>
    public interface IDeviceIndexer
    {
        void AddDevices(List<IDeviceConnection> devices);
        uint GetIndex(IDeviceConnection device);
        IDeviceConnection GetDevice(uint index);
        void UpdateIndexNameMaps(List<DeviceIndexMap> indexNameMaps, List<IDeviceConnection> connectedDevices);
    }
}
