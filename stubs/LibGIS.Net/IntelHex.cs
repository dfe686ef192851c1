// Stand-in for the LibGIS.Net library (an Intel HEX reader; no registry serves it): reads one record per call.
using System;
using System.IO;

namespace LibGIS.Net
{
    /// <summary>
    /// One Intel HEX record: its type, the 16-bit load offset and the data bytes.
    /// </summary>
    public class IntelHexStructure
    {
        public ushort address;
        public byte[] data;
        public int dataLen;
        public int type;
    }

    /// <summary>
    /// Reads an Intel HEX text a line at a time. Each call to Read returns the next record, or
    /// null with an error status; Status tells which.
    /// </summary>
    public class IntelHex
    {
        /// <summary>
        /// The record was read and its checksum matched.
        /// </summary>
        public const int StatusOk = 0;

        /// <summary>
        /// The stream has no more lines.
        /// </summary>
        public const int StatusEndOfStream = -1;

        /// <summary>
        /// The line does not start with ':' or holds something other than pairs of hex digits.
        /// </summary>
        public const int StatusInvalidRecord = -2;

        /// <summary>
        /// The byte count of the record does not match the bytes on the line.
        /// </summary>
        public const int StatusInvalidLength = -3;

        /// <summary>
        /// The bytes of the record do not sum to zero with its checksum.
        /// </summary>
        public const int StatusChecksumError = -4;

        /// <summary>
        /// The line is blank and is to be skipped.
        /// </summary>
        public const int StatusBlankLine = -5;

        // Byte count, two address bytes, record type and checksum.
        private const int RecordOverheadBytes = 5;

        public int Status { get; private set; }

        /// <summary>
        /// Reads the next line of the stream as a record. Returns null when the line is blank, the
        /// stream has ended or the record is not valid, and sets Status accordingly.
        /// </summary>
        public IntelHexStructure Read(StreamReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
            {
                Status = StatusEndOfStream;
                return null;
            }

            line = line.Trim();
            if (line.Length == 0)
            {
                Status = StatusBlankLine;
                return null;
            }

            if (line[0] != ':' || (line.Length - 1) % 2 != 0)
            {
                Status = StatusInvalidRecord;
                return null;
            }

            byte[] bytes = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int high = HexValue(line[1 + (2 * i)]);
                int low = HexValue(line[2 + (2 * i)]);
                if (high < 0 || low < 0)
                {
                    Status = StatusInvalidRecord;
                    return null;
                }

                bytes[i] = (byte)((high << 4) | low);
            }

            if (bytes.Length < RecordOverheadBytes || bytes.Length != bytes[0] + RecordOverheadBytes)
            {
                Status = StatusInvalidLength;
                return null;
            }

            // The two's complement checksum makes all bytes of the record sum to zero.
            int sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }

            if ((sum & 0xFF) != 0)
            {
                Status = StatusChecksumError;
                return null;
            }

            IntelHexStructure record = new IntelHexStructure();
            record.dataLen = bytes[0];
            record.address = (ushort)((bytes[1] << 8) | bytes[2]);
            record.type = bytes[3];
            record.data = new byte[record.dataLen];
            Array.Copy(bytes, 4, record.data, 0, record.dataLen);

            Status = StatusOk;
            return record;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }

            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }

            if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }

            return -1;
        }
    }
}
