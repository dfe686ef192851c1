/*
 * Immutable snapshot of a device's identity, versions, errors and hardware details. It is built
 * through the verbose constructor from JSON or from the protobuf model, or through the non-verbose
 * constructor from a few basic fields. GetHardwarePlatformString turns the platform enum into a
 * readable label. DoesNotMatchExistingDeviceInfo decides whether another snapshot differs from
 * this one, comparing every field or only the basic ones depending on how the other snapshot was
 * built.
 */
using ProtoBuf;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;

namespace RenviRio.Protocol
{    
    public class DeviceInfo
    {
        public bool IsVerbose { get; }
        public uint PartNumber { get; }
        public SoftwareVersion ApplicationSoftwareVersion { get; }
        public string BranchName { get; }
        public SoftwareVersion PfwSoftwareVersion { get; }
        public string PfwBranchName { get; }
        public string DeviceName { get; }
        /// <summary>
        /// Enum properties marked with StringEnumConverter are written to JSON as member names
        /// rather than numbers.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ErrorSource ActiveErrors { get; }
        [JsonConverter(typeof(StringEnumConverter))]
        public LastError LastErrorCode { get; }
        public string SerialNumber { get; }
        public SoftwareVersion BootloaderVersion { get; }
        [JsonConverter(typeof(StringEnumConverter))]
        public HardwarePlatForm HardwarePlatform { get; }
        [JsonConverter(typeof(StringEnumConverter))]
        public HardwareRevision HardwareRevision { get; }
        [JsonConverter(typeof(StringEnumConverter))]
        public HardwareAccssories HardwareAccessories { get; }
        public byte CommunicationModulesCount { get; }
        public SoftwareVersion CommunicationModule1Version { get; }
        public SoftwareVersion CommunicationModule2Version { get; }
        public SoftwareVersion CommunicationModule3Version { get; }
        public SoftwareVersion CommunicationModule4Version { get; }

