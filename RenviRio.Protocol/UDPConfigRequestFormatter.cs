/*
 * Builds a UDP configuration request whose payload is a four-byte IPv4 address followed by a
 * two-byte port, six bytes in all.
 */
using System;
using System.Linq;
using System.Text;

namespace RenviRio.Protocol
{
    public class UDPConfigRequestFormatter : PacketFormatter
    {
        public const int PayloadSize = 6;
        public const int MaxPacketLength = 16;

        public override PacketType PacketType
        {
            get { return PacketType.UDPConfigRequest; }
        }

        public override void CreatePacket(byte address)
        {
            // The packet is built only on the first call, so a later address is ignored.
            if (Packet == null)
            {
                Packet = new Packet(PacketType, MaxPacketLength);
                Packet.InitializeHeader(address);
            }
        }

        public void SetRequestData(byte[] address, ushort port)
        {
            if (address.Length != 4)
            {
                throw new System.ArgumentOutOfRangeException("address", "Only 32 Bit IPv4 addresses are supported" );
            }

            // Each call appends six more bytes; nothing clears data added by an earlier call.
            Packet.Append(address);
            // BitConverter writes the port in the machine's byte order.
            Packet.Append(BitConverter.GetBytes(port));

            Packet.UpdateLength();

        }

    }
}
