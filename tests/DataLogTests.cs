/*
 * Checks how DataLogParser turns controller data-log streams into CSV text and into typed rows.
 * The helpers write each record as a 2-byte length followed by a protobuf DataLogEntry body.
 * LogFile builds a two-record stream, or a stream whose second record is replaced by bad bytes,
 * and Row builds the quoted CSV line the parser is expected to produce. Every test parses with the
 * same Descriptors list, so scaling and column headers come from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using RenviRio.Datalogs;
using RenviRio.Parameters;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// A controller data log file (2-byte length + protobuf DataLogEntry per record) turned into
    /// the CSV DataLogParser writes.
    /// </summary>
    public class DataLogTests
    {
        /// <summary>
        /// Only parameter 5 is described, as a double with 2 decimal places, so a raw s32 of 1234
        /// is expected as 12.34 under the header "Temp [C]". Parameter 7 has no descriptor, and its
        /// column is headed just "7".
        /// </summary>
        private static readonly List<ParameterDescriptor> Descriptors = new List<ParameterDescriptor>
        {
            new ParameterDescriptor { ParameterId = new ParameterId { Id = 5 }, Name = "Temp", Units = "C", ParameterType = ParameterType.PrimitiveDouble, DecimalPlaces = 2 }
        };

        /// <summary>
        /// Writes one record in the log's framing: the body length as two bytes from BitConverter,
        /// in host byte order, then the body itself.
        /// </summary>
        internal static void WriteRecord(Stream stream, DataLogEntry entry)
        {
            // The body is serialized into its own buffer first because its length has to be
            // written before it.
            var body = new MemoryStream();
            Serializer.Serialize(body, entry);
            stream.Write(BitConverter.GetBytes((ushort)body.Length), 0, 2);
            body.WriteTo(stream);
        }

        /// <summary>
        /// Builds one log stream of two records, or of one good record followed by bad bytes. The
        /// temperature id defaults to 5, the id Descriptors describes.
        /// </summary>
        internal static MemoryStream LogFile(bool corruptSecondRecord, uint tempId = 5)
        {
            // The date packs year, zero-based month and day as year << 9 | month << 5 | day. The
            // time is milliseconds since midnight: 10 × 3,600,000 + 5,000 = 36,005,000.
            var stream = new MemoryStream();
            // 15 March 2024 (zero-based month 2), 10:00:05.000, at uptime 1000 ms.
            WriteRecord(stream, new DataLogEntry
            {
                date = (2024u << 9) | (2u << 5) | 15u,
                time = 36005000,
                millisecond_offset = 1000,
                parameters = { new ParameterEntry { paramID = tempId, s32_value = 1234 }, new ParameterEntry { paramID = 7, bool_value = true } }
            });
            // When corrupt, only the first record is valid, which lets a test check that rows
            // parsed before the damage are kept.
            if (corruptSecondRecord)
            {
                // Four bytes go where the second record would be, and the corrupt-record test
                // expects the parser to report them as CorruptData.
                stream.Write(new byte[] { 2, 0, 0, 0 }, 0, 4);
            }
            else
            {
                // No date: timed from the first record's uptime; parameter 7 is carried over.
                WriteRecord(stream, new DataLogEntry { millisecond_offset = 3500, parameters = { new ParameterEntry { paramID = tempId, s32_value = -50 } } });
            }
            // The stream is returned with its position at the end of the written bytes, and the
            // tests hand it to the parser as it is.
            return stream;
        }

        /// <summary>
        /// Builds one expected CSV line: date, time to the millisecond, uptime and temperature,
        /// each quoted, then parameter 7's carried-over "True". It ends with Environment.NewLine,
        /// like the parser's lines.
        /// </summary>
        internal static string Row(DateTime time, uint uptime, decimal temp)
        {
            return string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"True\"", time.ToString(), time.ToString("HH:mm:ss.fff"), uptime, temp) + Environment.NewLine;
        }

        [Fact]
        public void DataLogFileBecomesCsv()
        {
            // The single stream holds both good records, so the parse should succeed and give two
            // rows.
            var result = DataLogParser.Deserialize(new List<Stream> { LogFile(false) }, Descriptors);

            Assert.Equal(DataLogError.None, result.ErrorCode);
            // In the second row the time is the first record's 10:00:05 plus (3500 − 1000) ms,
            // giving 10:00:07.500. Its raw temperature of −50 is scaled by 2 places to −0.5, and
            // parameter 7 keeps the first record's value.
            Assert.Equal("Date [UTC],Time [UTC],Uptime [ms],Temp [C],7" + Environment.NewLine +
                Row(new DateTime(2024, 3, 15, 10, 0, 5), 1000, 12.34m) +
                Row(new DateTime(2024, 3, 15, 10, 0, 7, 500), 3500, -0.5m), result.ParsedResult);
        }

        /// <summary>
        /// Typed target for Deserialize&lt;Sample&gt;: each property is filled from the parameter
        /// id named in its DataLog attribute.
        /// </summary>
        public class Sample
        {
            [DataLog(ParamID = "5")]
            public decimal Temp { get; set; }

            [DataLog(ParamID = "9")]
            public decimal? Wind { get; set; }
        }

        [Fact]
        public void LaterStreamWithAnotherParameterIsParsed()
        {
            var second = new MemoryStream();
            // A second stream whose one record adds parameter 9, which the first stream never has.
            WriteRecord(second, new DataLogEntry { millisecond_offset = 5000, parameters = { new ParameterEntry { paramID = 5, s32_value = 100 }, new ParameterEntry { paramID = 7, bool_value = true }, new ParameterEntry { paramID = 9, u32_value = 42 } } });
            var streams = new List<Stream> { LogFile(false), second };

            var csv = DataLogParser.Deserialize(streams, Descriptors);
            Assert.Equal(DataLogError.None, csv.ErrorCode);
            // Parameter 9 adds a column after parameter 7's, so the last line ends with its
            // unscaled value 42.
            Assert.EndsWith(",\"True\",\"42\"" + Environment.NewLine, csv.ParsedResult);

            var typed = DataLogParser.Deserialize<Sample>(streams, Descriptors);
            // TResults[2] is the third record overall, the one from the second stream. Its raw 100
            // for parameter 5 is scaled by 2 places to 1. Parameter 9 has no descriptor and stays
            // 42.
            Assert.Equal((1m, 42m), (typed.TResults[2].Temp, typed.TResults[2].Wind.Value));
        }

        [Fact]
        public void CorruptRecordReportsCorruptDataAndKeepsEarlierRecords()
        {
            // The stream's first record is good and what follows it is bad.
            var result = DataLogParser.Deserialize(new List<Stream> { LogFile(true) }, Descriptors);

            // The failure shows both in the overall error code and in the first stream's own entry
            // of StreamResults.
            Assert.Equal(DataLogError.CorruptData, result.ErrorCode);
            Assert.Equal(DataLogError.CorruptData, result.StreamResults[0]);
            // Rows parsed before the bad record are still in the output, so the text ends with the
            // first record's row.
            Assert.EndsWith(Row(new DateTime(2024, 3, 15, 10, 0, 5), 1000, 12.34m), result.ParsedResult);
        }
    }
}
