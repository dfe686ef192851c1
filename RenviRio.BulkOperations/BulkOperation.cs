/*
 * Lists the kinds of bulk operation, from reprogramming to NAND formatting.
 */
namespace RenviRio.BulkOperations
{
    public enum BulkOperation
    {
        Reprogram,
        UploadFiles,
        DownloadFiles,
        DeleteFiles,
        GetParameters,
        SetParameters,
        FormatNand
    }
}
