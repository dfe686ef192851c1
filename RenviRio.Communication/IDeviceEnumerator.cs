/*
 * Exposes the connected devices and a main connection, and raises ConnectedDevicesUpdated with a
 * device list. StartEnumeration reports its outcome as a bool.
 */
using System;
using System.Collections.Generic;
using Common.Tools;

namespace RenviRio.Communication
{
    public interface IDeviceEnumerator
    {
        ConcurrentList<IDeviceConnection> ConnectedDevices { get; }
        IDeviceConnection MainDeviceConnection { get; }

        event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;
        bool StartEnumeration();
    }
}
