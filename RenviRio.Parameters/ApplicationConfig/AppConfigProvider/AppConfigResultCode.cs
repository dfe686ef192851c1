/*
 * Status codes for application config handling, covering deserialization, file lookup, the
 * validation checks and file writing.
 */
namespace RenviRio.Parameters.ApplicationConfig.AppConfigProvider
{
    public enum AppConfigResultCode
    {
        /// <summary>
        /// Success is the first member and so has value 0, which makes it the ResultCode of any
        /// newly constructed AppConfigResult until code sets another value.
        /// </summary>
        Success,
       
        AppConfigJsonDeserializationError,
        AppConfigFileNotFound,

        /// <summary>
        /// The validation codes each name one failed check, such as a missing root or parent config
        /// or a duplicate entry.
        /// </summary>
        AppConfigValidationRootParameterConfigNotFound,
        AppConfigValidationRootLiveDataConfigNotFound,
        AppConfigValidationParentConfigNotFound,
        AppConfigValidationDuplicateParameter,
        AppConfigValidationInvalidUserDefinedByteArray,
        AppConfigValidationInvalidPrimitive,
        AppConfigValidationInvalidPrimativeDouble,
        AppConfigValidationInvalidString,
        AppConfigValidationInvalidStruct,
        AppConfigValidationInvalidProtobuf,
        AppConfigValidationDuplicateDeviceMaps,

        AppConfigValidationInvalidTcpIP,
        AppConfigValidationInvalidNameOrVersion,

        AppConfigFileWriteError
    }
}
