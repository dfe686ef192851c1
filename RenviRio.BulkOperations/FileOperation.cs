/*
 * Lists the file operations: upload with overwrite, download, delete and NAND format.
 */
namespace RenviRio.BulkOperations
{
    public enum FileOperation
    {
        UploadAndOverwrite,
        Download,
        Delete,
        FormatNand
    }
}
