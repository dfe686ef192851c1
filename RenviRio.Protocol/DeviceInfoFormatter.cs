/*
 * Builds a device info request packet. CreatePacket starts a fresh packet of at most 11 bytes, and
 * a SetPollSlaves call then appends the poll-slaves byte and refreshes the length.
 */
using System;

namespace RenviRio.Protocol
{
    public class DeviceInfoFormatter : PacketFormatter
    {
        public const int PollSlavesParameterSize = 0x01;
        public const int PollSlavesParameterOffset = 0x00;
        public const int MaxPacketSize = 11;

        public override PacketType PacketType => PacketType.DeviceInfoRequest;

        public DeviceInfoFormatter()
        { }

        public override void CreatePacket(byte address)
        {
            // Unlike the connect formatter, each call replaces any earlier packet, and the address
            // argument is not used.
            Packet = new Packet(PacketType, MaxPacketSize);
            Packet.InitializeHeader();
        }

        public void SetPollSlaves(bool pollSlaves)
        {
            // Refuses to append once the complete portion already holds 7 or more bytes.
            if(Packet.GetCompletePortion().Count >= 7)
            {
                throw new InvalidOperationException();
            }

            if(pollSlaves)
            {
                Packet.Append((byte) 0x01);
            }
            else
            {
                Packet.Append((byte)0x00);
            }
            Packet.UpdateLength();
        }
        public void SetPollSlaves(byte pollSlaves)
        {
            if (Packet.GetCompletePortion().Count >= 7)
            {
                throw new InvalidOperationException();
            }
            Packet.Append(pollSlaves);
            Packet.UpdateLength();
        }
    }
}
