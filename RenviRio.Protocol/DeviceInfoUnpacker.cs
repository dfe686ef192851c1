/*
 * Reads device information fields from the payload of a DeviceInfoResponse packet at fixed byte
 * offsets. The payload comes in three sizes: at least 40 bytes hold part number, software version
 * and serial number; at least 60 bytes add a hardware revision and device name; at least 64 bytes
 * add a platform id. The single-field getters read straight from the packet's own buffer through
 * the segment that GetPayload returns. GetDeviceInfo copies the payload once and builds a whole
 * DeviceInfo record. Fields that need a longer payload yield null, or a fallback value, when
 * PayloadSize is below the matching length.
 */
using System;
using System.Text;
using Common.Tools;

namespace RenviRio.Protocol
{
    public class DeviceInfoUnpacker
    {
        /// <summary>
        /// Offsets count from the first payload byte, which sits right after the 6-byte header.
        /// Each 4-byte number is read with BitConverter, so it uses the machine's byte order.
        /// </summary>
        public const int SoftwarePartNumberOffset = 0;
        public const int SoftwareVersionOffset = 4;
        public const int SerialNumberOffset = 8;
        public const int SerialNumberLength = 32;
        public const int HardwareRevisionOffset = 40;
        public const int HardwareRevisionLength = 4;
        /// <summary>
        /// These lengths are the end points of the fields, used as minimum PayloadSize thresholds:
        /// 40 = 8 + 32 is the end of the serial number, 60 = 44 + 16 is the end of the device name,
        /// and 64 = 60 + 4 is the end of the platform id.
        /// </summary>
        public const int RevisionALength = 40;
        public const int DeviceNameOffset = 44;
        public const int DeviceNameLength = 16;
        public const int RevisionBLength = 60;
        public const int PlatformIdLength = 4;
        public const int PlatformIdOffset = 60;
        public const int RevisionCLength = 64;

        public static UInt32 GetSoftwarePartNumber(Packet packet)
        {
            ConfirmPacketType(packet);
            ArraySegment<byte> payload = packet.GetPayload();
            // payload.Offset is the payload start inside the full packet buffer. The part number
            // therefore comes from the first four payload bytes at offset 0.
            return BitConverter.ToUInt32(payload.Array, payload.Offset);
        }

        public static UInt32 GetSoftwareVersion(Packet packet)
        {
            ConfirmPacketType(packet);
            ArraySegment<byte> payload = packet.GetPayload();
            return BitConverter.ToUInt32(payload.Array, payload.Offset + SoftwareVersionOffset);
        }

        public static String GetSerialNumber(Packet packet)
        {
            ConfirmPacketType(packet);
            ArraySegment<byte> payload = packet.GetPayload();
            // The 32 serial bytes are decoded as UTF-8, and NUL padding and spaces are trimmed
            // from both ends. For example, "AB12" followed by 28 zero bytes becomes "AB12".
            return Encoding.UTF8.GetString(payload.Array, payload.Offset + SerialNumberOffset, SerialNumberLength).Trim(new[] { '\0', ' ' });
        }

        public static UInt32? GetHardwareRevision(Packet packet)
        {
            // Below 60 payload bytes the result is null. Otherwise all four bytes at offset 40
            // form the value.
            if (packet.PayloadSize >= RevisionBLength)
            {
                ArraySegment<byte> payload = packet.GetPayload();
                return BitConverter.ToUInt32(payload.Array, payload.Offset + HardwareRevisionOffset);
            }

            return null;
        }

        public static UInt32? GetPlatformId(Packet packet)
        {
            // Below 64 payload bytes the result is null. Any exception from the read also becomes
            // null.
            if (packet.PayloadSize >= RevisionCLength)
            {
                ArraySegment<byte> payload = packet.GetPayload();
                UInt32? returnValue;
                try
                {
                    returnValue = BitConverter.ToUInt32(payload.Array, payload.Offset + PlatformIdOffset);
                }
                catch
                {
                    returnValue = null;
                }

                return returnValue;
            }
            return null;
        }

        public static byte[] GetDeviceName(Packet packet)
        {
            if (packet.PayloadSize >= RevisionBLength)
            {
                ArraySegment<byte> payload = packet.GetPayload();
                // The 16 raw name bytes are copied into a new array, so the caller's array does
                // not share the packet buffer. Below 60 payload bytes the result is null.
                byte[] returnValue = new byte[DeviceNameLength];
                Array.Copy(payload.Array, payload.Offset + DeviceNameOffset, returnValue, 0, DeviceNameLength);
                return returnValue;
            }

            return null;
        }

        private static void ConfirmPacketType(Packet packet)
        {
            // Both checks throw before any buffer read, so the getters that call this never decode
            // a packet of the wrong type.
            if (packet == null)
                throw new ArgumentNullException("packet");

            if (packet.Type != PacketType.DeviceInfoResponse)
                throw new ArgumentException("Unexpected packet type found in the validation");
        }


        /// <summary>
        /// Builds the full record. Unlike ConfirmPacketType, this never checks for a null packet.
        /// Name, platform and hardware revision fall back to an empty string, 0 and A on older
        /// payloads.
        /// </summary>
        public static DeviceInfo GetDeviceInfo(Packet packet)
        {
            if (packet.Type != PacketType.DeviceInfoResponse)
                    throw new ArgumentException(String.Format("Unexpected packet type found in the validation {0}", packet.Type));

            // The copied array starts at index 0, so the offset constants are used directly,
            // without adding payload.Offset.
            var payloadBytes = packet.GetAllPayloadBytes();
            // Only the single byte at offset 40 feeds HardwareRevision, while GetHardwareRevision
            // reads four bytes there. The platform id is cast from all four bytes at offset 60.
            return new DeviceInfo
            (
                BitConverter.ToUInt32(payloadBytes, SoftwarePartNumberOffset),
                ConvertToSoftwareVersion( BitConverter.ToUInt32(payloadBytes, SoftwareVersionOffset)),
                packet.PayloadSize >= RevisionBLength ? StringFromBytes.GetString(payloadBytes, DeviceNameOffset, DeviceNameLength) : "",
                StringFromBytes.GetString(payloadBytes, SerialNumberOffset, SerialNumberLength),
                (HardwarePlatForm) (packet.PayloadSize >= RevisionCLength ? BitConverter.ToUInt32(payloadBytes, PlatformIdOffset) : 0),
                (HardwareRevision) (packet.PayloadSize >= RevisionBLength ? payloadBytes[HardwareRevisionOffset] : 0)
            );
        }

        private static SoftwareVersion ConvertToSoftwareVersion(uint version)
        {
            // The 32-bit value is split in BitConverter byte order: the low two bytes are the
            // patch, byte 2 is the minor and byte 3 is the major, and Build is always 0. On a
            // little-endian machine, 0x0102000A gives major 1, minor 2 and patch 10.
            byte[] versionBytes = BitConverter.GetBytes(version);

            ushort patch = BitConverter.ToUInt16(versionBytes, 0);
            var minor = versionBytes[2];
            var major = versionBytes[3];

            return new SoftwareVersion
            {
                Major = major,
                Minor = minor,
                Patch = patch,
                Build = 0

            };
        }
    }
}
