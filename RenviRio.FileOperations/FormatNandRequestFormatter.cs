/*
 * Builds the format request entirely in CreatePacket: the header, the operation byte, then a zero
 * index and seven 0xFF bytes, the same fixed fields the open and remove requests send.
 */
using System;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class FormatNandRequestFormatter : FileRequestFormatter
    {
        public override FileOperation OperationType
        {
            get { return FileOperation.FormatNand; }
        }

        public override void CreatePacket(byte address)
        {
            base.CreatePacket(address);

            // Interleave the FileOperation with the indexes
            SetOperationType(OperationType);

            // One zero index byte followed by seven 0xFF bytes, eight bytes in all.
            Packet.Append(new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            Packet.UpdateLength();
        }
    }
}
