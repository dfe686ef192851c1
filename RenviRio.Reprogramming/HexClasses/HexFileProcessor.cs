/*
 * Reads an Intel HEX image in two passes, each driving the LibGIS.Net IntelHex parser record by
 * record from a StreamReader until an end-of-file record. GetProgrammingFileLength sizes the image
 * from the largest data record, the highest end address and the lowest extended linear address.
 * GetProgrammingFileData allocates that size, padded to a multiple of four and prefilled with
 * 0xFF, and copies each data record to its offset from the first extended linear address. Each
 * pass reads from the reader's current position, so the second call needs a reader back at the
 * start of the file.
 */
using LibGIS.Net;
using System;
using System.IO;

namespace RenviRio.Reprogramming.HexClasses
{
    public static class HexFileProcessor
    {
        /// <summary>
        /// Floor for maxRecordSize, so the reported size is never below 16 bytes even when every
        /// data record is shorter.
        /// </summary>
        private const uint MinimumProgramDataRecordLength = 16;

        private const int StatusOk = 0;
        /// <summary>
        /// Lines with this status are skipped in both passes; any other non-OK status ends the pass
        /// and returns false.
        /// </summary>
        private const int StatusBadLine = -5;

        private const int RecordTypeData = 0;
        private const int RecordTypeEndOfFile = 1;
        private const int RecordTypeExtendedLinearAddress = 4;

        public static bool GetProgrammingFileLength(StreamReader fileStreamReader, out uint maxRecordSize, out uint dataLength)
        {
            IntelHex hexReader = new IntelHex();

            IntelHexStructure intelHexStructure;
            uint segmentAddress = 0;
            // Starts at the largest uint so that the first extended linear address record always
            // lowers it through Math.Min.
            uint potentialBaseAddress = 0xFFFFFFFF;
            uint endLength = 0;
            bool finished = false;
            bool success = true;

            dataLength = 0;
            maxRecordSize = MinimumProgramDataRecordLength;

            do
            {
                intelHexStructure = hexReader.Read(fileStreamReader);

                if ((intelHexStructure == null) && (hexReader.Status == StatusBadLine))
                {
                    continue;
                }

                if (hexReader.Status == StatusOk)
                {
                    switch (intelHexStructure.type)
                    {
                        case RecordTypeData:
                            // Records made only of 0xFF bytes do not extend the length, because
                            // GetProgrammingFileData prefills its buffer with 0xFF anyway.
                            if (intelHexStructure.IsEmptyDataRecord())
                            {
                                break;
                            }

                            maxRecordSize = (uint)Math.Max((long)maxRecordSize, (long)intelHexStructure.dataLen);
                            // endLength is an absolute end address: segment 0x08000000, record
                            // address 0x0100 and 16 bytes give 0x08000110.
                            endLength = (uint)Math.Max((long)endLength, (segmentAddress + intelHexStructure.address) + intelHexStructure.dataLen);
                            break;

                        case RecordTypeEndOfFile:
                            finished = true;
                            break;

                        case RecordTypeExtendedLinearAddress:
                            // The record's two data bytes form the upper 16 bits of a 32-bit
                            // address, so 0x08 0x00 gives 0x08000000.
                            segmentAddress = (((uint)intelHexStructure.data[0] << 24) + ((uint)intelHexStructure.data[1] << 16));
                            potentialBaseAddress = Math.Min(potentialBaseAddress, segmentAddress);
                            break;
                    }
                }
                else if (hexReader.Status != StatusBadLine)
                {
                    success = false;
                    break;
                }
            } while (!finished);

            // In the example above, with a lowest base of 0x08000000, dataLength is 0x110, which
            // is 272 bytes.
            dataLength = endLength - potentialBaseAddress;

            return success;
        }

        public static bool GetProgrammingFileData(StreamReader fileStreamReader, out uint baseAddress, uint dataLength, out byte[] applicationData)
        {
            IntelHex hexReader = new IntelHex();

            IntelHexStructure intelHexStructure;
            uint segmentAddress = 0;
            bool baseAddressSet = false;
            bool finished = false;
            bool success = true;

            // Rounds up to a multiple of four: 271 becomes 268 + 4 = 272, while 272 is left
            // unchanged.
            if ((dataLength & 0x00000003) > 0)
            {
                dataLength = (dataLength & 0xFFFFFFFC) + 4;
            }

            applicationData = new byte[dataLength];
            for (int i = 0; i < applicationData.Length; i++)
            {
                applicationData[i] = 0xFF;
            }
            baseAddress = 0;

            do
            {
                intelHexStructure = hexReader.Read(fileStreamReader);

                if ((intelHexStructure == null) && (hexReader.Status == StatusBadLine))
                {
                    continue;
                }

                if (hexReader.Status == StatusOk)
                {
                    switch (intelHexStructure.type)
                    {
                        case RecordTypeData:
                            // Records that would run past the end of the buffer are dropped rather
                            // than copied.
                            if ((segmentAddress + intelHexStructure.address + intelHexStructure.dataLen) > applicationData.Length)
                            {
                                break;
                            }

                            Array.Copy(intelHexStructure.data, 0, applicationData, Convert.ToInt32(segmentAddress + intelHexStructure.address), intelHexStructure.dataLen);
                            break;

                        case RecordTypeEndOfFile:
                            finished = true;
                            break;

                        case RecordTypeExtendedLinearAddress:
                            // Only the first extended linear address record sets baseAddress, and
                            // each later one is stored as an offset from it, so 0x0801 after
                            // 0x0800 gives a segment of 0x10000.
                            if (!baseAddressSet)
                            {
                                baseAddress = (((uint)intelHexStructure.data[0]) << 24) | ((uint)intelHexStructure.data[1] << 16);
                                baseAddressSet = true;
                            }

                            segmentAddress = (((((uint)intelHexStructure.data[0]) << 24) | ((uint)intelHexStructure.data[1] << 16)) - baseAddress);
                            break;
                    }
                }
                else if (hexReader.Status != StatusBadLine)
                {
                    success = false;
                    break;
                }
            } while (!finished);

            return success;
        }
    }
}
