using RenviRio.Communication;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Root of one application's configuration, read from JSON. Properties the file leaves out keep
    /// the values set here. The poll rate stays 300 ms, the collections below stay empty rather
    /// than null, and Features and Colors keep all-null settings.
    /// </summary>
    public class ApplicationConfiguration
    {
        /// <summary>
        /// How often to request parameters from a device
        /// </summary>
        public int ParameterPollRateMs { get; set; } = 300;
        /// <summary>
        /// ExpectedTcpDevices, CumulusUpdateSettings, BluetoothFilter and SerialFilter are not
        /// created here. They stay null unless the file supplies them, so readers must check for
        /// null.
        /// </summary>
        public ApplicationConfiguration()
        {
            // Created with nothing set, so every feature and colour falls back to its default
            // until the file sets it.
            Features = new FeatureConfig();
            Colors = new ColorsConfig();
            // Starts empty rather than null, so Configs, Parameters and DeviceMaps can be
            // enumerated without a null check when the file omits them.
            Configs = new List<ApplicationParameterConfig>();
            Parameters = new List<Parameter>();
            // An empty map list means DeviceIndexer gives every connected device a default index,
            // counting up from 0 in list order.
            DeviceMaps = new List<DeviceIndexMap>();
        }
        /// <summary>
        /// The decimal value of the hex representation of the software part number expected for this configuration. 
        /// This is used to differentiate applications that use the same names for a file. 
        /// For instance two products with the same name may have like named configuration
        /// files 
        /// </summary>
        public uint SoftwarePartNumber { get; set; }
        /// <summary>
        /// Main window title setting
        /// </summary>
        public string WindowTitle { get; set; }
        /// <summary>
        /// Name of the configuration. This must be unique.
        ///
        /// This is the name that is presented to the user in the app selector.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// This is a relative path to the applications > Images folder of the app.
        /// The image here will show in the app selector icon to the left of the application name in the list
        ///
        /// This value is required.
        /// </summary>
        public string ImageName { get; set; }
        /// <summary>
        /// Free-form text; nothing shown here parses or compares it.
        /// </summary>
        public string Version { get; set; }
        public DateTime LastModified { get; set; }
        /// <summary>
        /// Specify the features that this application should expose.
        /// For instance the bulk update screen is exposed because Features.BulkUpdate = true
        /// 
        /// If any of these values are not set, then the defaults are used.
        /// </summary>
        public FeatureConfig Features { get; set; }
        /// <summary>
        /// These colors are used through the interface to create a nice looking app. If these colors are not set, the default colors are used.
        /// </summary>
        public ColorsConfig Colors { get; set; }
        /// <summary>
        /// This is the container that specifies the organization of the application.
        ///
        /// Each config consists of a breadcrumb and a page type and a list of parameters and a get type. The breadcrumb is a folder structure that plots out where you want the item to go.
        ///
        /// The system is dynamic in that you just need to put the desired folder and category you want something to go to in the selection for the ApplicationParameterConfig.Category,
        /// and the ApplicationParameterConfig.ParentCategory.
        ///
        /// If this category does not exist in the app, it will create a new root category. </summary>
        public List<ApplicationParameterConfig> Configs { get; set; }
        /// <summary>
        /// A list of all of the bytes and objects that may be retrieved from a device.
        /// </summary>
        public List<Parameter> Parameters { get; set; }
        /// <summary>
        /// This is a list of device mappings. This map is responsible for specifying location of devices in the app selector and how expected devices are mapped to the controller indexes.
        ///
        /// For instance, if we have two prox boards we may determine that one is on far forward and one if far aft, and depending on the configuration these devices can have different controller indexes.
        ///
        /// If not specified, a default list will be created.
        /// </summary>
        public List<DeviceIndexMap> DeviceMaps { get; set; }
        /// <summary>
        /// These TCP devices will appear in the network device selector. You can override the default ports in this list if required.
        ///
        /// If a port is not specified, then devices of that type will utilize the default ports described in RenviRio.Communication's TCPDeviceDescriberHelper port map.
        /// </summary>
        public List<TcpDeviceConnectionInfo> ExpectedTcpDevices { get; set; }
        /// <summary>
        /// This is a set of AWS settings that are used when the feature Features.CumulusUpdates is true.
        ///
        /// These are optional settings.
        /// </summary>
        public CumulusUpdateSettings CumulusUpdateSettings { get; set; }
        /// <summary>
        /// 
        /// This regular expression is applied to the Bluetooth Classic device address and then matched against the bluetooth-devices.json configuration at startup
        ///
        /// the first expression that matches the address, provides the render information for the device.
        /// </summary>
        public BluetoothClassicConnectionFilter BluetoothFilter { get; set; }
        /// <summary>
        /// 
        /// This regular expression is applied to the Serial port name and then matched against the serial-devices.json configuration at startup
        ///
        /// the first expression that matches the address, provides the render information for the device.
        /// </summary>
        public SerialConnectionFilter SerialFilter { get; set; }
        /// <summary>
        /// if true, disables the use of TCP devices
        /// </summary>
        public bool DisableTcp { get; set; }
        /// <summary>
        /// This stops the J1939 device recognition from being used in the application.
        /// </summary>
        public bool DisableJ1939 { get; set; }
    }
}
