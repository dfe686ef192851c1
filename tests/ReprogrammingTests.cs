/*
 * Checks the HEX file reader on its own and then a full reprogramming run against a simulated
 * slave device. The reader is used in two passes: GetProgrammingFileLength sizes the image, and
 * GetProgrammingFileData fills a buffer of that size and reports the base address. The device test
 * runs one Reprogrammer through a refused start, a successful run after one injected NAK, refused
 * restarts, and a cancel made while a status handler holds the run.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenviRio.Reprogramming;
using RenviRio.Reprogramming.HexClasses;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The HEX image passes the reprogrammer makes (through the LibGIS.Net stand-in).
    /// </summary>
    public class ReprogrammingTests
    {
        // Base 0x08000000, 16 bytes at 0x0000 and 4 bytes at 0x0010, a blank line, then EOF.
        internal const string Image =
            ":020000040800F2\n" +
            ":10000000000102030405060708090A0B0C0D0E0F78\n" +
            "\n" +
            ":0400100010111213A6\n" +
            ":00000001FF\n";

        /// <summary>
        /// Each processor call reads its stream to the end, so every call gets a fresh reader over
        /// the ASCII bytes of the text.
        /// </summary>
        private static StreamReader Reader(string text)
        {
            return new StreamReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text)));
        }

        [Fact]
        public void HexImageLandsAtItsAddresses()
        {
            // The largest record holds 0x10 bytes, so the record size is 16, and the data length
            // is 16 + 4 = 20.
            Assert.True(HexFileProcessor.GetProgrammingFileLength(Reader(Image), out uint maxRecordSize, out uint dataLength));
            Assert.Equal(16u, maxRecordSize);
            Assert.Equal(20u, dataLength);

            // The type 04 record supplies the upper 16 bits, 0x0800, so the base is 0x0800 << 16 =
            // 0x08000000. The 4-byte record at offset 0x0010 directly follows the first 16 bytes,
            // so no gap appears in the buffer.
            Assert.True(HexFileProcessor.GetProgrammingFileData(Reader(Image), out uint baseAddress, dataLength, out byte[] data));
            Assert.Equal(0x08000000u, baseAddress);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 0x10, 0x11, 0x12, 0x13 }, data);
        }

        /// <summary>
        /// The first case matches the image's data record except for its checksum, 79 instead of
        /// 78. The second case has valid records but ends without the type 01 record.
        /// </summary>
        [Theory]
        [InlineData(":10000000000102030405060708090A0B0C0D0E0F79\n:00000001FF\n")] // bad checksum
        [InlineData(":020000040800F2\n:0400100010111213A6\n")] // no EOF record
        public void BrokenHexFileFails(string text)
        {
            Assert.False(HexFileProcessor.GetProgrammingFileLength(Reader(text), out _, out _));
            // The length argument does not matter here, because both inputs fail during parsing.
            Assert.False(HexFileProcessor.GetProgrammingFileData(Reader(text), out _, 32, out _));
        }
    }

    /// <summary>
    /// Reprogramming the simulated RS-485 slave (Merlin, platform 3) behind its TCP master, through the Reprogrammer as
    /// 016 WorkerFactory builds it.
    /// </summary>
    [Collection(DeviceCollection.Name)]
    public class ReprogrammingDeviceTests
    {
        private readonly DeviceFixture _fixture;

        public ReprogrammingDeviceTests(DeviceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task HexImageLandsAtItsAddressesAfterANakAndAWrongPlatformUnreadableFileOrCancelFailsTheRun()
        {
            Assert.True(_fixture.DevicesUp);
            var device = _fixture.Indexer.GetDevice(1);
            var controller = _fixture.Simulator.Controllers.Single(c => c.SerialNumber == "SIM-485-0001");
            var reprogrammer = new Reprogrammer(DeviceFixture.LogProvider, 5000, 5000, 10000, 5000);
            var image = Encoding.ASCII.GetBytes(ReprogrammingTests.Image);

            // Starting with a file named for platform 1 is refused before the run begins, so the
            // state never leaves NotStarted.
            Assert.False(await reprogrammer.StartReprogramAsync(device, "p1app.hex", image));
            Assert.Equal(ReprogramState.NotStarted, reprogrammer.GetState());

            controller.ProgramDataNaks = 1;
            Assert.True(await reprogrammer.StartReprogramAsync(device, "p3app.hex", image));

            Assert.Equal(ReprogramState.Succeeded, reprogrammer.GetState());
            // The NAK counter is back to zero, which shows that the rejected data block was sent
            // again and accepted.
            Assert.Equal(0, controller.ProgramDataNaks);
            // Reading one byte past the 20 programmed bytes returns 0xFF, so nothing was written
            // beyond the image.
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 0x10, 0x11, 0x12, 0x13, 0xFF },
                controller.ReadProgram(0x08000000, 21));

            // After the run a cancel is refused, and files that cannot be programmed leave the image in place.
            Assert.False(reprogrammer.CancelReprogram());
            // This file is only an end record, and its checksum is FE where FF is valid.
            Assert.False(await reprogrammer.StartReprogramAsync(device, "p3app.hex", Encoding.ASCII.GetBytes(":00000001FE\n")));
            // This call differs from the successful run only in the extension's case.
            Assert.False(await reprogrammer.StartReprogramAsync(device, "p3app.HEX", image));
            // After the refused runs, the first bytes from the earlier run are unchanged.
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, controller.ReadProgram(0x08000000, 4));

            // Cancelled while the run is held in its disconnect step.
            var release = new ManualResetEventSlim();
            // The handler blocks the run's own thread while it is in the Disconnecting state, for
            // at most 5 seconds.
            reprogrammer.ReprogramStatusUpdate += (sender, e) =>
            {
                if (e.CurrentState == ReprogramState.Disconnecting)
                {
                    release.Wait(5000);
                }
            };
            var run = reprogrammer.StartReprogramAsync(device, "p3app.hex", image);
            Assert.True(DeviceFixture.WaitUntil(() => reprogrammer.GetState() == ReprogramState.Disconnecting, 5000));
            // The cancel has to come before the release. If the run were released first, it could
            // finish on its own and report success.
            Assert.True(await reprogrammer.CancelReprogramAsync());
            release.Set();
            // Once released, the run sees the cancel, returns false and ends in Failed.
            Assert.False(await run);
            Assert.Equal(ReprogramState.Failed, reprogrammer.GetState());
        }
    }
}
