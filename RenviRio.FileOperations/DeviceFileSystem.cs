/*
 * Declares the shared vocabulary of the device file service. It holds the operation codes that
 * formatters write as a request's operation byte, the local and controller codes carried in
 * FileServiceResult, the progress callback, and the IFileService contract. Every IFileService
 * operation is asynchronous and takes a CancellationToken.
 */
using RenviRio.Communication;
using RenviRio.FileOperations.Common;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRio.FileOperations
{
    /// <summary>
    /// Formatters cast OperationType to byte for the request's operation field, so these numbers
    /// are the bytes the device receives.
    /// </summary>
    public enum FileOperation
    {
        DirectoryListing = 0x00,
        OpenFileRead = 0x01,
        OpenFileWrite = 0x02,
        CloseFile = 0x03,
        RemoveFile = 0x04,
        FormatNand = 0x05,
    }

    /// <summary>
    /// None is first, so a default value of this type means no local code was set.
    /// </summary>
    public enum FileOperationsErrorCode
    {
        None,

        Success,

        Canceled,

        NoDeviceConnected,

        OperationInProgress,

        FailedToOpenFileForRead,

        FailedToReadFile,

        FailedToOpenFileForWrite,

        FailedToWriteToFile,

        FailedToRemoveFile,

        FailedToClose,

        FailedToFormatNand,

        FailedToListDirectory,

        DirectoryListingIncomplete,

        ReadWithOffsetNotSupported,

        WriteWithOffsetNotSupported,

        UnexpectedDataReceived,

        ReadSuccessful,

        NoDataToProcess,

        CannotProcessFile,

        Failed,

        Valid,
    }

    /// <summary>
    /// The listing parser compares the response's result byte against these values; Success and
    /// FileListingNotComplete both let entries be parsed.
    /// </summary>
    public enum FileOperationResultCode
    {
        Success = 0x00,                          ///< Operation successful.

        DiskError = 0x01,                        ///< Disk error.

        FileNameTooLong = 0x02,                  ///< File name too long.

        FileNotFound = 0x03,                     ///< The file with the supplied name could not be found.

        InvalidIndex = 0x04,                     ///< Index out of range.

        IndexInUse = 0x05,                       ///< The index supplied as input is already in use.

        OperationNotSupported = 0x06,            ///< Operation not supported.

        FileListingNotComplete = 0x07,           ///< List not complete.

        TempFileMoveFailure = 0x08,              ///< Temporary file move failure.

        FileNotOpen = 0x09,                      ///< File operation issued when file is not open

        /// <summary>
        /// Other codes are defined up to 0x09, so this sits well outside them.
        /// </summary>
        Invalid = 0xFF,     ///< Unrecognized code.
    }

    /// <summary>
    /// The arguments object tells the handler which operation the percentage refers to.
    /// </summary>
    public delegate void FileOpProgressReportHandler(int percentProgress, EventArgs.FileOperationArguments eventArgs);

    [CLSCompliant(false)]
    public interface IFileService
    {
        event FileOpProgressReportHandler ReportProgress;

        int Progress { get; }
        int OperationTimeoutMs { get; set; }
        IDeviceConnection DeviceConnection { get; set; }
        Task<ListDirectoryResult> ListDirectoryAsync(CancellationToken cancellationToken);
        Task<FileServiceResult> ReadFileAsync(string filePathOnDevice, Stream fileStream, uint fileSize, CancellationToken cancellationToken);
        Task<FileServiceResult> WriteFileAsync(string filePathOnDevice, Stream fileStream, CancellationToken cancellationToken);
        Task<FileServiceResult> RemoveFileAsync(string filePathOnDevice, CancellationToken cancellationToken);
        Task<FileServiceResult> FormatNandAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// These step codes differ from FileOperation from Read onward (Close is 5 here but 3 on the
    /// wire), so a value cannot be cast from one enum to the other.
    /// </summary>
    internal enum RequestedFileOperation
    {
        None = 0,
        OpenToRead = 1,
        OpenToWrite = 2,
        Read = 3,
        Write = 4,
        Close = 5,
        Remove = 6,
        DirectoryListing = 7,
        FormatNand = 8,
    }
}
