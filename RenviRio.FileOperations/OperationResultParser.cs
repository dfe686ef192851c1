using System;
using RenviRio.Protocol;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public static class OperationResultParser
    {
        public const int OperationResultOffset = 0;
        public const int OperationResultSize = 1;

        /// <summary>
        /// Reads the byte at a fixed offset of 6 in the complete packet, not a payload offset. The
        /// packet must be of type FileOperationResponse or this throws.
        /// </summary>
        public static byte GetResult(Packet packet)
        {
            ConfirmPacketType(packet);
            var data = packet.GetCompletePortion();
            return data.Array[data.Offset + Packet.PayloadOffset];
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }
            else if (packet.Type != PacketType.FileOperationResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}
