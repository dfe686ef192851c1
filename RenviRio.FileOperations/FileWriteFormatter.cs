/*
 * Builds a file write request. SetData stores the data chunk, then CompletePacket appends a zero
 * byte, the 4-byte Offset and that data, and sets the length and CRC.
 */
using System;
using RenviRio.Protocol;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class FileWriteFormatter : PacketFormatter
    {
        public const uint UndefinedOffset = 0xFFFFFFFF;

        private byte[] _data = null;

        public override PacketType PacketType
        {
            get { return PacketType.FileWrite; }
        }

        public override void CreatePacket(byte address)
        {
            this.Packet = new Packet(this.PacketType);
            this.Packet.InitializeHeader(address);
        }

        public void SetData(byte[] data)
        {
            // Only the reference is stored, so changes to the array before CompletePacket show up
            // in the packet.
            _data = data;
        }

        public override void CompletePacket()
        {
            this.Packet.Append((byte)0);
            this.Packet.Append(BitConverter.GetBytes(Offset));
            // Appends whatever SetData last stored; _data starts as null until SetData is called.
            this.Packet.Append(_data);
            this.Packet.UpdateLength();
            PacketCrc.ApplyCrc(this.Packet);
        }

        public uint Offset { get; set; } = UndefinedOffset;
    }
}
