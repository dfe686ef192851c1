/*
 * Builds a connect packet. CreatePacket makes a packet of at most 26 bytes with the address in its
 * header, and AddData then appends a 16-byte key and refreshes the length field.
 */
using System;

namespace RenviRio.Protocol
{
    public class ConnectPacketFormatter : PacketFormatter
    {
        public const int KeySize = 16; 
        public const int PayloadSize = 16;
        public const int MaxPacketLength = 26;

        public override PacketType PacketType => PacketType.Connect;

        public override void CreatePacket(byte address)
        {
            // A packet that is already built is kept, so repeated calls do not reset data that was
            // appended.
            if (Packet == null)
            {
                Packet = new Packet(PacketType, MaxPacketLength);
                Packet.InitializeHeader(address);
            }
        }

        public void AddData(byte[] keyBytes)
        {
            if (keyBytes.Length != KeySize)
            {
                throw new ArgumentException("keyBytes is not the right length");
            }

            Packet.Append(keyBytes);
            Packet.UpdateLength();
        }
    }
}
