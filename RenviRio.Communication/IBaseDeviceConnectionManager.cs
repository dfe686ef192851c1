/*
 * Declares a manager for connections of one DeviceConnectionType. It exposes the connected devices
 * and a main connection, raises ConnectedDevicesUpdated with a device list, and has start and stop
 * operations.
 */
using System;
using System.Collections.Generic;
using Common.Tools;

namespace RenviRio.Communication
{
    public interface IBaseDeviceConnectionManager
    {
        DeviceConnectionType ConnectionType { get; }
        ConcurrentList<IDeviceConnection> ConnectedDevices { get; }
        IDeviceConnection MainDeviceConnection { get; }

        event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;
        void Start();
        void Stop();
        void StopNoWait();
    }
}
