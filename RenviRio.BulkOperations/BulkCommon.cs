/*
 * Defines two file-name constants for the instruction JSON files of bulk operations.
 */
namespace RenviRio.BulkOperations
{
    public static class BulkCommon
    {
        public const string BasicInstructions = "instructions.json";
        public const string VersionSpecificInstructions = "version_specific_instructions.json";
    }
}
