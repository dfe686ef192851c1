/*
 * Builds a DeviceInfoVerboseRequest packet for one address that holds only the 6-byte header and
 * the CRC, which is applied at once.
 */
namespace RenviRio.Protocol
{
    public class DeviceInfoVerboseFormatter : PacketFormatter
    {
        public override PacketType PacketType => PacketType.DeviceInfoVerboseRequest;

        public override void CreatePacket(byte address)
        {
            Packet = new Packet(PacketType, Packet.MinimumLength);
            Packet.InitializeHeader(address);
            PacketCrc.ApplyCrc(Packet);
        }
    }
}