        public string GetHardwarePlatformString()
        {
            // Reads the DescriptionAttribute on the enum member that the current value names. Each
            // step is null-conditional, so a value with no named member or no attribute leaves
            // retVal null.
            var retVal = (((DescriptionAttribute[])HardwarePlatform.GetType().GetMember(HardwarePlatform.ToString()).FirstOrDefault()?
                           .GetCustomAttributes(typeof(DescriptionAttribute), false))?.FirstOrDefault() as DescriptionAttribute)?.Description;
            if (retVal == null)
            {
                // The fallback is the enum name, or the number when the value has no named member.
                retVal = HardwarePlatform.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// Json.NET fills this constructor by matching parameter names to JSON property names, so
        /// the parameters are spelled like the properties.
        /// </summary>
        [JsonConstructor]
        public DeviceInfo(bool IsVerbose, uint PartNumber, SoftwareVersion ApplicationSoftwareVersion, string BranchName, SoftwareVersion PfwSoftwareVersion, string PfwBranchName, string DeviceName, ErrorSource ActiveErrors, LastError LastErrorCode, string SerialNumber, SoftwareVersion BootloaderVersion, HardwarePlatForm HardwarePlatform, HardwareRevision HardwareRevision, HardwareAccssories HardwareAccessories, byte CommunicationModulesCount, SoftwareVersion CommunicationModule1Version, SoftwareVersion CommunicationModule2Version, SoftwareVersion CommunicationModule3Version, SoftwareVersion CommunicationModule4Version)
        {
            this.IsVerbose = IsVerbose;
            this.PartNumber = PartNumber;
            this.ApplicationSoftwareVersion = ApplicationSoftwareVersion;
            this.BranchName = BranchName;
            this.PfwSoftwareVersion = PfwSoftwareVersion;
            this.PfwBranchName = PfwBranchName;
            this.DeviceName = DeviceName;
            this.ActiveErrors = ActiveErrors;
            this.LastErrorCode = LastErrorCode;
            this.SerialNumber = SerialNumber;
            this.BootloaderVersion = BootloaderVersion;
            this.HardwarePlatform = HardwarePlatform;
            this.HardwareRevision = HardwareRevision;
            this.HardwareAccessories = HardwareAccessories;
            this.CommunicationModulesCount = CommunicationModulesCount;
            this.CommunicationModule1Version = CommunicationModule1Version;
            this.CommunicationModule2Version = CommunicationModule2Version;
            this.CommunicationModule3Version = CommunicationModule3Version;
            this.CommunicationModule4Version = CommunicationModule4Version;
        }
        /// <summary>
        /// Non-Verbose constructor to fake verbose response
        /// </summary>
        public DeviceInfo(uint PartNumber, SoftwareVersion ApplicationSoftwareVersion, string DeviceName, string SerialNumber, HardwarePlatForm HardwarePlatform, HardwareRevision HardwareRevision)
        {
            // Fields this constructor does not set, such as the Pfw and bootloader versions, the
            // accessories and the module versions, keep their default values. The comparison below
            // ignores them when the snapshot passed in is non-verbose.
            this.IsVerbose = false;
            this.PartNumber = PartNumber;
            this.ApplicationSoftwareVersion = ApplicationSoftwareVersion;
            this.BranchName = "Not Available";
            this.PfwBranchName = "Not Available";
            this.DeviceName = DeviceName;
            this.ActiveErrors = ErrorSource.NoError;
            this.LastErrorCode = LastError.None;
            this.SerialNumber = SerialNumber;
            this.HardwarePlatform = HardwarePlatform;
            this.HardwareRevision = HardwareRevision;
            this.CommunicationModulesCount = 0;
        }

        public bool DoesNotMatchExistingDeviceInfo(DeviceInfo info) {
            // A missing snapshot always counts as different.
            if(info == null) {
                return true;
            }
            // The argument's IsVerbose picks the comparison, not this instance's, and IsVerbose
            // itself is never compared.
            if (info.IsVerbose) {
                // Any single differing field makes the result true. Strings compare by value, and
                // the version fields use SoftwareVersion's == operator.
                return (info.PartNumber != this.PartNumber
                    || !(info.ApplicationSoftwareVersion == this.ApplicationSoftwareVersion)
                    || info.BranchName != this.BranchName
                    || !(info.PfwSoftwareVersion == this.PfwSoftwareVersion)
                    || info.PfwBranchName != this.PfwBranchName
                    || info.DeviceName != this.DeviceName
                    || info.ActiveErrors != this.ActiveErrors
                    || info.LastErrorCode != this.LastErrorCode
                    || info.SerialNumber != this.SerialNumber
                    || !(info.BootloaderVersion == this.BootloaderVersion)
                    || info.HardwarePlatform != this.HardwarePlatform
                    || !(info.HardwareRevision == this.HardwareRevision)
                    || info.HardwareAccessories != this.HardwareAccessories
                    || info.CommunicationModulesCount != this.CommunicationModulesCount
                    || !(info.CommunicationModule1Version == this.CommunicationModule1Version)
                    || !(info.CommunicationModule2Version == this.CommunicationModule2Version)
                    || !(info.CommunicationModule3Version == this.CommunicationModule3Version)
                    || !(info.CommunicationModule4Version == this.CommunicationModule4Version));
            } else {
                // Compares only the fields the short constructor fills, and compares the
                // application version part by part through Major, Minor and Patch. Example: two
                // snapshots that match in part number, version 1.2.3, name, serial, platform and
                // revision return false even when their branch names differ.
                return (info.PartNumber != this.PartNumber
                    || info.ApplicationSoftwareVersion.Major != this.ApplicationSoftwareVersion.Major
                    || info.ApplicationSoftwareVersion.Minor != this.ApplicationSoftwareVersion.Minor
                    || info.ApplicationSoftwareVersion.Patch != this.ApplicationSoftwareVersion.Patch
                    || info.DeviceName != this.DeviceName
                    || info.SerialNumber != this.SerialNumber
                    || info.HardwarePlatform != this.HardwarePlatform
                    || !(info.HardwareRevision == this.HardwareRevision));
            }
        }
    }
}
