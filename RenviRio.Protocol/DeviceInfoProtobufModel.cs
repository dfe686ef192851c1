/*
 * Mutable copy of DeviceInfo that protobuf-net can serialize. The constructor that takes a
 * DeviceInfo copies each of its 19 properties in, and GetDeviceInfo rebuilds an immutable
 * DeviceInfo through its verbose constructor. Enum members also carry StringEnumConverter, so JSON
 * output uses their names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ProtoBuf;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Marks the type for protobuf-net, which writes only the members tagged with ProtoMember.
    /// </summary>
    [ProtoContract]
    public class DeviceInfoProtobufModel
    {
        /// <summary>
        /// The numbers are the field tags on the wire. Stored data is read back by tag, so
        /// renumbering a member or reusing a tag misreads existing data.
        /// </summary>
        [ProtoMember(1)]
        public bool IsVerbose { get; set; }
        [ProtoMember(2)]
        public uint PartNumber { get; set; }
        [ProtoMember(3)]
        public SoftwareVersion ApplicationSoftwareVersion { get; set; }
        [ProtoMember(4)]
        public string BranchName { get; set; }
        [ProtoMember(5)]
        public SoftwareVersion PfwSoftwareVersion { get; set; }
        [ProtoMember(6)]
        public string PfwBranchName { get; set; }
        [ProtoMember(7)]
        public string DeviceName { get; set; }
        [ProtoMember(8)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ErrorSource ActiveErrors { get; set; }
        [ProtoMember(9)]
        [JsonConverter(typeof(StringEnumConverter))]
        public LastError LastErrorCode { get; set; }
        [ProtoMember(10)]
        public string SerialNumber { get; set; }
        [ProtoMember(11)]
        public SoftwareVersion BootloaderVersion { get; set; }
        /// <summary>
        /// In protobuf these enums travel as numbers, while Json.NET writes them as names through
        /// StringEnumConverter.
        /// </summary>
        [ProtoMember(12)]
        [JsonConverter(typeof(StringEnumConverter))]
        public HardwarePlatForm HardwarePlatform { get; set; }
        [ProtoMember(13)]
        [JsonConverter(typeof(StringEnumConverter))]
        public HardwareRevision HardwareRevision { get; set; }
        [ProtoMember(14)]
        [JsonConverter(typeof(StringEnumConverter))]
        public HardwareAccssories HardwareAccessories { get; set; }
        [ProtoMember(15)]
        public byte CommunicationModulesCount { get; set; }
        [ProtoMember(16)]
        public SoftwareVersion CommunicationModule1Version { get; set; }
        [ProtoMember(17)]
        public SoftwareVersion CommunicationModule2Version { get; set; }
        [ProtoMember(18)]
        public SoftwareVersion CommunicationModule3Version { get; set; }
        [ProtoMember(19)]
        public SoftwareVersion CommunicationModule4Version { get; set; }
        /// <summary>
        /// protobuf-net creates the object through this empty constructor and then sets each tagged
        /// property.
        /// </summary>
        public DeviceInfoProtobufModel()
        {
        }

        /// <summary>
        /// Copies by assignment, so a null info throws a NullReferenceException on the first read.
        /// </summary>
        public DeviceInfoProtobufModel(DeviceInfo info)
        {
            IsVerbose = info.IsVerbose;
            PartNumber = info.PartNumber;
            ApplicationSoftwareVersion = info.ApplicationSoftwareVersion;
            BranchName = info.BranchName;
            PfwSoftwareVersion = info.PfwSoftwareVersion;
            PfwBranchName = info.PfwBranchName;
            DeviceName = info.DeviceName;
            ActiveErrors = info.ActiveErrors;
            LastErrorCode = info.LastErrorCode;
            SerialNumber = info.SerialNumber;
            BootloaderVersion = info.BootloaderVersion;
            HardwarePlatform = info.HardwarePlatform;
            HardwareRevision = info.HardwareRevision;
            HardwareAccessories = info.HardwareAccessories;
            CommunicationModulesCount = info.CommunicationModulesCount;
            CommunicationModule1Version = info.CommunicationModule1Version;
            CommunicationModule2Version = info.CommunicationModule2Version;
            CommunicationModule3Version = info.CommunicationModule3Version;
            CommunicationModule4Version = info.CommunicationModule4Version;

        }

        /// <summary>
        /// Going through the verbose constructor keeps every stored field, including IsVerbose. A
        /// snapshot made by the non-verbose DeviceInfo constructor therefore comes back still
        /// non-verbose, with its unset fields at their defaults.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            return new DeviceInfo(IsVerbose, PartNumber, ApplicationSoftwareVersion, BranchName, PfwSoftwareVersion, PfwBranchName, DeviceName, ActiveErrors, LastErrorCode, SerialNumber, BootloaderVersion, HardwarePlatform, HardwareRevision, HardwareAccessories, CommunicationModulesCount, CommunicationModule1Version, CommunicationModule2Version, CommunicationModule3Version, CommunicationModule4Version);
            
        }
          
    }
}
