using RenviRio.Protocol;
using System;

namespace RenviRio.Reprogramming.Parsers
{
    /// <summary>
    /// Parses payload in a programming data response packet
    /// </summary>
    public class ProgrammingDataResponseParser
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
        /// Extracts result from a programming data response packet. 
        /// </summary>
        /// <param name="packet">packet to be parsed</param>
        /// <returns>
        /// result result code
        /// </returns>
        public static ProgramDataResultCode GetResultCode(Packet packet)
        {
            // Ensure what we have is what we expected
            ConfirmPacketType(packet);

            // Get the payload data
            var payloadSegment = packet.GetPayload();

            // The first payload byte is cast straight to the enum without a range check, so values
            // that are not defined pass through unchanged.
            return (ProgramDataResultCode)payloadSegment.Array[payloadSegment.Offset];
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.ProgramDataResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}
