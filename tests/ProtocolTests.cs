/*
 * Tests the protocol layer with no network. The covered parts are a CRC-32 check value, packets
 * built and then received byte by byte, parameter read replies, device-info payloads read at fixed
 * offsets, and numeric and boolean parameter values. Build is the sending path: header, payload,
 * length and then CRC, so the length and CRC are set only once the payload is in place. Receive
 * feeds bytes one at a time and returns null as soon as ValidateAndReset refuses the partial
 * packet.
 */
using System;
using System.Text;
using RenviRio.Protocol;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// Packet framing, CRC, device information layouts and parameter values.
    /// </summary>
    public class ProtocolTests
    {
        private static Packet Build(PacketType type, byte[] payload)
        {
            var packet = new Packet(type);
            packet.InitializeHeader();
            packet.Append(payload);
            packet.UpdateLength();
            PacketCrc.ApplyCrc(packet);
            return packet;
        }

        private static ReceivedPacket Receive(byte[] bytes)
        {
            var received = new ReceivedPacket();
            foreach (var b in bytes)
            {
                received.Packet.Append(b);
                // A refusal ends the feed at once and returns null rather than a partial packet;
                // callers use null to mean "rejected while receiving".
                if (!received.Packet.ValidateAndReset())
                {
                    return null;
                }
            }
            return received;
        }

        [Fact]
        public void Crc32IsTheStandardReflectedCrcWithoutFinalInversion()
        {
            var data = Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the published check value of standard CRC-32 for "123456789". Starting
            // from 0xFFFFFFFF without the final inversion therefore gives that value XOR
            // 0xFFFFFFFF.
            Assert.Equal(0xCBF43926u ^ 0xFFFFFFFFu, Crc32.calculate_crc32(0xFFFFFFFF, ref data, 0, data.Length));
        }

        [Fact]
        public void FormattedPacketPassesCrcAndParsesBack()
        {
            var formatter = new ParameterReadFormatter();
            formatter.CreatePacket(0);
            // The 2 passed to Initialize comes back as the received packet's SourceAddress.
            formatter.Initialize(2);
            formatter.Add((ushort)0x1234);
            formatter.CompletePacket();

            var received = Receive(formatter.Packet.GetAllPacketBytes());
            Assert.True(received.Packet.IsComplete);
            Assert.True(received.Packet.VerifyPacketCrc());
            Assert.Equal(PacketType.ReadParameter, received.Packet.Type);
            Assert.Equal(2, received.Packet.SourceAddress);
            // The ushort 0x1234 is written little-endian, as 0x34 and then 0x12.
            Assert.Equal(new byte[] { 0x34, 0x12 }, received.Packet.GetAllPayloadBytes());

            var reply = Build(PacketType.ReadParameterResult, new byte[] { 0x34, 0x12, 0, 2, 0xAA, 0xBB, 0x35, 0x12, 2, 0 });
            int stopped = -1;
            // GetParameterResults returns the fragments it reads and, through stopped, the offset
            // where it ended. Here that is 10, the full payload length.
            var fragments = ParameterReadParser.GetParameterResults(reply, ref stopped);
            Assert.Equal(2, fragments.Count);
            Assert.Equal(0x1234, (int)fragments[0].ParameterId);
            Assert.Equal(2, (int)fragments[1].ResultCode);
            Assert.Equal(10, stopped);
        }

        [Fact]
        public void BadCrcAndOversizedLengthAreRefused()
        {
            var bytes = Build(PacketType.DebugMessage, new byte[] { 1, 2, 3 }).GetAllPacketBytes();
            // Flipping every bit of one byte after the packet is built is enough to make the CRC
            // check fail.
            bytes[7] ^= 0xFF;
            Assert.False(Receive(bytes).Packet.VerifyPacketCrc());

            var header = new byte[] { 0x43, 0x50, 0x25, 0, 0x01, 0x08 };
            Assert.Null(Receive(header));
            // Only byte 4 changes, because byte 5 is already 0x08. With 0x01 the partial header is
            // refused as it arrives, and with 0x00 it is accepted, so the length check runs before
            // the packet is complete.
            header[5] = 0x08;
            header[4] = 0x00;
            Assert.NotNull(Receive(header));
        }

        [Fact]
        public void DeviceInfoIsReadAtTheProtocolOffsets()
        {
            var payload = new byte[64];
            BitConverter.GetBytes(123456u).CopyTo(payload, 0);
            // 0x0102000A reads as version 1.2.10: the top byte 0x01 is the major, the next byte
            // 0x02 the minor, and the low 16 bits 0x000A the patch.
            BitConverter.GetBytes(0x0102000Au).CopyTo(payload, 4);
            Encoding.UTF8.GetBytes("SN-1").CopyTo(payload, 8);
            // Byte 40 set to 2 comes out as HardwareRevision.C.
            payload[40] = 2;
            Encoding.UTF8.GetBytes("Tower").CopyTo(payload, 44);
            BitConverter.GetBytes((uint)HardwarePlatForm.Oriole).CopyTo(payload, 60);

            var info = DeviceInfoUnpacker.GetDeviceInfo(Build(PacketType.DeviceInfoResponse, payload));
            Assert.Equal(123456u, info.PartNumber);
            Assert.Equal("1.2.10", $"{info.ApplicationSoftwareVersion.Major}.{info.ApplicationSoftwareVersion.Minor}.{info.ApplicationSoftwareVersion.Patch}");
            Assert.Equal("SN-1", info.SerialNumber);
            Assert.Equal("Tower", info.DeviceName);
            Assert.Equal(HardwarePlatForm.Oriole, info.HardwarePlatform);
            Assert.Equal(HardwareRevision.C, info.HardwareRevision);

            // The verbose payload must be at least 157 bytes; 156 bytes throws ArgumentException
            // at the end of this test.
            var verbose = new byte[157];
            BitConverter.GetBytes(77u).CopyTo(verbose, 0);
            // The major version is a ushort at offset 10 of the verbose layout.
            BitConverter.GetBytes((ushort)3).CopyTo(verbose, 4 + 6);
            Encoding.UTF8.GetBytes("Nacelle").CopyTo(verbose, 52);
            Encoding.UTF8.GetBytes("SN-9").CopyTo(verbose, 76);
            BitConverter.GetBytes((uint)HardwarePlatForm.Falcon).CopyTo(verbose, 116);
            verbose[124] = 2;
            var verboseInfo = DeviceInfoVerboseParser.GetDeviceInfo(Build(PacketType.DeviceInfoVerboseResponse, verbose));
            Assert.True(verboseInfo.IsVerbose);
            Assert.Equal(77u, verboseInfo.PartNumber);
            Assert.Equal(3, (int)verboseInfo.ApplicationSoftwareVersion.Major);
            Assert.Equal("Nacelle", verboseInfo.DeviceName);
            Assert.Equal("SN-9", verboseInfo.SerialNumber);
            Assert.Equal(HardwarePlatForm.Falcon, verboseInfo.HardwarePlatform);
            Assert.Equal(2, verboseInfo.CommunicationModulesCount);
            Assert.Throws<ArgumentException>(() => DeviceInfoVerboseParser.GetDeviceInfo(Build(PacketType.DeviceInfoVerboseResponse, new byte[156])));
        }

        [Fact]
        public void RevisionAPayloadAndUnknownPlatformStillGiveARecord()
        {
            // An all-zero payload of RevisionALength bytes is still unpacked, as revision A with
            // an empty device name.
            var info = DeviceInfoUnpacker.GetDeviceInfo(Build(PacketType.DeviceInfoResponse, new byte[DeviceInfoUnpacker.RevisionALength]));
            Assert.Equal((HardwareRevision.A, ""), (info.HardwareRevision, info.DeviceName));

            var payload = new byte[DeviceInfoUnpacker.RevisionCLength];
            BitConverter.GetBytes(200u).CopyTo(payload, DeviceInfoUnpacker.PlatformIdOffset);
            // A platform id with no known platform is shown as its number, here "200".
            Assert.Equal("200", DeviceInfoUnpacker.GetDeviceInfo(Build(PacketType.DeviceInfoResponse, payload)).GetHardwarePlatformString());
        }

        [Fact]
        public void NumericParameterShowsScaledTextTakesRefilledBufferAndSurvivesOverflow()
        {
            // Scale 2 means two decimals, so the raw value 1234 is shown as "12.34".
            var descriptor = new NumericParameterDescriptor(ParameterType.Unsigned16Bit, 1, "Speed", false, 2) { Scale = 2 };
            var parameter = (NumericParameter)descriptor.CreateStoreInstance();
            var buffer = BitConverter.GetBytes((ushort)1234);
            parameter.Update(buffer);
            Assert.Equal("12.34", parameter.GetValueString());

            // The same receive buffer, refilled with the next value.
            BitConverter.GetBytes((ushort)99).CopyTo(buffer, 0);
            // The same array, refilled with 99, is passed again, and the value follows the new
            // contents rather than the earlier reading.
            parameter.Update(buffer);
            Assert.Equal(99ul, parameter.Value);

            // At two decimals, 1000 would be the raw value 100000, beyond the 65535 of 16 bits.
            // SetValue throws, and the stored raw value stays 99.
            Assert.Throws<OverflowException>(() => parameter.SetValue(1000m));
            Assert.Equal(99ul, parameter.Value);
        }

        [Theory]
        [InlineData(ParameterType.Signed16Bit, 2)]
        [InlineData(ParameterType.Signed64Bit, 8)]
        public void NegativeValueOfSignedParameterIsInRange(ParameterType type, int size)
        {
            var descriptor = new NumericParameterDescriptor(type, 1, "Offset", true, size);
            var parameter = (NumericParameter)descriptor.CreateStoreInstance();
            parameter.SetValue(-5m);

            // For both a 2-byte and an 8-byte signed type, -5 is within range; Validate returns
            // null when it finds nothing wrong.
            Assert.Null(descriptor.Validate(parameter));
        }

        [Fact]
        public void BooleanParameterTakesBackItsOwnBytes()
        {
            var parameter = new BooleanParameter(new BooleanParameterDescriptor(1, "Brake")) { Value = true };
            var bytes = parameter.GetBytes();
            parameter.Value = false;

            // The bytes from GetBytes are fed back through SetValue, so the encoding and decoding
            // of a bool must agree.
            parameter.SetValue(bytes);

            Assert.True((bool)parameter.Value);
        }
    }
}
