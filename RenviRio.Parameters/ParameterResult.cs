namespace RenviRio.Parameters
{
    /// <summary>
    /// Outcome codes for parameter reads, writes and validation.
    /// </summary>
    public enum ParameterResult
    {
        Success,
        ParameterTypeMismatch,
        ParameterHasNotBeenUpdatedByController,
        ParameterFormatException,
        ParameterOverflowException,
        ControllerTimeout,
        ParameterSetInvalidValue,
        ParameterDescriptionNotSupported,
        ParameterSetIncorrectNumberOfFields,
        /// <summary>
        /// A failure with no more specific code, such as a parameter that is not configured.
        /// </summary>
        GenericError
    }
}
