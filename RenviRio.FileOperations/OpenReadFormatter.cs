/*
 * Builds the open-for-read request: operation byte, zero index, seven 0xFF padding bytes, the
 * UTF-8 file name and a zero terminator, then the length and CRC.
 */
using System;
using RenviRio.Protocol;
using RenviRio.FileOperations.Formatters;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class OpenReadFormatter : FileOperationPacketFormatter
    {
        public override FileOperation OperationType
        {
            get { return FileOperation.OpenFileRead; }
        }

        public string FileName { get; set; }

        public override void CompletePacket()
        {
            byte[] padding = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

            Packet.Append((byte)OperationType);
            Packet.Append((byte)0); // Index
            Packet.Append(padding);
            // FileName must be set, since UTF8.GetBytes throws on null; the name starts at payload
            // offset 9 (1 + 1 + 7).
            Packet.Append(System.Text.Encoding.UTF8.GetBytes(FileName));
            // No length field is sent for the name, so its end is marked by this zero; "a.txt"
            // adds 6 bytes in all.
            Packet.Append((byte)0); // Null terminated
            Packet.UpdateLength();
            PacketCrc.ApplyCrc(Packet);
        }
    }
}
