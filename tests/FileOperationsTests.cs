using RenviRio.FileOperations;
using RenviRio.Protocol;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// File operation replies read without a device.
    /// </summary>
    public class FileOperationsTests
    {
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
            Assert.Empty(DirectoryListingParser.GetDirectoryListing(ListingReply()));

            // "a.txt", 300 bytes, 1 January 2025 12:00:00 (FAT date 0x5A21, time 0x6000).
            var entry = new byte[] { (byte)'a', (byte)'.', (byte)'t', (byte)'x', (byte)'t', 0, 0x2C, 0x01, 0, 0, 0x21, 0x5A, 0x00, 0x60 };
            var file = Assert.Single(DirectoryListingParser.GetDirectoryListing(ListingReply(entry)));
            Assert.Equal("a.txt", file.Name);
            Assert.Equal(300u, file.Size);
            Assert.Equal(new System.DateTime(2025, 1, 1, 12, 0, 0), file.Timestamp);
        }
    }
}
