using RenviRio.Protocol;

namespace RenviRio.Communication
{
    /// <summary>
    /// This static class contains static methods producing packets used for communication with Lt3000 device
    /// </summary>
    public static class PacketFactory
    {
        /// <summary>
        /// This helper function gets a DeviceInfo packet.
        /// </summary>
        /// <param name="pollSlaves">If true, device over comm port will poll for slaves connected on RS-485 lines</param>
        /// <returns>Lt3000 input command packet: GetDevice with 0 as input parameter i.e. Input command packet</returns>
        public static Packet GetDeviceInfoRequestPacket(bool pollSlaves)
        {
            // The order matters: header, then command byte, then the length update, and only then
            // the CRC. Changing the packet after the CRC is appended would invalidate it.
            var packet = new Packet(PacketType.DeviceInfoRequest);
            packet.InitializeHeader();
            // Get the device identification and version
            if (pollSlaves)
            {
                // The extended request is chosen when the device should poll its slaves.
                packet.Append((byte)LT3000Commands.GetExtendedDeviceInformation);
            }
            else
            {
                packet.Append((byte)LT3000Commands.GetDeviceInformation);
            }
            // The length is set before the CRC is computed, so the CRC covers the final length
            // field.
            packet.UpdateLength();


            //Calculate and append CRC to the packet so it could be sent over media.
            var completePacket = packet.GetCompletePortion();
            // The CRC is computed from index 0 of the backing array, so a segment starting
            // anywhere else would checksum the wrong bytes.
            if (completePacket.Offset != 0)
            {
                throw new System.Exception("Buffer not aligned properly");
            }
            var buffer = completePacket.Array;
            // The CRC seed is all bits set.
            var initialCrcVal = ~0u;

            var crc = Crc32.calculate_crc32(initialCrcVal, 
                ref buffer, 
                0, 
                completePacket.Count);

            // The CRC is appended after the checksummed portion and is not itself included in it.
            packet.Append(crc);
            return packet;
        }

        /// <summary>
        /// This helper function will create a packet to request LT3000FW to send information
        /// </summary>
        /// <returns>Packet command to request device information from LT3000FW</returns>
        public static Packet GetDeviceInfoVerboseRequestPacket()
        {
            var packetFormatter = new DeviceInfoVerboseFormatter();
            // Source address 0 targets the master device itself rather than a slave.
            packetFormatter.CreatePacket(0); // 0 as sourceID or the address feild of the packet
            return packetFormatter.Packet;
        }
    }
}
