using System;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Builds a parameter read request: CreatePacket allocates a full-size packet, Initialize
    /// clears it and writes the header with the address, and each Add appends a 2-byte parameter id
    /// and rewrites the payload length.
    /// </summary>
    public class ParameterReadFormatter : PacketFormatter, IParameterReadFormatter
    {
        public override PacketType PacketType => PacketType.ReadParameter;

        public override void CreatePacket(Byte address)
        {
            Packet = new Packet(PacketType);
        }

        public void Initialize(Byte address)
        {
            Packet.Reset(PacketType);
            Packet.InitializeHeader(address);
        }

        public void Add(ControllerParameter parameter)
        {
            // The descriptor id is cast to 16 bits, so higher bits are dropped.
            UInt16 id = (UInt16) parameter.Descriptor.Id;
            Packet.Append(BitConverter.GetBytes(id));
            Packet.UpdateLength();
        }

        public void Add(UInt16 parameterId)
        {
            Packet.Append(BitConverter.GetBytes(parameterId));
            Packet.UpdateLength();
        }
    }
}
