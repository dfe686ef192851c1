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
        ParameterSetIncorrectNumberOfFields
    }
}
