/*
 * A device connection that also exposes a MasterConnection.
 */
using System;
using RenviRio.Protocol;

namespace RenviRio.Communication
{
    public interface IDeviceSlaveConnection: IDeviceConnection, IDisposable
    {
        IDeviceConnection MasterConnection { get; }
    }
}
