using System;
using System.Linq;

namespace RenviRio.Protocol
{
    public class UDPConfigResponseParser : ParameterBaseParser
    {
        /// <summary>
        /// Gets the UDP configuration result from the packet provided
        /// </summary>
        public static bool GetUDPConfigResult(Packet packet)
        {
            ConfirmPacketType(packet);

            //raw payload, not escaped
            var payload = packet.GetPayload();

            //get the value
            return (BitConverter.ToBoolean(payload.Array, payload.Offset));
        }

        /// <summary>
        /// Validate the type of packet is a result
        /// </summary>
        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
                throw new ArgumentNullException("packet");

            if (packet.Type != PacketType.UDPConfigResponse)
                throw new ArgumentException("Unexpected packet type found in the validation");
        }
    }
}
