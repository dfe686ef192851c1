using RenviRio.Protocol;
using System;

namespace RenviRio.Reprogramming.Parsers
{
    /// <summary>
    /// Parses payload in a connect response packet
    /// </summary>
    public class ConnectionResultParser
    {
        /// <summary>
        /// Offset within the payload where login response is located. 
        /// </summary>
        public const int ConnectResultOffset = 0;

        /// <summary>
        /// The size of result field in the packet.
        /// </summary>
        public const int ConnectResultSize = 1;

        /// <summary>
        /// Extracts result from the Connect response packet. 
        /// </summary>
        /// <param name="packet">packet to be parsed</param>
        /// <returns>result</returns>
        /// <exception cref="System.ArgumentNullException">thrown if the provided packet is null.</exception>
        /// <exception cref="System.ArgumentException">thrown if the provided packet type is wrong for the results expected</exception>
        public static byte GetResult(Packet packet)
        {
            // Ensure what we have is what we expected
            ConfirmPacketType(packet);
            // This reads the complete packet, not only the payload, so the result byte sits at
            // offset 6 and not at ConnectResultOffset.
            var packetSegment = packet.GetCompletePortion();

            // The byte is taken from the backing array, so the segment's Offset must be added to
            // it.
            return packetSegment.Array[packetSegment.Offset + Packet.PayloadOffset];
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.ConnectResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}
