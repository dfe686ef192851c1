namespace RenviRio.Protocol
{
    /// <summary>
    /// A CRC-32 over the whole packet up to the CRC, starting from 0xFFFFFFFF.
    /// </summary>
    public static class PacketCrc
    {
        /// <summary>
        ///     Calculates the packet's CRC
        /// </summary>
        public static void ApplyCrc(Packet packet)
        {
            const uint CrcInitialValue = 0xffffffff;
            var crc = CrcInitialValue;
            // The CRC covers every byte written so far, header included. The length must already
            // be updated, and the CRC must not already be present.
            var data = packet.GetAllPacketBytes();
            crc = Crc32.calculate_crc32(crc, ref data, 0, data.Length);
            packet.Append(crc);
        }

        /// <summary>
        /// Calculates the CRC of the packet and compares it to the packet's Crc.
        /// </summary>
        /// <remarks>
        /// This method will calculate the Crc based on the packet's bytes minus the 4 Crc Bytes.  It packs the data
        /// in a little endian format (packetBytes[Length-4|L], packetBytes[Length-3|M], packetBytes[Length-2|H], packetBytes[Length-1|HH]),
        /// the value returned is the packet's CrcValue.
        /// </remarks>
        /// <param name="packet">The packet to validate.</param>
        /// <returns></returns>
        public static bool CheckCrc(Packet packet)
        {
            return (CalculatePacketCrc(packet) == packet.Crc);
        }



        /// <summary>
        /// Calculates the CRC of the packet.
        /// </summary>
        /// <remarks>
        /// This method will calculate the Crc based on the packet's bytes minus the 4 Crc Bytes.  It packs the data
        /// in a little endian format (packetBytes[Length-4|L], packetBytes[Length-3|M], packetBytes[Length-2|H], packetBytes[Length-1|HH])
        /// </remarks>
        /// <param name="packet">The packet to validate.</param>
        /// <returns></returns>
        public static uint CalculatePacketCrc(Packet packet)
        {
            const uint CrcInitialValue = 0xffffffff;
            var calculatedCrc = CrcInitialValue;
            // An incomplete packet yields the bare initial value, while Crc reads 0, so CheckCrc
            // fails.
            if (!packet.IsComplete) return calculatedCrc;
            var data = packet.GetAllPacketBytes();
            // The last 4 bytes are excluded because they hold the received CRC.
            calculatedCrc = Crc32.calculate_crc32(calculatedCrc, ref data, 0, data.Length - Packet.CrcLength);

            return calculatedCrc;
        }
        
    }
}
