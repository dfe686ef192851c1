/*
 * Protobuf-serializable record of a device's part numbers, software version, serial number, slave
 * address, name bytes, hardware revision and platform. The setters for the version, name and
 * platform also recompute a matching display string, which is stored as its own serialized member.
 * The availability helpers report which optional values are present.
 */
using ProtoBuf;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RenviRio.Protocol
{
    [ProtoContract]
    public class RenviRio
    {
        [ProtoMember(1)]
        public uint? HardwarePartNumber { get; set; }
        [ProtoMember(2)]
        public uint? SoftwarePartNumber { get; set; }

        private uint? _softwareVersion;
        [ProtoMember(3)]
        public uint? SoftwareVersion { 
            get => _softwareVersion;
            set
            {
                // Skips the work when the value is unchanged; null clears the display string to
                // empty.
                if(value == _softwareVersion)
                    return;
                _softwareVersion = value;
                SoftwareVersionString = _softwareVersion != null ? GetSoftwareVersionString(_softwareVersion.Value) : string.Empty;
            }
        }

        private string _serialNumber;
        [ProtoMember(4)]
        public string SerialNumber {
            get => _serialNumber;
            // Trims leading and trailing null characters and spaces, so a padded fixed-width
            // serial becomes plain text. Assigning null throws, because Trim is called on it.
            set => _serialNumber = value.Trim(new char[] { '\0', ' ' });
        }
        [ProtoMember(5)]
        public byte SlaveAddress { get; set; }

        private byte[] _deviceName;
        [ProtoMember(6)]
        public byte[] DeviceName {
            get => _deviceName;
            set
            {
                // This compares array references, so writing new bytes into the same array does
                // not refresh DeviceNameForDisplay.
                if (value == _deviceName)
                    return;
                _deviceName = value;
                DeviceNameForDisplay = _deviceName != null && _deviceName.Length > 0 ? GetDeviceNameForDisplay(_deviceName) : string.Empty;
            }
        }
        [ProtoMember(7)]
        public uint? HardwareRevision { get; set; }
        [ProtoMember(8)]
        public string SoftwareVersionString { get; set; }
        [ProtoMember(9)]
        public string DeviceNameForDisplay { get; set; }

        private uint? _hardwarePlatform;
        [ProtoMember(10)]
        public uint? HardwarePlatform
        {
            get => _hardwarePlatform;
            set
            {
                if (value == _hardwarePlatform)
                    return;
                _hardwarePlatform = value;
                HardwarePlatformString = _hardwarePlatform != null ? GetHardwarePlatformString(_hardwarePlatform.Value) : string.Empty;
            }
        }
        [ProtoMember(11)]
        public string HardwarePlatformString { get; set; }

        public bool IsHardwareRevisionAvailable() => HardwareRevision != null;

        public bool IsDeviceNameSet()
        {
            if (IsDeviceNameAvailable())
                return !DeviceName.All(b => b == 0xFF);
            return false;
        }

        public bool IsDeviceNameAvailable() => DeviceName != null;

        public bool IsHardwarePlatformAvailable() => HardwarePlatform != null;

        private static string GetDeviceNameForDisplay(byte[] nameBytes)
        {
            StringBuilder builder = new StringBuilder();
            if (nameBytes != null)
            {
                foreach (byte b in nameBytes)
                {
                    // Bytes above 0x7F become spaces. Example: {0x41, 0x42, 0xFF, 0x00} gives AB
                    // followed by a space and a null, and the trim leaves AB.
                    if (b <= 0x7F)
                        builder.Append((char)b);
                    else
                        builder.Append(' ');
                }
            }

            return builder.ToString().Trim(new char[] { '\0', ' '});
        }

        private static string GetSoftwareVersionString(uint version)
        {
            // BitConverter uses the machine's byte order. On little-endian machines the low 16
            // bits are the build, then comes minor, then major. Example: 0x0102000A gives Version
            // 1.2 Build 10.
            var bytes = BitConverter.GetBytes(version);
            var build = BitConverter.ToUInt16(bytes, 0);
            var minor = bytes[2];
            var major = bytes[3];
            return $"Version {major}.{minor} Build {build}";
        }
        
        private static string GetHardwarePlatformString(uint platform)
        {
            // An unnamed value gives an empty string. Otherwise a space goes before each capital
            // that follows a lowercase letter, so a name such as AbCd reads Ab Cd.
            return Regex.Replace(Enum.GetName(typeof(HardwarePlatformOption), platform) ?? "", "([a-z])([A-Z])", "$1 $2");
        }
    }
}
