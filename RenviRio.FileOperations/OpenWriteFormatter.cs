/*
 * Builds the open-for-write request, laid out like the read request: operation byte, zero index,
 * seven 0xFF bytes, the UTF-8 name and a zero terminator.
 */
using System;
using RenviRio.Protocol;
using RenviRio.FileOperations.Formatters;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class OpenWriteFormatter : FileOperationPacketFormatter
    {
        public override FileOperation OperationType
        {
            get { return FileOperation.OpenFileWrite; }
        }

        public string FileName { get; set; }

        public override void CompletePacket()
        {
            byte[] padding = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

            Packet.Append((byte)OperationType);
            Packet.Append((byte)0); // Index
            Packet.Append(padding);
            // FileName must be non-null, since UTF8.GetBytes throws on null; a name that has
            // multibyte characters takes more bytes than it has characters.
            Packet.Append(System.Text.Encoding.UTF8.GetBytes(FileName));
            // The zero byte is the only marker of where the name ends.
            Packet.Append((byte)0); // Null terminated
            Packet.UpdateLength();
            PacketCrc.ApplyCrc(Packet);
        }
    }
}
