using System;
using Common.Logging;
using RenviRio.Protocol;
using RenviRio.Communication;
using Common.Tools;

namespace RenviRio.Communication
{
    /// <summary>
    /// This class simulates a connection to a slave device Lt3000 on a master device.
    /// Used wherever is necessary uniform interface for a master device and its slaves.
    /// </summary>
    public class SlaveDeviceConnection : DeviceConnection, IDeviceSlaveConnection
    {
        /// <summary>
        /// This will reference the actual IDeviceConnection that will be used to communicate with slaves
        /// </summary>
        public IDeviceConnection MasterConnection { get; protected set; }

        /// <summary>
        /// Using a text protocol interface makes no sense with a slave device connection.
        /// This field will not be of any relevance in this class and will always be false.
        /// </summary>
        public bool SupportsTerminal { get { return false; } }

        /// <summary>
        /// This will return the SerialPort used for this connection.
        /// </summary>
        public string SerialPort { get { return null; } }

        /// <summary>
        /// This is the packet filter that will be registered to the specific received
        /// packet event handler to receive packets for this slave.
        /// </summary>
        public IPacketFilter PacketFilter { get; private set; }

        /// <summary>
        /// Reports whether the master connection is open.
        /// </summary>
        public override bool IsOpened { get { return MasterConnection.IsOpened; } }

        /// <summary>
        /// A zero timeout turns off timeout checking in CheckTimeout.
        /// </summary>
        private readonly TimeSpan _timeout;

        private IDateTimeProvider _dateTime;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logProvider">provides common logging function</param>
        /// <param name="masterConnection">The master connection this slave is associated with</param>
        /// <param name="slaveAddress">Device slave's address</param>
        /// <param name="timeout">Expiration delay for RS485 packet</param>
        /// <param name="dateTime">Time reference and function for the monitored RS485 packet</param>
        public SlaveDeviceConnection(ILogProvider logProvider, IDeviceConnection masterConnection, byte slaveAddress, TimeSpan? timeout, IDateTimeProvider dateTime)
        {
            ConnectionType = masterConnection.ConnectionType;
            Address = slaveAddress;
            // The filter is built from the slave's address, so it passes only packets whose source
            // is this slave.
            PacketFilter = new AddressFilter(Address);
            MasterConnection = masterConnection;
            IsSlave = true;
            _logger = logProvider.GetLogger<SlaveDeviceConnection>();
            // A null timeout becomes TimeSpan.Zero, which means the slave never times out.
            _timeout = timeout.GetValueOrDefault(TimeSpan.Zero);
            _dateTime = dateTime;
            // MinValue marks "nothing received yet", and CheckTimeout skips any slave in this
            // state.
            LastReceived = _dateTime.MinValue;
            // This runs last, after MasterConnection is set, because Send forwards through the
            // master connection.
            SendVerbosePacket();
        }

        /// <summary>
        /// This function sends a verbose packet for this device
        /// </summary>
        private void SendVerbosePacket()
        {
            DeviceInfoVerboseFormatter packetFormatter = new DeviceInfoVerboseFormatter();
            // The packet carries this slave's address rather than 0, so the master forwards the
            // request to this slave.
            packetFormatter.CreatePacket(Address);// non-zero source address in the packet means this will be a slave packet instead of master packet
            Send(packetFormatter.Packet);
        }

        /// <summary>
        /// Releases the reference to the master connection.
        /// </summary>
        public override void Dispose()
        {
            // Only the reference is dropped, and the master connection is left open. Any later
            // Send, Read or IsOpened call throws.
            MasterConnection = null;
        }

        /// <summary>
        /// Since this is simulating opening the connection, it just returns true.
        /// </summary>
        /// <param name="args">Open arguments common for better derived connections</param>
        /// <returns>Always returns true</returns>
        public override bool Open(params object[] args)
        {
            // A slave rides on its master's link, so there is nothing to open.
            return true;
        }

        /// <summary>
        /// No Implementation yet intentionally.
        /// </summary>
        public override void LockBus()
        {
            return;
        }

