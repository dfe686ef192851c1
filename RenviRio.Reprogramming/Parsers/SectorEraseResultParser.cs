using RenviRio.Protocol;
using System;

namespace RenviRio.Reprogramming.Parsers
{
    /// <summary>
    /// Parses payload in a sector erase response packet
    /// </summary>
    public class SectorEraseResultParser
    {
        /// <summary>
        /// Offset within the payload where result is located. 
        /// </summary>
        public const int ResultOffset = 0;

        /// <summary>
        /// The size of result field in the packet.
        /// </summary>
        public const int ResultSize = 1;

        /// <summary>
        /// Extracts result from a sector erase response packet. 
        /// </summary>
        /// <param name="packet">packet to be parsed</param>
        /// <returns>
        /// result result code
        /// </returns>
        public static EraseSectorResultCode GetResult(Packet packet)
        {
            // Ensure what we have is what we expected
            ConfirmPacketType(packet);

            // Get the payload data
            var payloadSegment = packet.GetPayload();

            // The first payload byte is cast to the enum without a range check. The caller treats
            // anything other than Success as a failure.
            return (EraseSectorResultCode)payloadSegment.Array[payloadSegment.Offset];
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.SectorEraseResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}
