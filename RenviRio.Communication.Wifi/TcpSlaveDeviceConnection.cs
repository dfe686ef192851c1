/*
 * Gives TCP slave connections their own type; its constructor only passes its arguments to
 * SlaveDeviceConnection in the order the base expects.
 */
using System;
using Common.Logging;
using Common.Tools;
using RenviRio.Protocol;

namespace RenviRio.Communication.Wifi
{
    public class TcpSlaveDeviceConnection : SlaveDeviceConnection
    {
        public TcpSlaveDeviceConnection(IDeviceConnection masterConnection, ILogProvider logProvider, byte slaveAddress, TimeSpan? timeout, IDateTimeProvider dateTime)
            : base(logProvider, masterConnection, slaveAddress, timeout, dateTime)
        {
        }
    }
}
