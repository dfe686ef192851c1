/*
 * Checks how file-operation replies are parsed, first from a hand-built packet with no device
 * involved, then through FileService against the simulated TCP master. The packet builder writes a
 * success code, eight zero bytes and the raw entries, then fixes the length and CRC so the parser
 * accepts it. The device test formats the simulated storage, writes, lists, reads back and removes
 * a file, then fills the folder directly to force a listing that spans several replies.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenviRio.FileOperations;
using RenviRio.FileOperations.Common;
using RenviRio.Protocol;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// File operation replies read without a device.
    /// </summary>
    public class FileOperationsTests
    {
        /// <summary>
        /// Length and CRC are applied last because both cover everything appended before them;
        /// changing the order would give a packet with a stale length or checksum.
        /// </summary>
        private static Packet ListingReply(params byte[] entries)
        {
            var packet = new Packet(PacketType.FileOperationResponse);
            packet.InitializeHeader(0);
            packet.Append((byte)FileOperationResultCode.Success);
            packet.Append(new byte[8]);
            packet.Append(entries);
            packet.UpdateLength();
            PacketCrc.ApplyCrc(packet);
            return packet;
        }

        [Fact]
        public void EmptyListingIsAListing()
        {
            // A reply with no entries must parse to an empty listing and not fail.
            Assert.Empty(DirectoryListingParser.GetDirectoryListing(ListingReply()));

            // "a.txt", 300 bytes, 1 January 2025 12:00:00 (FAT date 0x5A21, time 0x6000).
            var entry = new byte[] { (byte)'a', (byte)'.', (byte)'t', (byte)'x', (byte)'t', 0, 0x2C, 0x01, 0, 0, 0x21, 0x5A, 0x00, 0x60 };
            var file = Assert.Single(DirectoryListingParser.GetDirectoryListing(ListingReply(entry)));
            Assert.Equal("a.txt", file.Name);
            Assert.Equal(300u, file.Size);
            Assert.Equal(new System.DateTime(2025, 1, 1, 12, 0, 0), file.Timestamp);
        }
    }

    /// <summary>
    /// The files of the simulated TCP master (controller index 0) through the program's FileService.
    /// </summary>
    [Collection(DeviceCollection.Name)]
    public class FileServiceDeviceTests
    {
        private const FileOperationsErrorCode Success = FileOperationsErrorCode.Success;

        private readonly DeviceFixture _fixture;

        public FileServiceDeviceTests(DeviceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ListWriteReadBackRemoveAndFormat()
        {
            Assert.True(_fixture.DevicesUp);
            // The simulator keeps this controller's files in a real folder, so writes can be
            // checked on disk and files can be placed there directly.
            var folder = _fixture.Simulator.Controllers.Single(c => c.SerialNumber == "SIM-TCP-0001").FilesFolder;
            var files = new FileService(_fixture.Indexer.GetDevice(0), DeviceFixture.LogProvider);
            var none = CancellationToken.None;

            // Formatting first makes the listing empty whatever earlier tests left behind.
            Assert.Equal(Success, (await files.FormatNandAsync(none)).LocalResult);
            var empty = await files.ListDirectoryAsync(none);
            Assert.Equal(Success, empty.LocalResult);
            Assert.Empty(empty.Listing);

            // Three write and three read chunks (1700 bytes each at most).
            var content = Enumerable.Range(0, 4000).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(Success, (await files.WriteFileAsync("data.bin", new MemoryStream(content), none)).LocalResult);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "data.bin")));
            var listed = Assert.Single((await files.ListDirectoryAsync(none)).Listing);
            Assert.Equal(("data.bin", 4000u), (listed.Name, listed.Size));
            var read = new MemoryStream();
            Assert.Equal(Success, (await files.ReadFileAsync("data.bin", read, listed.Size, none)).LocalResult);
            Assert.Equal(content, read.ToArray());

            // A missing file is a controller-side failure, so ControllerResult is checked here and
            // not LocalResult.
            Assert.Equal(FileOperationResultCode.FileNotFound, (await files.ReadFileAsync("missing.bin", new MemoryStream(), 10, none)).ControllerResult);
            Assert.Equal(Success, (await files.RemoveFileAsync("data.bin", none)).LocalResult);
            // Removing the same file a second time must report FileNotFound from the controller.
            Assert.Equal(FileOperationResultCode.FileNotFound, (await files.RemoveFileAsync("data.bin", none)).ControllerResult);

            // A listing longer than one reply comes in parts.
            for (int i = 0; i < 40; i++)
            {
                File.WriteAllText(Path.Combine(folder, $"log{i:D2}.txt"), "x");
            }
            var many = await files.ListDirectoryAsync(none);
            Assert.Equal(Success, many.LocalResult);
            // Forty entries must come back complete and in order from log00.txt to log39.txt,
            // showing the parts were joined in sequence.
            Assert.Equal(Enumerable.Range(0, 40).Select(i => $"log{i:D2}.txt"), many.Listing.Select(f => f.Name));
            Assert.Equal(Success, (await files.FormatNandAsync(none)).LocalResult);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