        /// <summary>
        /// This function will read data by passing the buffer and its size to the MasterConnection's Read function and 
        /// return it.
        /// </summary>
        /// <param name="data">Buffer to place bytes that were read.</param>
        /// <returns>Result of the read</returns>
        public override bool Read(byte[] data)
        {
            // Reads and sends go through the shared master link, so their results are the
            // master's.
            return MasterConnection.Read(data);
        }

        /// <summary>
        /// This function will pass the data buffer for a Send operation by passing it to the MasterConnection and return that
        /// result.
        /// </summary>
        /// <param name="data">Buffer to getbyte count and data from for send.</param>
        /// <returns>The result of the send operation.</returns>
        public override bool Send(byte[] data)
        {
            return MasterConnection.Send(data);
        }

        /// <summary>
        /// This function will pass the data packet for a Send operation by passing it to the MasterConnection and return that
        /// result.
        /// </summary>
        /// <param name="data">Buffer to getbyte count and data from for send.</param>
        /// <returns>The result of the send operation.</returns>
        public override bool Send(Packet data)
        {
            return MasterConnection.Send(data);
        }

        /// <summary>
        /// Implementation not available
        /// </summary>
        public override void StartReceiver()
        {
            return;
        }

        /// <summary>
        /// This is a slave connection, it won't have filters applied to it like a master device.
        /// </summary>
        public override void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
        {
            _logger.WarnFormat("{0} not available for {1}", "RegisterFilter", "SlaveDeviceConnection");
        }

        /// <summary>
        /// This is a slave connection, it won't have filters applied to it like a master device.
        /// </summary>
        /// <param name="filter">IPacketFilter instance</param>
        public override void UnregisterFilter(IPacketFilter filter)
        {
            _logger.WarnFormat("{0} not available for {1}", "UnregisterFilter", "SlaveDeviceConnection");
        }

        /// <summary>
        /// This method will send a copy of the packet to the PacketReceived event for DeviceConnections with the same 
        /// AddressFilter.  The implementation overridden here updates the LastReceived and verifies the CRC of the 
        /// Packet given.
        /// </summary>
        /// <param name="receivedPacket">received packet to be sent</param>
        public override void ReceivePacket(ReceivedPacket receivedPacket)
        {
            // LastReceived is updated before the CRC check, so a corrupt packet still counts as
            // contact and holds off the timeout.
            LastReceived = _dateTime.Now;

            // A packet that fails the CRC raises CrcPacketFail and stops here. It never reaches
            // subscribers and never updates the device info.
            if (receivedPacket.Packet.VerifyPacketCrc() == false)
            {
                _logger.Error("Packet CRC Fail");
                InvokeCrcPacketFail(receivedPacket.Packet);
                return;
            }

            base.ReceivePacket(receivedPacket);
        }

        /// <summary>
        /// This function will check the timeout object and check the time delta against the timout delay.
        /// </summary>
        public void CheckTimeout()
        {
            // The check is skipped when nothing has been received since the last reset or when
            // timeouts are disabled (zero).
            if (LastReceived != _dateTime.MinValue && _timeout != TimeSpan.Zero)
            {
                // Example: with a 5 s timeout, a packet last seen 6 s ago times the slave out.
                if (_dateTime.Now.Subtract(LastReceived) > _timeout)
                {
                    _logger.DebugFormat("TIMEOUT: Device {0} timed out. Changing connection status to Not Connected.", Address);
                    // LastReceived resets to MinValue, so the timeout fires once per silence. It
                    // re-arms only when the next packet arrives.
                    LastReceived = _dateTime.MinValue;
                    if (ConnectionStatus)
                    {
                        ConnectionStatus = false;
                        InvokeConnectionStatusChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Used by the parent to manually timeout all Slave devices when the parent 
        /// device is removed. 
        /// </summary>
        public void TimeoutSlaveDeviceConnection()
        {
            // Unlike Close and CheckTimeout, this raises the event even when the status was
            // already false.
            ConnectionStatus = false;
            InvokeConnectionStatusChanged();
        }
    }
}
