using Common.Logging;
using Common.Tools;
using RenviRio.Protocol;
using System;

namespace RenviRio.Communication.Serial
{
    /// <summary>
    /// Class to manage a slave connection, that is, a device that is separate from the main device but connected
    /// via a common serial port.  This class will be created by the master device connection.
    /// </summary>
    public class SerialSlaveDeviceConnection : SlaveDeviceConnection
    {
        /// <summary>
        /// Creates an instance of a slave device connection with the given master and address.
        /// </summary>
        /// <param name="masterConnection">The connection to the master device, this device listens on the master serial port.</param>
        /// <param name="logProvider">An injected log provider.</param>
        /// <param name="slaveAddress">The address of the slave device.</param>
        public SerialSlaveDeviceConnection(IDeviceConnection masterConnection, ILogProvider logProvider, byte slaveAddress, 
                                           TimeSpan? timeout, IDateTimeProvider dateTime) 
                                           : base(logProvider, masterConnection, slaveAddress, timeout, dateTime)
        {
        }
    }
}
