/*
 * Builds a file read request under its own packet type. After the header, CompletePacket appends a
 * zero byte, then Offset and Length as 4-byte values, and then sets the length and CRC.
 */
using System;
using RenviRio.Protocol;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class FileReadFormatter : PacketFormatter
    {
        /// <summary>
        /// Offset and Length stay 0xFFFFFFFF unless the caller sets them, and that value is sent as
        /// is.
        /// </summary>
        public const uint DefaultOffset = 0xFFFFFFFF;
        public const uint DefaultLength = 0xFFFFFFFF;

        public override PacketType PacketType
        {
            get { return PacketType.FileRead; }
        }

        public override void CreatePacket(byte address)
        {
            this.Packet = new Packet(this.PacketType);
            this.Packet.InitializeHeader(address);
        }

        public override void CompletePacket()
        {
            this.Packet.Append((byte)0);
            // BitConverter uses the machine's byte order, which is little-endian on common hosts,
            // so an offset of 16 is sent as 10 00 00 00.
            this.Packet.Append(BitConverter.GetBytes(Offset));
            this.Packet.Append(BitConverter.GetBytes(Length));
            this.Packet.UpdateLength();
            PacketCrc.ApplyCrc(this.Packet);
        }

        public UInt32 Offset { get; set; } = DefaultOffset;
        public UInt32 Length { get; set; } = DefaultLength;
    }
}
