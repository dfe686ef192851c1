namespace WindToolsService.Common
{
    /// <summary>
    /// The possible exceptions for retrieving an AppConfig file 
    /// </summary>
    public enum AppConfigResultCode
    {
        /// <summary>
        /// The AppConfig was loaded correctly
        /// </summary>
        Success,

        /// <summary>
        /// The AppConfig has produced an error while being deserialized via Newtonsoft
        /// </summary>
        AppConfigJsonDeserializationError,

        /// <summary>
        /// The AppConfig could not be found when using GetAppConfig
        /// </summary>
        AppConfigFileNotFound,

        /// <summary>
        /// The root ParameterPage Config was not found by ValidateConfig
        /// </summary>
        AppConfigValidationRootParameterConfigNotFound,

        /// <summary>
        /// The root LiveDataPage Config was not found by ValidateConfig
        /// </summary>
        AppConfigValidationRootLiveDataConfigNotFound,

        /// <summary>
        /// An invalid ParentCatergory was found by ValidateConfig
        /// </summary>
        AppConfigValidationParentConfigNotFound,

        /// <summary>
        /// A duplicate parameter id was found by ValidateConfig
        /// </summary>
        AppConfigValidationDuplicateParameter,

        /// <summary>
        /// A user defined array with an incorrect byte index or no or item was found ny ValidateConfig
        /// </summary>
        AppConfigValidationInvalidUserDefinedByteArray,

        /// <summary>
        /// A primitive type mism
        /// </summary>
        AppConfigValidationInvalidPrimitive,

        /// <summary>
        /// A double that does not abide by the mins/maxes delouts
        /// </summary>
        AppConfigValidationInvalidPrimativeDouble,

        /// <summary>
        /// A string with inccorect in/max length and glob type
        /// </summary>
        AppConfigValidationInvalidString,

        /// <summary>
        /// A struct.....
        /// </summary>
        AppConfigValidationInvalidStruct,
        
        /// <summary>
        /// Bad proto.....
        /// </summary>
        AppConfigValidationInvalidProtobuf,

        /// <summary>
        /// There are two or more DeviceIndexMaps in the config with the same ControllerIndex
        /// </summary>
        AppConfigValidationDuplicateDeviceMaps,

        /// <summary>
        /// There is an invalid IPv4 address in the configs ExpectedTcpDevices list
        /// </summary>
        AppConfigValidationInvalidTcpIP,
    }
}
