/*
 * Builds the remove-file request with the same layout as the open requests: operation byte, zero
 * index, seven 0xFF bytes, the UTF-8 name and a zero terminator, then the length and CRC.
 */
using RenviRio.Protocol;
using RenviRio.FileOperations.Formatters;
using System;
using System.Text;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class RemoveFileRequestFormatter : FileOperationPacketFormatter
    {
        public override FileOperation OperationType
        {
            get { return FileOperation.RemoveFile; }
        }

        /// <summary>
        /// Callers can set the name but cannot read it back, because the getter is protected.
        /// </summary>
        public string FileName { protected get; set; }

        public override void CompletePacket()
        {
            byte[] padding = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};

            Packet.Append((byte)OperationType);
            Packet.Append((byte)0); // Index
            Packet.Append(padding);
            // A null FileName makes UTF8.GetBytes throw, so the name must be set before
            // CompletePacket runs.
            Packet.Append(System.Text.Encoding.UTF8.GetBytes(FileName));
            Packet.Append((byte)0); // Null terminated
            Packet.UpdateLength();
            PacketCrc.ApplyCrc(Packet);
        }
    }
}
