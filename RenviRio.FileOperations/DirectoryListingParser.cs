using System;
using System.Collections.Generic;
using RenviRio.Protocol;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public static class DirectoryListingParser
    {
        public const int OperationResultOffset = 0;
        public const int OperationResultSize = 1;

        /// <summary>
        /// Nine bytes equals FileAttributesSize, so a name in a single-file reply starts right
        /// after one attribute block.
        /// </summary>
        public const int OperationFileNameOffset = 9; // For single file list request

        private const int FileInfoSizeOffset = 1;
        private const int FileInfoDateOffset = 5;
        private const int FileInfoTimeOffset = 7;
        private const int FileAttributesSize = 9;

        public static byte GetResultCode(Packet packet)
        {
            ConfirmPacketType(packet);
            return ((IList<byte>)packet.GetPayload())[OperationResultOffset];
        }

        /// <summary>
        /// Returns null for a null packet or for any result other than Success or
        /// FileListingNotComplete, and an empty list for a payload no longer than one attribute
        /// block. Each entry
        /// is a zero-terminated UTF-8 name followed by 9 bytes: the terminator, a 4-byte size, a
        /// 2-byte date and a 2-byte time.
        /// </summary>
        public static IList<ControllerFileInformation> GetDirectoryListing(Packet packet)
        {
            List<ControllerFileInformation> files = null;
            int offset = 0;
            int endOffset = 0;
            int nameSize = 0;
            ControllerFileInformation fileInformation = null;
            UInt16 packedDate = 0;
            UInt16 packedTime = 0;

            if ((packet == null) ||
                ((GetResultCode(packet) != (byte)FileOperationResultCode.Success) &&
                 (GetResultCode(packet) != (byte)FileOperationResultCode.FileListingNotComplete)))
            {
                return null;
            }

            var segment = packet.GetPayload();
            // A reply with no entries is an empty directory, or the last part of a listing.
            if (segment.Count <= FileAttributesSize)
            {
                return new List<ControllerFileInformation>();
            }

            files = new List<ControllerFileInformation>();
            // Skips the first 9-byte block, whose first byte is the result code.
            offset = segment.Offset + FileAttributesSize;
            endOffset = segment.Offset + segment.Count;

            while (offset < endOffset)
            {
                // The search runs to the end of the backing array, not just the end of the
                // segment, which is why the bounds check below is needed.
                nameSize = Array.IndexOf(segment.Array, (byte)0, offset) - offset;
                // Stops at the first entry that has no terminator or too few bytes left for its
                // attributes, and returns whatever entries were parsed before it.
                if ((nameSize < 0) || (offset + nameSize + FileAttributesSize > endOffset))
                {
                    break;
                }

                fileInformation = new ControllerFileInformation();
                fileInformation.Name = System.Text.Encoding.UTF8.GetString(segment.Array, offset, nameSize);
                offset += nameSize;
                fileInformation.Size = BitConverter.ToUInt32(segment.Array, offset + FileInfoSizeOffset);
                packedDate = BitConverter.ToUInt16(segment.Array, offset + FileInfoDateOffset);
                packedTime = BitConverter.ToUInt16(segment.Array, offset + FileInfoTimeOffset);

                // Steps over the terminator and the attribute block to reach the next name.
                offset += FileAttributesSize;
                if ((packedDate != 0) || (packedTime != 0)) // Assume 0, 0 is an invalid date/time
                {
                    try
                    {
                        // FAT-style packing. For example, a date of 0x5A21 gives 1980+45 = 2025,
                        // month 1, day 1, and a time of 0x6000 gives 12:00:00.
                        fileInformation.Timestamp = new DateTime(
                            ((packedDate >> 9) + 1980),         // HiWord bits 15-9 : 7 Bits year Add 1980 as offset
                            ((packedDate >> 5) & 15),           // HiWord bits 8-5  : 4 Bits month	
                            packedDate & 31,                    // HiWord bits 4-0  : 5 Bits day
                            packedTime >> 11,                   // LoWord bits 15-11: 5 Bits hour
                            (packedTime >> 5) & 63,             // LoWord bits 10-5 : 6 Bits minute	
                            (packedTime & 31) << 1);            // LoWord bits 4-0  : 5 Bits second / 2
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Field values such as month 0 make the DateTime constructor throw, so
                        // those entries get MinValue instead.
                        fileInformation.Timestamp = DateTime.MinValue;
                    }
                }
                else
                {
                    fileInformation.Timestamp = DateTime.MinValue;
                }

                files.Add(fileInformation);
            }

            return files;
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }
            else if (packet.Type != PacketType.FileOperationResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }
    }
}
