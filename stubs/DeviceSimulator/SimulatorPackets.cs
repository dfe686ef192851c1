// Stand-in for an embedded controller (none on these machines): packet framing on the controller's side, with the program's own Packet and PacketCrc.
using System;
using System.Collections.Generic;
using RenviRio.Protocol;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// Builds reply packets: header addressed with the sender's own address, payload, length, CRC.
    /// </summary>
    internal static class SimulatorPackets
    {
        public static Packet Build(PacketType type, byte address, byte[] payload)
        {
            payload = payload ?? new byte[0];
            var packet = new Packet(type, Packet.HeaderSize + payload.Length + Packet.CrcLength);
            packet.InitializeHeader(address);
            packet.Append(payload);
            packet.UpdateLength();
            PacketCrc.ApplyCrc(packet);
            return packet;
        }
    }

    /// <summary>
    /// Collects received bytes into packets the way the host's receiver does: a packet starts only at 0x43, each byte is
    /// validated as it arrives, and a complete packet whose CRC fails is dropped.
    /// </summary>
    internal class PacketReader
    {
        private Packet _current;

        public List<Packet> Feed(byte[] buffer, int offset, int count)
        {
            var packets = new List<Packet>();
            for (int i = offset; i < offset + count; i++)
            {
                byte b = buffer[i];
                if (_current == null)
                {
                    if (b != Packet.PacketId0Value)
                    {
                        continue;
                    }
                    _current = new Packet(0);
                }

                _current.Append(b);
                if (!_current.ValidateAndReset())
                {
                    _current = null;
                    continue;
                }

                if (_current.IsComplete)
                {
                    if (_current.VerifyPacketCrc())
                    {
                        packets.Add(_current);
                    }
                    _current = null;
                }
            }
            return packets;
        }
    }
}
