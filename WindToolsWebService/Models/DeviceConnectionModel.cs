/*
 * Describes a connected device for the web API and builds that description from a live device
 * connection. Create reads identity, version and timing data from the connection's device
 * information and asks the device indexer for the controller index. It fills the verbose-only
 * fields solely when the device reports itself as verbose. GetDeviceConnectionGuid produces the
 * identifier string used both for a device's own Guid and, for a slave, for its master's Guid, so
 * the two can be compared directly. Enum properties carry string converters so JSON shows member
 * names rather than numbers.
 */
using RenviRio.Communication;
using RenviRio.Parameters;
using RenviRio.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;
using System.Text;

namespace WindToolsWebService.Models
{
    public class DeviceConnectionModel
    {
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public uint ControllerIndex { get; set; }

        /// <summary>
        /// StringEnumConverter makes Json.NET write this enum by member name and read it back from
        /// that name.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceConnectionType ConnectionType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public HardwareRevision HardwareRevision { get; set; }
        /// <summary>
        /// Nullable, so model binding leaves it null when a request omits the part number; Create
        /// copies the device's own value into it.
        /// </summary>
        public uint? SoftwarePartNumber { get; set; }
        public string SoftwareVersion { get; set; }
        public string HardwarePlatform { get; set; }
        public DateTime LastReceivedData { get; set; }
        public byte Address { get; set; }
        public string Guid { get; set; }
        public bool IsSlave { get; set; }
        public string MasterGuid { get; set; }
        public bool IsVerbose { get; set; }
        public string BranchName { get; set; }
        public string PfwSoftwareVersion { get; set; }
        public string PfwBranchName { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ErrorSource ActiveErrors { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public LastError LastErrorCode { get; set; }
        public string BootloaderVersion { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public HardwareAccssories HardwareAccessories { get; set; }
        public byte CommunicationModulesCount { get; set; }
        public string CommunicationModule1Version { get; set; }
        public string CommunicationModule2Version { get; set; }
        public string CommunicationModule3Version { get; set; }
        public string CommunicationModule4Version { get; set; }

        
        /// <summary>
        /// Fields outside the verbose block are filled for every device. When IsVerbose is false,
        /// the verbose-only strings stay null and the enums and module count keep their default
        /// values, so clients should check IsVerbose before reading them.
        /// </summary>
        public static DeviceConnectionModel Create(IDeviceConnection device, IDeviceIndexer deviceIndexer)
        {
            var model = new DeviceConnectionModel();
            model.DeviceName = device.DeviceInformation.DeviceName;
            model.SerialNumber = device.DeviceInformation.SerialNumber;
            // ControllerIndex comes from the indexer's numbering of this connection, not from
            // anything the device reports.
            model.ControllerIndex = deviceIndexer.GetIndex(device);
            model.ConnectionType = device.ConnectionType;
            model.HardwareRevision = device.DeviceInformation.HardwareRevision;
            model.SoftwarePartNumber = device.DeviceInformation.PartNumber;
            model.SoftwareVersion = device.DeviceInformation.ApplicationSoftwareVersion.ToString();
            model.HardwarePlatform = device.DeviceInformation.GetHardwarePlatformString();
            model.LastReceivedData = device.LastReceived;
            // Guid is not a generated GUID but the concatenated identity string from
            // GetDeviceConnectionGuid, so the same device with unchanged details always yields the
            // same value.
            model.Guid = GetDeviceConnectionGuid(device);
            model.IsSlave = device.IsSlave;
            if (device.IsSlave)
            {
                // A slave connection is cast to IDeviceSlaveConnection to reach its master. The
                // master's identifier is built the same way, so a client can pair a slave with its
                // master by matching MasterGuid against the master's Guid.
                model.MasterGuid = GetDeviceConnectionGuid(((IDeviceSlaveConnection)device).MasterConnection);
            }
            model.IsVerbose = device.DeviceInformation.IsVerbose;
            // IsVerbose is copied first and then tested, so the fields below are filled exactly
            // when the returned model says IsVerbose is true.
            if (model.IsVerbose)
            {
                model.BranchName = device.DeviceInformation.BranchName;
                model.PfwSoftwareVersion = device.DeviceInformation.PfwSoftwareVersion.ToString();
                model.PfwBranchName = device.DeviceInformation.PfwBranchName;
                model.ActiveErrors = device.DeviceInformation.ActiveErrors;
                model.LastErrorCode = device.DeviceInformation.LastErrorCode;
                model.BootloaderVersion = device.DeviceInformation.BootloaderVersion.ToString();

                model.HardwareAccessories = device.DeviceInformation.HardwareAccessories;
                model.CommunicationModulesCount = device.DeviceInformation.CommunicationModulesCount;
                model.CommunicationModule1Version = device.DeviceInformation.CommunicationModule1Version.ToString();
                model.CommunicationModule2Version = device.DeviceInformation.CommunicationModule2Version.ToString();
                model.CommunicationModule3Version = device.DeviceInformation.CommunicationModule3Version.ToString();
                model.CommunicationModule4Version = device.DeviceInformation.CommunicationModule4Version.ToString();
            }
            return model;
        }

        /// <summary>
        /// Builds the identifier by appending device name, serial number, connection type name,
        /// part number and application software version with no separators. For example, name "WT",
        /// serial "123", type name "T", part 5 and a version whose text is "1.2" give "WT123T51.2".
        /// Because every field takes part, a device whose part number or software version changes
        /// gets a different identifier.
        /// </summary>
        public static string GetDeviceConnectionGuid(IDeviceConnection device)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(device.DeviceInformation.DeviceName);
            sb.Append(device.DeviceInformation.SerialNumber);
            sb.Append(device.ConnectionType.ToString());
            sb.Append(device.DeviceInformation.PartNumber);
            sb.Append(device.DeviceInformation.ApplicationSoftwareVersion);
            return sb.ToString();
        }
    }
}
