using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using RenviRio.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RenviRio.Communication.Serial
{
    /// <summary>
    /// The class to implement communications over a serial/usb connection.
    /// </summary>
    public class SerialDeviceConnection : DeviceConnection
    {
        private ISerialPort _serialPort;
        private readonly IBackgroundPoll _poller;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly TimeSpan _timeout;
        private ReceivedPacket _currentPacket;
        private RxData _serialRxData;
        private bool _disposed;
        private Dictionary<IPacketFilter, IDeviceConnection> _filters;
        private ILogProvider _logProvider;

        /// <summary>
        /// Event handler to be alerted when a packet is received of an unexpected form (no CRC validation).
        /// </summary>
        public event PacketReceivedEventHandler UnroutedPacketReceived;

        /// <summary>
        /// The name of the port (com port name on windows, and dev/ttyUSB# on linux)
        /// </summary>
        public string PortName { get; private set; }

        /// <summary>
        /// Creates a new Serial instance.
        /// </summary>
        /// <param name="portName">The com port or dev/ttyUSB# for this connection.</param>
        /// <param name="poller">The poller thread to use for polling for incoming serial data.</param>
        public SerialDeviceConnection(ISerialPort serialPort, string portName, IBackgroundPoll poller, ILogProvider logProvider, IDateTimeProvider dateTimeProvider, TimeSpan? timeout)
        {
            ConnectionType = DeviceConnectionType.Serial;
            LastReceived = dateTimeProvider.Now;
            _logProvider = logProvider;
            _logger = _logProvider.GetLogger<SerialDeviceConnection>();
            // A null timeout becomes zero, and a zero timeout turns off the quiet-link check in
            // CheckTimeout.
            if(timeout == null)
            {
                _timeout = TimeSpan.Zero;
            }
            else
            {
                _timeout = timeout.Value;
            }
            _dateTimeProvider = dateTimeProvider;
            _disposed = false;

            _serialPort = serialPort;
            PortName = portName;
            _poller = poller;
            // The poller calls Receiver on every tick, so the receive loop is bound here;
            // StartReceiver only starts the ticks.
            _poller.PollMethod = Receiver;
            _filters = new Dictionary<IPacketFilter, IDeviceConnection>();
            _currentPacket = null;
            _serialRxData = new RxData();
        }

        /// <summary>
        /// whether the port has been opened.
        /// </summary>
        public override bool IsOpened => _serialPort.IsOpen;


        /// <summary>
        /// Opens the serial port and starts the receiving thread.
        /// </summary>
        /// <param name="args">Additional arguments passed to DeviceConnection.</param>
        /// <returns>True if the port was successfully opened.</returns>
        public override bool Open(params object[] args)
        {
            // The baud rate is fixed at 115200 for every port; callers cannot pass another rate
            // through args.
            _serialPort.OpenPort(PortName, 115200);
            _logger.TraceFormat("Serial Port {0} opened", PortName);
            return _serialPort.IsOpen;
        }

        /// <summary>
        /// Closes the serial port and stops receiving.
        /// </summary>
        public override void Close()
        {
            _logger.Trace("Serial Port " + PortName + " stopping poller and closing device");
            // The no-wait stop lets Close run from inside Receiver on the poll thread (through
            // CheckTimeout) without waiting on the thread that is doing the calling.
            _poller.StopPollingNoWait();
            _serialPort.Close();
            base.Close();
            _logger.TraceFormat("Serial Port {0} Closed", PortName);
        }

        /// <summary>
        /// Closes and frees resources on the serial port connection.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            _logger.Trace("Serial Port " + PortName + " Disposed");
        }

        /// <summary>
        /// Closes the connection, once, and marks it as disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Closing stops the poller and the port, so a caller need not Close before Dispose.
            if (disposing && !_disposed)
            {
                Close();
                _disposed = true;
            }
        }

        /// <summary>
        /// Registers a new filter, with the given receiver.
        /// </summary>
        /// <param name="filter">The filter instance to use, this filter is used to qualify a packet.</param>
        /// <param name="receiver">The recipient of any Qualified packets.</param>
        public override void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
        {
            // Dictionary.Add throws if the same filter instance is registered twice.
            _filters.Add(filter, receiver);
        }

        /// <summary>
        /// Unregisters the given filter.
        /// </summary>
        /// <param name="filter">The filter to unregister.</param>
        public override void UnregisterFilter(IPacketFilter filter)
        {
            _filters.Remove(filter);
        }

        /// <summary>
        /// Handles an unexpected packet.
        /// </summary>
        /// <param name="receivedPacket">The unexpected packet.</param>
        private void ProcessUnroutedPacket(ReceivedPacket receivedPacket)
        {
            _logger.Trace("UnroutedPacketReceived Packet Received (NO CRC CHECK)!");

            UnroutedPacketReceived?.Invoke(this, new PacketReceivedEventArgs(receivedPacket));
        }

        /// <summary>
        /// Creates a new slave connection instance, given the slave address.
        /// </summary>
        /// <param name="slaveAddress">The address to build a connection with.</param>
        /// <returns>A new SerialSlaveDeviceConnection instance.</returns>
        public SlaveDeviceConnection CreateSlaveConnection(byte slaveAddress)
        {
            return new SerialSlaveDeviceConnection(this, _logProvider, slaveAddress, _timeout, _dateTimeProvider);
        }

        /// <summary>
        /// Sends the given data to the serial port.
        /// </summary>
        /// <param name="data">The byte array to send.</param>
        /// <returns>True if the port is open, and all data is sent.</returns>
        public override bool Send(byte[] data)
        {
            if (_serialPort == null)
            {
                _logger.Trace("Attempting to send data, serial port is null");
                return false;
            }
            if (!_serialPort.IsOpen)
            {
                _logger.Trace("Attempting to send data, serial port is not open");
                return false;
            }
            // The port may send fewer bytes than asked; the result is true only when the full
            // array went out.
            int number_of_bytes_sent = _serialPort.Send(data, data.Length);
            _logger.Trace(string.Format("Sending {0} number of bytes, Data: {1}", number_of_bytes_sent,
                ByteArrayToString(data, number_of_bytes_sent)));
            return (number_of_bytes_sent == data.Length);
        }

        /// <summary>
        /// Received data arrives through the receiver poll, not through reads.
        /// </summary>
        public override bool Read(byte[] data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sends a given Packet object to the serial port.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <returns></returns>
        public override bool Send(Packet data)
        {
            if(_serialPort == null)
            {
                _logger.Trace("Attempting to send packet, serial port is null");
                return false;
            }
            if (!_serialPort.IsOpen)
            {
                _logger.Trace("Attempting to send packet, serial port is not open");
                return false;
            }
            // Only the complete portion of the packet is sent, and its Count, not the backing
            // array length, sets how many bytes go out.
            ArraySegment<byte> completePortion = data.GetCompletePortion();
            int num_bytes_sent = _serialPort.Send(completePortion.Array, completePortion.Count);
            _logger.Trace(string.Format("Sending {0} number of bytes, Packet: {1}", num_bytes_sent,
                            ByteArrayToString(completePortion.Array, num_bytes_sent)));
            return num_bytes_sent == completePortion.Count;
        }

        /// <summary>
        /// Locks the device bus to prevent for input from the device.
        /// </summary>
        public override void LockBus()
        {
            _logger.Trace("Send lock bus packet");
            Send(DeviceConstants.UsbLockKey);
        }

        /// <summary>
        /// Starts the poller to receive data.
        /// </summary>
        public override void StartReceiver()
        {
            _poller.StartPolling();
        }

        /// <summary>
        /// Returns true when this link timed out and was closed. Slave connections are checked
        /// first so each can time out alone while the master is still live.
        /// </summary>
        public bool CheckTimeout()
        {
            // check timeout on each slave connection - does not affect isOpened
            foreach (var filter in _filters)
            {
                var slaveConn = filter.Value as SlaveDeviceConnection;
                if (slaveConn != null)
                {
                    slaveConn.CheckTimeout();
                }
            }
            // Forcing any associated SlaveDeviceConnections objects to close, this will in turn forece their connections to close.
            if (LastReceived != _dateTimeProvider.MinValue && _timeout != TimeSpan.Zero && _dateTimeProvider.Now.Subtract(LastReceived) > _timeout)
            {
                if (ConnectionStatus)
                {
                    _logger.DebugFormat("TIMEOUT: Serial Port {0}, Device {1} timed out. Changing connection status to Not Connected.",
                        PortName, Address);
                }
                // A partial packet is dropped so bytes after a reconnect do not join stale data,
                // and LastReceived is reset so the next tick does not time out again at once.
                _currentPacket = null;
                LastReceived = _dateTimeProvider.Now;
                Close();
                foreach (var filter in _filters)
                {
                    var slaveConn = filter.Value as SlaveDeviceConnection;
                    if (slaveConn != null)
                    {
                        // Slaves share this port, so once it closes every registered slave is
                        // timed out as well.
                        slaveConn.TimeoutSlaveDeviceConnection();
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the receiver loop.  Called at the poll interval to check for data.
        /// </summary>
        internal bool Receiver()
        {
            if (_serialPort == null)
            {
                return false;
            }
            // The timeout is checked before reading, so a quiet port is closed even when no bytes
            // arrive.
            if (CheckTimeout())
            {
                return false;
            }
            if (!_serialPort.IsOpen)
            {
                return false;
            }
            if (_serialPort.BytesToRead == 0)
            {
                return false;
            }
            // Each tick collects into a fresh buffer; a packet that spans two ticks carries over
            // in _currentPacket, not in the buffer.
            _serialRxData.ResetData();
            _logger.Trace("RECIEVER: Starting to read");
            while (_serialPort.BytesToRead > 0)
            {
                _serialRxData.bytesRead = _serialPort.Receive(_serialRxData.buffer, 1);
                if (_serialRxData.bytesRead == 1)
                {
                    _serialRxData.rxBuffer[_serialRxData.bufCounter] = _serialRxData.buffer[0];
                    // The write index wraps at MaxBufferLength, so a burst longer than the buffer
                    // overwrites its earliest bytes.
                    _serialRxData.bufCounter = (ushort)((_serialRxData.bufCounter + 1) % _serialRxData.MaxBufferLength);
                }
                else
                {
                    _logger.WarnFormat("Serial Port {0} read unexpected number of bytes {1}", PortName, _serialRxData.bytesRead);
                    _currentPacket = null;
                    return false;
                }
            }
            _logger.Trace(string.Format($"RECIEVER: No more bytes to read, read {_serialRxData.bufCounter} bytes"));
            // The buffer is trimmed to the bytes read so the loop below only sees data from this
            // tick.
            _serialRxData.FitBufferToData();
            foreach (byte rxByte in _serialRxData.rxBuffer)
            {
                // A new packet begins only after the previous one completed or was dropped for bad
                // data.
                if (_currentPacket == null)
                {
                    _currentPacket = new ReceivedPacket();
                }
                _currentPacket.Packet.Append(rxByte);
                bool isDataOkay = false;
                try
                {
                    // A validation failure or exception drops the partial packet and the rest of
                    // this tick's bytes; parsing starts fresh on the next tick.
                    isDataOkay = _currentPacket.Packet.ValidateAndReset();
                }
                catch (IndexOutOfRangeException e)
                {
                    _logger.Warn("ValidateAndReset IndexOutOfRangeException", e);
                    _currentPacket = null;
                    return false;
                }
                if (!isDataOkay)
                {
                    _logger.Warn("ValidateAndReset failed");
                    _currentPacket = null;
                    return false;
                }
                if (_currentPacket.Packet.IsComplete)
                {
                    _logger.Trace("Received packet complete");
                    _currentPacket.ReceiveComplete();
                    // Packets from another source address go to the first matching slave filter;
                    // if none matches the unrouted event fires, which the enumerator uses to
                    // create the slave connection.
                    if (_currentPacket.Packet.SourceAddress != Address)
                    {
                        _logger.TraceFormat("Serial Port {0} received packet from the slave address {1}.",
                                            PortName, _currentPacket.Packet.SourceAddress);
                        bool unroutedPacket = true;
                        foreach (var filter in _filters)
                        {
                            if (filter.Key.Apply(_currentPacket.Packet))
                            {
                                filter.Value.ReceivePacket(_currentPacket);
                                unroutedPacket = false;
                                break;
                            }
                        }
                        if (unroutedPacket)
                        {
                            ProcessUnroutedPacket(_currentPacket);
                        }
                    }
                    else // It is for this connection/device
                    {
                        // The port can be closed by another thread while this loop runs, so it is
                        // checked again before delivering.
                        if (_serialPort == null || !(_serialPort?.IsOpen ?? false))
                        {
                            return false;
                        }
                        // LastReceived is updated before the CRC check, so even a packet that
                        // fails CRC keeps the link from timing out. Slave packets do not update
                        // it.
                        LastReceived = _dateTimeProvider.Now;
                        _logger.Trace($"Last received: {LastReceived}");
                        if (_currentPacket.Packet.VerifyPacketCrc() == false)
                        {
                            _logger.ErrorFormat("Serial Port {0} received CRC packet failure",PortName);
                            InvokeCrcPacketFail(_currentPacket.Packet);
                            _currentPacket = null;
                            return false;
                        }
                        // calls the packet filter for THIS specific connection (master or slave)
                        ReceivePacket(_currentPacket);
                    }
                    _currentPacket = null; // reset the current packet
                }
            }
            return true;
        }

        /// <summary>
        /// Converts the given byte array into a display-able string.
        /// </summary>
        /// <param name="ba">The byte array to convert.</param>
        /// <param name="length">How much of ba should be read.</param>
        /// <returns>A string representation of ba, ex: 0xab 0x1c</returns>
        private static string ByteArrayToString(byte[] ba, int length)
        {
            // Each byte takes six characters ("0xab, "), so the initial capacity is only a hint
            // and the builder grows as needed.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            for (int byteIndex = 0; byteIndex < length; byteIndex++)
            {
                hex.AppendFormat("0x{0:x2}, ", ba[byteIndex]);
            }
            return hex.ToString();
        }
    }
}
