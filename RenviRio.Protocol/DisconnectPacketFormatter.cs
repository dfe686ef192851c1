/*
 * Creates a Disconnect packet with a 10-byte buffer and writes its header only on the first call.
 * Later calls keep the existing packet and its address, and no CRC is added here.
 */
using System;

namespace RenviRio.Protocol
{
    public class DisconnectPacketFormatter : PacketFormatter
    {
        public const int MaxPacketLength = 10;
        public override PacketType PacketType => PacketType.Disconnect;                            

        public override void CreatePacket(Byte address)
        {
            if (Packet == null)
            {
                Packet = new Packet(PacketType, MaxPacketLength);
                Packet.InitializeHeader(address);
            }
        }
    }
}
