using RenviRio.Communication;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.Parameters
{
    /// <summary>
    /// This object represents a device index map. An optional list of these maps may be provided in the Application configuration to create a custom device layout.
    /// 
    /// In the application selector, the devices will be presented on the screen based off of the index specified here.
    /// </summary>
    public class DeviceIndexMap
    {
        /// <summary>
        /// This is an enumeration that determines what the identifier string is for. Most of these are self explanitory.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceIdentifier IdentifierType;
        /// <summary>
        /// The controller index that is assigned to a device matching this map.
        /// </summary>
        public uint ControllerIndex { get; set; }
        /// <summary>
        /// This is the connection type that the device identifier is tested against.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceConnectionType ConnectionType { get; set; }
        /// <summary>
        /// The actual identifier string to be applied to the specified IdentifierType. For instance: a GMSL serial number
        /// </summary>
        public string IdentifierString { get; set; }
        /// <summary>
        /// A regex expression that will be applied to the IdentifierString to match to the DeviceInformation object.
        /// </summary>
        public string IdentifierRegex { get; set; }
    }
}
