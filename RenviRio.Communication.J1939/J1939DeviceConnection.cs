/*
 * Wraps a J1939 client as a device connection. Outgoing data gets a leading protocol byte and goes
 * out as a single J1939 message. Incoming packets must pass a CRC check before they reach the base
 * class. The connection closes itself once no packet has arrived within the configured timeout. No
 * timer runs here, so that check happens only when a caller invokes CheckTimeout.
 */
using System;
using Common.Logging;
using Common.Tools;
using RenviRio.Protocol;
using j1939PubSubClient.Common;

namespace RenviRio.Communication.J1939
{
    public class J1939DeviceConnection : DeviceConnection
    {
        /// <summary>
        /// Every outgoing message goes through this client's TxMessage; nothing here reads from it.
        /// </summary>
        private readonly Ij1939Client _client;
        /// <summary>
        /// TimeSpan.Zero disables the inactivity check in CheckTimeout.
        /// </summary>
        private readonly TimeSpan _timeout;
        private readonly IDateTimeProvider _dateTime;

        /// <summary>
        /// Written into every transmitted message as its source address.
        /// </summary>
        private readonly byte _sourceAddress;

        /// <summary>
        /// Set only by Dispose; IsOpened reports its negation.
        /// </summary>
        private bool _disposed;

        public J1939DeviceConnection(ILogProvider logProvider, Ij1939Client client, byte sourceAddress, TimeSpan? timeout, IDateTimeProvider dateTime)
        {
            ConnectionType = DeviceConnectionType.CAN;

            _logger = logProvider.GetLogger<J1939DeviceConnection>();
            _client = client;
            _sourceAddress = sourceAddress;
            _disposed = false;

            // A null timeout becomes TimeSpan.Zero, which switches timeout checking off.
            if (timeout == null)
                _timeout = TimeSpan.Zero;
            else
                _timeout = timeout.Value;

            _dateTime = dateTime;
            // MinValue marks that nothing has been received yet, and CheckTimeout skips that
            // state.
            LastReceived = _dateTime.MinValue;
        }

        /// <summary>
        /// The connection rides on the shared J1939 client, so it is open until disposed.
        /// </summary>
        public override bool IsOpened => !_disposed;

        /// <summary>
        /// The J1939 client is already connected to the bus, so there is nothing to open.
        /// </summary>
        public override bool Open(params object[] args)
        {
            return true;
        }

        public override bool Read(byte[] data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sends raw bytes in one proprietary A message, after the protocol byte.
        /// </summary>
        public override bool Send(byte[] data)
        {
            // A null array becomes a null segment, so the private Send returns false without
            // transmitting.
            return Send(data != null ? new ArraySegment<byte>(data) : (ArraySegment<byte>?)null);
        }

        /// <summary>
        /// Packets arrive through the J1939 enumerator, so there is no receiver to start.
        /// </summary>
        public override void StartReceiver()
        {
            return;
        }

        public override void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
        {
            _logger.WarnFormat("{0} not available for {1}", "RegisterFilter", "J1939DeviceConnection");
        }

        public override void UnregisterFilter(IPacketFilter filter)
        {
            _logger.WarnFormat("{0} not available for {1}", "UnregisterFilter", "J1939DeviceConnection");
        }

        public override bool Send(Packet data)
        {
            // A null packet gives a null segment, so nothing is sent and false is returned.
            return Send(data?.GetCompletePortion());
        }

        private bool Send(ArraySegment<Byte>? payload)
        {
            byte[] message = null;

            bool retVal = false;

            if (payload != null)
            {
                // Message contains a protocol byte at the beginning, then the packet.
                message = new byte[payload.Value.Count + 1];

                // protocol byte at 0
                message[0] = 0x00;
                // Copying from the segment's Offset takes only the packet's portion of the
                // underlying array.
                Array.Copy(payload.Value.Array, payload.Value.Offset, message, 1, payload.Value.Count);

                J1939Message transmitMessage = new J1939Message(
                    0xEF00, 0xF9, _sourceAddress, 0x00, message);

                if (_logger.IsTraceEnabled)
                    _logger.TraceFormat("Sending J1939Message {0}", transmitMessage.ToString());

                // The result reflects the client's transmit outcome; false is otherwise returned
                // only for a null payload.
                retVal = _client.TxMessage(transmitMessage);
            }

            return retVal;
        }

        public override void ReceivePacket(ReceivedPacket packet)
        {
            if (packet != null)
            {
                // Packets that fail CRC are reported through InvokeCrcPacketFail and never reach
                // base.ReceivePacket.
                if (!packet.Packet.VerifyPacketCrc())
                {
                    _logger.Error("Packet CRC Fail");
                    InvokeCrcPacketFail(packet.Packet);
                    return;
                }

                base.ReceivePacket(packet);
            }
            else
                throw new ArgumentNullException("packet");
        }

        public void CheckTimeout()
        {
            // Example: with a 5 s timeout, a last packet at 10:00:00 and the current time at
            // 10:00:06, 6 s exceeds 5 s and the connection is closed.
            if (LastReceived != _dateTime.MinValue && _timeout != TimeSpan.Zero)
            {
                if (_dateTime.Now.Subtract(LastReceived) > _timeout)
                {
                    _logger.DebugFormat("TIMEOUT: Device {0} timed out. Changing connection status to Not Connected.", Address);
                    // Resetting to MinValue makes later calls skip the check until LastReceived is
                    // set again.
                    LastReceived = _dateTime.MinValue;
                    Close();
                }
            }
        }

        #region IDisposable Support

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposing only flips the flag; the client is left untouched, and repeated calls do
            // nothing.
            if (disposing && !_disposed)
            {
                _disposed = true;
            }
        }
        #endregion IDisposable Support
    }
}
