/*
 * Builds a reboot request that carries no payload, only the addressed header.
 */
namespace RenviRio.Protocol
{
    public class RebootPacketFormatter : PacketFormatter
    {
        public const int PayloadSize = 0;
        public const int MaxPacketLength = 10;

        public override PacketType PacketType
        {
            get { return PacketType.RebootRequest; }
        }

        public override void CreatePacket(byte address)
        {
            // The packet is built once; later calls keep the first address, since the header is
            // not rewritten.
            if (Packet == null)
            {
                Packet = new Packet(PacketType, MaxPacketLength);
                Packet.InitializeHeader(address);
            }
        }


    }
}
