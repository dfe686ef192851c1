/*
 * Builds a subscribe request. CreatePacket allocates a new packet, while Initialize resets and
 * readdresses the existing one, so Initialize needs CreatePacket to have run first.
 */
using System;
using System.Linq;
using System.Text;

namespace RenviRio.Protocol
{
    public class ParameterSubscribeFormatter : PacketFormatter
    {
        public override PacketType PacketType
        {
            get { return PacketType.SubscribeRequest; }
        }

        public override void CreatePacket(byte address)
        {
            Packet = new Packet(PacketType);
            Packet.InitializeHeader(address);
        }

        public void Initialize(byte address)
        {
            Packet.Reset(PacketType);
            Packet.InitializeHeader(address);
        }

        /// <summary>
        /// Each entry is five bytes: a two-byte id, a two-byte period and one sync byte.
        /// </summary>
        public void Add(ushort parameterId, ushort period, byte sync_number)
        {
            Packet.Append(BitConverter.GetBytes(parameterId));
            Packet.Append(BitConverter.GetBytes(period));
            Packet.Append(sync_number);
            Packet.UpdateLength();

        }
    }
}
