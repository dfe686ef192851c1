/*
 * Builds the close-file request: after CreatePacket writes the header, CompletePacket appends the
 * operation byte and a zero index.
 */
using System;
using RenviRio.Protocol;
using RenviRio.FileOperations.Formatters;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class CloseFormatter : FileOperationPacketFormatter
    {
        public override FileOperation OperationType
        {
            get { return FileOperation.CloseFile; }
        }

        public override void CompletePacket()
        {
            Packet.Append((byte)OperationType);
            Packet.Append((byte)0); // Index
            // The length is set before ApplyCrc, so the CRC is applied to the finished packet.
            Packet.UpdateLength();
            PacketCrc.ApplyCrc(Packet);
        }
    }
}
