/*
 * Decodes a DeviceInfoVerboseResponse packet into a DeviceInfo record with the verbose flag set.
 * It first checks the packet type, then requires a payload of exactly 157 bytes, then reads fixed
 * offsets from a copied payload array. Each version field is an 8-byte slice passed to
 * SoftwareVersion.CreatefromBytes together with a branch string. Text fields go through
 * StringFromBytes.GetString.
 */
using System;
using Common.Tools;

namespace RenviRio.Protocol
{
    /// <summary>
    ///     Parses the <see cref="Packet" /> DeviceInfoVerbose.
    ///
    /// </summary>
    /// <remarks>
    ///     This class cannot be inherited.
    /// </remarks>
    public static class DeviceInfoVerboseParser
    {
        /// <summary>
        /// Branch names and the device name are 16 bytes each, the serial number is 32 bytes, and
        /// each version is 8 bytes. The last communication module version ends at 149 + 8 = 157,
        /// which equals PayLoadSize.
        /// </summary>
        public const int PartNumberOffset = 0;
        public const int ApplicationSoftwareVersionOffset = 4;
        public const int BranchNameOffset = 12;
        public const int PfwSoftwareVersionOffset = 28;
        public const int PfwBranchNameOffset = 36;
        public const int DeviceNameOffset = 52;
        public const int ActiveErrorsOffset = 68;
        public const int LastErrorCodeOffset = 72;
        public const int SerialNumberOffset = 76;
        public const int BootloaderVersionOffset = 108;
        public const int HardwarePlatformOffset = 116;
        public const int HardwareRevisionOffset = 120;
        public const int HardwareAccessoriesOffset = 121;
        public const int CommunicationModulesCountOffset = 124;
        public const int CommunicationModule1VersionOffset = 125;
        public const int CommunicationModule2VersionOffset = 133;
        public const int CommunicationModule3VersionOffset = 141;
        public const int CommunicationModule4VersionOffset = 149;
        public const uint PayLoadSize = 157;

        public static DeviceInfo GetDeviceInfo(Packet packet)
        {
            if (packet.Type != PacketType.DeviceInfoVerboseResponse)
            {
                throw new ArgumentException(string.Format("Unexpected packet type found in the validation {0}", packet.Type));
            }
            

            var payloadBytes = packet.GetAllPayloadBytes();
            // The size must match exactly. Shorter and longer payloads both throw instead of being
            // read in part, so any change to the layout must also change PayLoadSize.
            if (payloadBytes.Length != PayLoadSize)
            {
                throw new ArgumentException(string.Format("Pay Load Size should be {0} but got {1} ", PayLoadSize, payloadBytes.Length));
            }
            
            // Each branch name is read twice: once attached to its version and once as its own
            // field. The bootloader version gets a null branch and the module versions get an
            // empty one. The hardware revision is the single byte at 120. Accessories are three
            // bytes at 121 to 123, joined low byte first, so bytes 01 02 03 give 0x030201. All
            // four module versions are read whatever the count byte at 124 says.
            return new DeviceInfo
            (
                true, //FlagVerboseInformation
                BitConverter.ToUInt32(payloadBytes, PartNumberOffset),
                SoftwareVersion.CreatefromBytes(payloadBytes.Slice(ApplicationSoftwareVersionOffset, 8),
                    StringFromBytes.GetString(payloadBytes, BranchNameOffset, 16)),
                StringFromBytes.GetString(payloadBytes, BranchNameOffset, 16),
                SoftwareVersion.CreatefromBytes(payloadBytes.Slice(PfwSoftwareVersionOffset, 8),
                    StringFromBytes.GetString(payloadBytes, PfwBranchNameOffset, 16)),
                StringFromBytes.GetString(payloadBytes, PfwBranchNameOffset, 16),
                StringFromBytes.GetString(payloadBytes, DeviceNameOffset, 16),
                (ErrorSource) BitConverter.ToUInt32(payloadBytes, ActiveErrorsOffset),
                (LastError) BitConverter.ToUInt32(payloadBytes, LastErrorCodeOffset),
                StringFromBytes.GetString(payloadBytes, SerialNumberOffset, 32),
                SoftwareVersion.CreatefromBytes(payloadBytes.Slice(BootloaderVersionOffset, 8), null),
                (HardwarePlatForm) BitConverter.ToUInt32(payloadBytes, HardwarePlatformOffset),
                (HardwareRevision) payloadBytes[HardwareRevisionOffset],
                (HardwareAccssories) (payloadBytes[HardwareAccessoriesOffset + 2] << 16 | payloadBytes[HardwareAccessoriesOffset + 1] << 8 | payloadBytes[HardwareAccessoriesOffset]),
                payloadBytes[CommunicationModulesCountOffset],
                SoftwareVersion.CreatefromBytes(payloadBytes.Slice(CommunicationModule1VersionOffset, 8), string.Empty),
                SoftwareVersion.CreatefromBytes(payloadBytes.Slice(CommunicationModule2VersionOffset, 8), string.Empty),
                SoftwareVersion.CreatefromBytes(payloadBytes.Slice(CommunicationModule3VersionOffset, 8), string.Empty),
                SoftwareVersion.CreatefromBytes(payloadBytes.Slice(CommunicationModule4VersionOffset, 8), string.Empty)

            );
        }
    }
}
