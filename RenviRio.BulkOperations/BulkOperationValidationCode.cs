/*
 * Outcome codes for validating a bulk operation, from Success to the specific failure found.
 */
namespace RenviRio.BulkOperations
{
    public enum BulkOperationValidationCode
    {
        Success,
        MissingInstructionsFile,
        JsonSerializationException,
        MissingFile,
        MissingAppConfig,
        InvalidOperationOrder
    }
}
