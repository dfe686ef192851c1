/*
 * Runs a request/response file protocol with a connected device: listing the directory, reading,
 * writing and removing files, and formatting NAND. Each public async method runs a private
 * workflow on the thread pool. Each workflow sends requests such as open, chunk read or write, and
 * close, and every request is built with a formatter and sent through TransmitFileOperationPacket.
 * That method claims a single operation slot (_requestedFileOperation plus a new
 * TaskCompletionSource) under a lock, sends the packet, and races the completion source against a
 * timeout. The PacketReceived handler completes the source when the response type matches the
 * pending operation. Only one transmission can be pending at a time; a second one throws
 * InvalidOperationException, which callers turn into OperationInProgress.
 */
namespace RenviRio.FileOperations
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using global::Common.Logging;
    using global::Common.Tools;
    using Communication;
    using EventArgs;
    using Protocol;

    /// <summary>
    /// This service manages file operations like Open, Close, ReadFile, WriteFile a Device
    /// </summary>
    [CLSCompliant(false)]
    public class FileService : IFileService, IDisposable
    {
        /// <summary>
        /// Raised with the current Progress percentage (0 to 100) and an argument object specific
        /// to the operation. It is raised from inside the running workflow, at 0%, after each
        /// successful chunk, and at 100% on success.
        /// </summary>
        public event FileOpProgressReportHandler ReportProgress;

        /// <summary>
        /// Upper bound on the size of each write chunk. The constructor clamps the requested buffer
        /// size to it, so asking for 4096 gives 1700 and asking for 512 stays 512.
        /// </summary>
        public const ushort MaxFileDataBytes = 1700;
        /// <summary>
        /// Starting value of OperationTimeoutMs; the DeviceConnection setter replaces it with 9000
        /// for some connections.
        /// </summary>
        private const int BaseOperationTimeOutMs = 3000; // defines how long the service should wait for a device to embark on an operation
        private ILog _logger;
        private IDeviceConnection _deviceConnection;
        /// <summary>
        /// Non-null only while TransmitFileOperationPacket holds the operation slot.
        /// TrySetOperationRequest creates it, the packet handler completes it with the response,
        /// and ClearOperationRequest sets it back to null.
        /// </summary>
        internal TaskCompletionSource<ReceivedPacket> _receiveCompletionSource = null;
        /// <summary>
        /// Number of bytes read from the local stream for each write chunk, never above
        /// MaxFileDataBytes. Read chunk sizes are decided by the device's responses, not by this
        /// value.
        /// </summary>
        internal readonly ushort _ioBufferSize;
        /// <summary>
        /// Tells the packet handler which response type to accept. None means no transmission is
        /// pending, and every incoming packet is then dropped.
        /// </summary>
        internal RequestedFileOperation _requestedFileOperation = RequestedFileOperation.None;
        /// <summary>
        /// Serialises the check-and-set in TrySetOperationRequest, so only one caller can claim the
        /// slot.
        /// </summary>
        private readonly object _operationRequestLock = new object();
        /// <summary>
        /// Time each send waits for a response before the attempt counts as timed out. Callers may
        /// set it, but assigning a different non-null DeviceConnection overwrites it.
        /// </summary>
        public int OperationTimeoutMs { get; set; } = BaseOperationTimeOutMs;

        /// <summary>
        /// Last percentage reported. It is shared by all operations and reset to 0 at the start of
        /// each one.
        /// </summary>
        public int Progress { get; private set; }

        /// <summary>
        /// Swapping the connection moves the PacketReceived subscription to the new instance and
        /// recomputes the timeout. Assigning the instance already held does nothing.
        /// </summary>
        public IDeviceConnection DeviceConnection
        {
            get { return _deviceConnection; }
            set
            {
                if (_deviceConnection != value)
                {
                    if (_deviceConnection != null)
                    {
                        // Unsubscribing first keeps the old connection from holding a reference to
                        // this service and from raising the handler again.
                        _deviceConnection.PacketReceived -= _deviceConnection_PacketReceived;
                    }

                    _deviceConnection = value;

                    if (_deviceConnection != null)
                    {
                        _deviceConnection.PacketReceived += _deviceConnection_PacketReceived;
                        // Examples: a serial connection gets 9000 ms; a non-serial connection with
                        // Address 0 gets 3000 ms; a non-serial connection with Address 5 gets 9000
                        // ms.
                        OperationTimeoutMs = DeviceConnection.ConnectionType == DeviceConnectionType.Serial || DeviceConnection.Address != 0
                            ? 9000
                            : BaseOperationTimeOutMs;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the largest allowed chunk size.
        /// </summary>
        public FileService(IDeviceConnection deviceConnection, ILogProvider logProvider) : this(deviceConnection, logProvider, MaxFileDataBytes)
        {
        }

        public FileService(IDeviceConnection deviceConnection, ILogProvider logProvider, ushort ioBufferSize)
        {
            // Clamp, e.g. 4000 becomes 1700 and 1024 stays 1024.
            _ioBufferSize = Math.Min(ioBufferSize, MaxFileDataBytes);
            _logger = logProvider.GetLogger<FileService>();
            // A null connection is accepted and can be supplied later through the property. Until
            // then every operation returns NoDeviceConnected without sending anything.
            if (deviceConnection != null)
            {
                DeviceConnection = deviceConnection;
            }
        }

        /// <summary>
        /// Managed cleanup only: clearing DeviceConnection through its setter removes the
        /// PacketReceived subscription. Nothing is done when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // release managed resources
                DeviceConnection = null;
            }
        }

        public void Dispose()
        {
            // Standard dispose pattern; the managed cleanup in Dispose(bool) is the only work
            // done.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Request a list of files in the current directory of the file manager.  Note that since packet sizes are limited, there may not be enough space to accomodate this entire list in one packet.  If that is the case, further requests are sent until the entire current directory listing has been delivered.
        /// </summary>
        /// <returns>The directory listing result with the files in the current directory.</returns>
        public async Task<Common.ListDirectoryResult> ListDirectoryAsync(CancellationToken cancellationToken)
        {
            // Task.Run with an async lambda unwraps the inner task, so awaiting this yields the
            // ListDirectoryResult. The workflow's synchronous work before its first await runs off
            // the caller's thread.
            return await Task.Run(() => ListDirectory(cancellationToken));
        }
        /// <summary>
        /// Read the contents of a file from the file service.
        /// </summary>
        /// <param name="filePathOnDevice">The path of the file to be read, typically, this will just be the file name.</param>
        /// <param name="fileStream">The temporary file to hold the file data</param>
        /// <param name="fileSize">The number of bytes of data expected to be read from the file.</param>
        public async Task<Common.FileServiceResult> ReadFileAsync(string filePathOnDevice, Stream fileStream, uint fileSize, CancellationToken cancellationToken)
        {
            // The workflow writes received bytes at the stream's current position and requests
            // each chunk at offset fileStream.Length. An empty stream therefore keeps the
            // requested offset equal to the bytes received so far.
            return await Task.Run(() => ReadFile(filePathOnDevice, fileStream, fileSize, cancellationToken));
        }

        /// <summary>
        /// Write the contents of a file to the device
        /// </summary>
        /// <param name="filePathOnDevice">The path of the file to be written on the device</param>
        /// <param name="fileStream">A temporary file containing the data to be written to the device</param>
        /// <returns>The result of the write operation</returns>
        public async Task<Common.FileServiceResult> WriteFileAsync(string filePathOnDevice, Stream fileStream, CancellationToken cancellationToken)
        {
            // The workflow takes the stream's Length as the file size and reads from the stream's
            // current position.
            return await Task.Run(() => WriteFile(filePathOnDevice, fileStream, cancellationToken));
        }
        /// <summary>
        /// Request removal of a file from the file manager.  Since we don't currently have the concept of directories (and there isn't currently a mechanism for changing directories), only the file name needs to be given.
        /// </summary>
        /// <param name="filePathOnDevice">The name of the file to be removed.</param>
        /// <returns>The result of the remove request.</returns>
        public async Task<Common.FileServiceResult> RemoveFileAsync(string filePathOnDevice, CancellationToken cancellationToken)
        {
            // Sends one remove request through the shared operation slot.
            return await Task.Run(() => RemoveFile(filePathOnDevice, cancellationToken));
        }

        /// <summary>
        /// Request that the NAND on the controller be formatted; Formatting should be completed before this function returns.
        /// </summary>
        /// <returns>Async task awaiting the format request result.</returns>
        public async Task<Common.FileServiceResult> FormatNandAsync(CancellationToken cancellationToken)
        {
            // The format request waits under the same OperationTimeoutMs as every other request.
            return await Task.Run(() => FormatNand(cancellationToken));
        }
        #region methods

        /// <summary>
        /// Read the entire contents of a file from the device
        /// </summary>
        /// <param name="filePathOnDevice">The name of the file to be read.</param>
        /// <param name="fileStream">The temporary file stream to put the result in.</param>
        /// <param name="fileSize">The number of bytes of data expected to be read from the file.  Receiving more data than this is treated as an error.</param>
        /// <returns>The combined result of the open, read and close operations.</returns>
        private async Task<Common.FileServiceResult> ReadFile(string filePathOnDevice, Stream fileStream, uint fileSize, CancellationToken cancellationToken)
        {
            // Without a live connection nothing is sent, and the result carries no controller
            // code.
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }
            _logger.Info($"{nameof(ReadFile)} {filePathOnDevice} from {DeviceConnection.DeviceInformation.SerialNumber}");

            // Set when the device returns a successful chunk with zero bytes, which this loop
            // treats as end of file.
            bool eof = false;
            // Starts true. RequestRead hands back false once the device has refused offsets and a
            // read without an offset has worked, so later chunks skip the offset attempt.
            bool readWithOffset = true;
            // Remaining byte count, sent as the requested length for each chunk. A failed chunk
            // comes back as a default segment with Count 0, so nothing is subtracted for it.
            uint bytesToRead = fileSize;
            // All four results start at None. None lets the loop make its first pass. If open
            // fails, read and close stay None, but openFileResult comes first in the combining
            // list, so the open failure is the one reported.
            Common.FileServiceResult openFileResult = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            Common.FileServiceResult readFileChunkResult = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            Common.FileServiceResult closeFileResult = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            Common.FileServiceResult result = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            var reportProgressArguments = new FileReadArguments { FileSize = fileSize, FilePathOnDevice = filePathOnDevice };
            //report progress 0%
            Progress = 0;
            ReportProgress?.Invoke(Progress, reportProgressArguments);

            // Read and close requests are sent only after the open succeeds.
            openFileResult = await RequestOpenFileForReading(filePathOnDevice, cancellationToken);

            if (openFileResult.LocalResult == FileOperationsErrorCode.Success)
            {
                // Continues while no zero-length chunk has arrived and the last chunk result is
                // Success, or None on the first pass. Any failure ends the loop, including
                // Canceled, OperationInProgress and UnexpectedDataReceived.
                while (!eof &&
                      ((readFileChunkResult.LocalResult == FileOperationsErrorCode.Success) ||
                      (readFileChunkResult.LocalResult == FileOperationsErrorCode.None)))
                {
                        ArraySegment<byte> chunk;
                        (readFileChunkResult, chunk, readWithOffset) = await RequestRead((uint)fileStream.Length, bytesToRead, cancellationToken, readWithOffset);
                        // Example: fileSize 3400 with 1700-byte chunks asks for 3400, then 1700,
                        // then 0 bytes remaining.
                        bytesToRead -= (uint)chunk.Count;
                        if (readFileChunkResult.LocalResult == FileOperationsErrorCode.Success)
                        {
                            // A zero-byte chunk ends the loop and reports 100%, however many bytes
                            // were stored.
                            if ((eof = chunk.Count == 0))
                            {
                                Progress = 100;
                                ReportProgress?.Invoke(Progress, reportProgressArguments);
                            }
                            else
                            {
                                // Checked before writing. Example: fileSize 3000, 2500 bytes
                                // stored and a 1000-byte chunk gives 3500 > 3000, so the chunk is
                                // discarded and the loop stops with UnexpectedDataReceived.
                                if (fileStream.Length + chunk.Count > fileSize)
                                {
                                    _logger.Info($"File length requested: {bytesToRead}");
                                    _logger.Error($"Data received [({fileStream.Length}) + ({chunk.Count})] exceeds expected file size [{fileSize}]");
                                    readFileChunkResult.LocalResult = FileOperationsErrorCode.UnexpectedDataReceived;
                                }

                                else
                                {
                                    // The segment points into the received packet's buffer past
                                    // the result byte, so only file data is written.
                                    fileStream.Write(chunk.Array, chunk.Offset, chunk.Count);
                                }

                                // Skipped for a zero fileSize to avoid dividing by zero. Progress
                                // is rounded from Position, e.g. 1700 of 3400 gives 50 and 1 of 3
                                // gives 33.
                                if (fileSize > 0)
                                {
                                    //report progress
                                    Progress = (int)Math.Round((fileStream.Position * 100.0d) / fileSize);
                                    ReportProgress?.Invoke(Progress, reportProgressArguments);
                                }
                            }
                        }
                        else
                        {
                            _logger.Warn($"Failed to read part of file [{filePathOnDevice}]. Result [{readFileChunkResult}]");
                        }
                }

                // Close is sent after any loop outcome, including a failed chunk, as long as the
                // connection is still up. Otherwise closeFileResult stays None.
                if (IsConnectionValid(DeviceConnection))
                {
                    // RequestCloseFile uses an uncancellable token, so a canceled read still sends
                    // the close.
                    closeFileResult = await RequestCloseFile();
                    if (closeFileResult.LocalResult != FileOperationsErrorCode.Success)
                    {
                        _logger.Warn($"Failed to close file [{filePathOnDevice}]. Result [{closeFileResult}]");
                    }
                }
            }
            else
            {
                _logger.Warn($"Failed to open file [{filePathOnDevice}] for read. Result [{openFileResult}]");
            }

            // Picks the first non-Success result in the order open, read, close. Example: open
            // Success, read FailedToReadFile, close Success gives FailedToReadFile.
            result = GetFileServiceResultFromMany(new List<Common.FileServiceResult>() { openFileResult, readFileChunkResult, closeFileResult });

            _logger.Info($"[{result}] {nameof(ReadFile)} {filePathOnDevice}");

            return result;
        }

        /// <summary>
        /// Tries a read with an offset and falls back to a read without one when the device answers
        /// OperationNotSupported. The returned flag tells the caller whether later chunks should
        /// still try the offset. Example: called with true, refused, fallback succeeds, so it
        /// returns false and later calls go straight to the read without an offset.
        /// </summary>
        private async Task<(Common.FileServiceResult r, ArraySegment<byte> fileBytes, bool offset)> RequestRead(uint fileByteOffset, uint fileLength, CancellationToken cancellationToken, bool includeFileByteOffset)
        {
            ArraySegment<byte> fileBytes = default(ArraySegment<byte>);
            Common.FileServiceResult readFileChunkResult = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };

            if (includeFileByteOffset)
            {
                (readFileChunkResult, fileBytes) = await RequestReadFileChunk(cancellationToken, fileByteOffset, fileLength);
                if (readFileChunkResult.LocalResult == FileOperationsErrorCode.ReadWithOffsetNotSupported)
                {
                    _logger.Warn("Attempting file read without byte offset");
                }
            }

            // Runs either because offsets were already abandoned or because the device just
            // refused them.
            if (!includeFileByteOffset || readFileChunkResult.LocalResult == FileOperationsErrorCode.ReadWithOffsetNotSupported)
            {
                (readFileChunkResult, fileBytes) = await RequestReadFileChunk(cancellationToken, length: fileLength);
                if (readFileChunkResult.LocalResult == FileOperationsErrorCode.Success)
                {
                    // The flag is cleared only when the fallback succeeds. A failed fallback
                    // leaves it true, but ReadFile's loop stops on that failure anyway.
                    includeFileByteOffset = false;
                }
            }

            return (readFileChunkResult, fileBytes, includeFileByteOffset);
        }
        /// <summary>
        /// Request writing of a file to the file manager.
        /// </summary>
        /// <param name="filePathOnDevice">The path of the file to write on the device. For now, this is name of the file</param>
        /// <param name="fileStream">The file stream for the local file.</param>
        /// <returns>The combined result of the open, write and close operations</returns>
        private async Task<Common.FileServiceResult> WriteFile(string filePathOnDevice, Stream fileStream, CancellationToken cancellationToken)
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }
            _logger.Info($"{nameof(WriteFile)} {filePathOnDevice} from {DeviceConnection.DeviceInformation.SerialNumber}");

            int bytesRead = 0;
            int totalBytesSent = 0;
            // The loop stops once the acknowledged byte count reaches this length.
            long fileSize = fileStream.Length;
            // Same offset-first-then-fallback scheme as ReadFile, carried across chunks by
            // RequestWrite's returned flag.
            bool writeWithOffset = true;
            Common.FileServiceResult openFileResult = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            Common.FileServiceResult writeFileChunkResult = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            Common.FileServiceResult closeFileResult = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            Common.FileServiceResult result = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            var reportProgressArguments = new FileWriteArguments { FilePathOnDevice = filePathOnDevice };
            Progress = 0;
            ReportProgress?.Invoke(Progress, reportProgressArguments);

            openFileResult = await RequestOpenFileForWriting(filePathOnDevice, cancellationToken);
            if (openFileResult.LocalResult == FileOperationsErrorCode.Success)
            {
                do
                {
                    // A new buffer on each pass, because Array.Resize below may replace it with a
                    // shorter array.
                    byte[] sendBuffer = new byte[_ioBufferSize];
                    // The offset is the number of bytes already acknowledged, e.g. the third
                    // 1700-byte chunk starts at 3400.
                    uint writeOffset = (uint)totalBytesSent;

                    bytesRead = fileStream.Read(sendBuffer, 0, _ioBufferSize);

                    // Trims the short final chunk so that only real data is sent. Example: a
                    // 4000-byte file with a 1700-byte buffer goes out as 1700, 1700 and 600 bytes.
                    if (bytesRead < _ioBufferSize)
                    {
                        Array.Resize(ref sendBuffer, bytesRead);
                    }

                    // For an empty file, the first pass reads nothing and counts as success. The
                    // loop then ends because 0 >= 0, so only open and close are sent.
                    if (bytesRead == 0)
                    {
                        _logger.Info($"Zero bytes read from file to write. Skipping write command for [{filePathOnDevice}].");
                        writeFileChunkResult.LocalResult = FileOperationsErrorCode.Success;
                    }
                    else
                    {
                        (writeFileChunkResult, writeWithOffset) = await RequestWrite(sendBuffer, writeOffset, writeWithOffset, cancellationToken);
                    }

                    if (writeFileChunkResult.LocalResult == FileOperationsErrorCode.Success)
                    {
                        // Only acknowledged bytes are counted, so a failed chunk leaves
                        // writeOffset for the next pass unchanged.
                        totalBytesSent += bytesRead;
                        if (fileSize > 0)
                        {
                            // Truncated rather than rounded, e.g. 1700 of 4000 gives 42, while
                            // ReadFile would round the same 42.5 to 43.
                            Progress = (int)((totalBytesSent * 100.0d) / fileSize);
                            ReportProgress?.Invoke(Progress, reportProgressArguments);
                        }
                    }

                    // Ends the loop after the whole length is sent or after the first failed
                    // chunk.
                    if (totalBytesSent >= fileSize ||
                        writeFileChunkResult.LocalResult != FileOperationsErrorCode.Success) break;
                } while (true);

                // 100% is reported only when the acknowledged count equals the stream length
                // exactly.
                if (totalBytesSent == fileSize)
                {
                    Progress = 100;
                    ReportProgress?.Invoke(Progress, reportProgressArguments);
                }

                // Close is sent after a failed write too, provided the connection is still up;
                // otherwise closeFileResult stays None.
                if (IsConnectionValid(DeviceConnection))
                {
                    closeFileResult = await RequestCloseFile();
                    if (closeFileResult.LocalResult != FileOperationsErrorCode.Success)
                    {
                        _logger.Warn($"Failed to close file [{filePathOnDevice}]. Result [{closeFileResult}]");
                    }
                }
            }
            else
            {
                _logger.Warn($"Failed to open file [{filePathOnDevice}] for write. Result [{openFileResult}]");
            }

            // First non-Success in the order open, write, close becomes the result, so a write
            // failure is reported before a close failure.
            result = GetFileServiceResultFromMany(new List<Common.FileServiceResult>() { openFileResult, writeFileChunkResult, closeFileResult });

            _logger.Info($"[{result}] {nameof(WriteFile)} {filePathOnDevice}");

            return result;
        }

        /// <summary>
        /// Mirrors RequestRead for writes. An offset write refused with OperationNotSupported is
        /// resent without an offset, and the returned flag turns false once that works, so later
        /// chunks skip the offset attempt.
        /// </summary>
        private async Task<(Common.FileServiceResult r, bool offset)> RequestWrite(byte[] sendBuffer, uint writeOffset, bool writeWithOffset, CancellationToken cancellationToken)
        {
            Common.FileServiceResult result = new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.None };
            if (writeWithOffset)
            {
                result = await RequestWriteFileChunk(sendBuffer, cancellationToken, writeOffset: writeOffset);
                if (result.LocalResult == FileOperationsErrorCode.WriteWithOffsetNotSupported)
                {
                    _logger.Warn("Attempting file write without byte offset");
                }
            }

            if (!writeWithOffset || result.LocalResult == FileOperationsErrorCode.WriteWithOffsetNotSupported)
            {
                // The omitted offset defaults to uint.MaxValue in RequestWriteFileChunk.
                result = await RequestWriteFileChunk(sendBuffer, cancellationToken);

                if (result.LocalResult == FileOperationsErrorCode.Success)
                {
                    writeWithOffset = false;
                }
            }

            return (result, writeWithOffset);
        }

        /// <summary>
        /// Request removal of a file from the file manager.  Since we don't currently have the concept of directories (and there isn't currently a mechanism for changing directories), only the file name needs to be given.
        /// </summary>
        /// <param name="filePathOnDevice">The path of the file to be removed on the device.</param>
        /// <returns>The result of the remove request.</returns>
        private async Task<Common.FileServiceResult> RemoveFile(string filePathOnDevice, CancellationToken cancellationToken)
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }
            _logger.Info($"{nameof(RemoveFile)} {filePathOnDevice} from {DeviceConnection.DeviceInformation.SerialNumber}");

            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            // Every request is built the same way: CreatePacket with the device address, set the
            // fields, then CompletePacket. Only the formatter's Packet is transmitted.
            var packetFormatter = new RemoveFileRequestFormatter();
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.FileName = filePathOnDevice;
            packetFormatter.CompletePacket();
            var fileRemoveArguments = new FileRemoveArguments { FilePathOnDevice = filePathOnDevice };
            //report progress 0%
            Progress = 0;
            ReportProgress?.Invoke(Progress, fileRemoveArguments);
            try
            {
                // Only the result code is kept; a remove response carries nothing else this method
                // reads.
                resultCode = (await TransmitFileOperationPacket(RequestedFileOperation.Remove, packetFormatter.Packet, cancellationToken)).r;
                // Any code other than Success becomes FailedToRemoveFile, including Invalid after
                // a timeout, a failed CRC or a failed send.
                if (resultCode == FileOperationResultCode.Success)
                {
                    Progress = 100;
                    ReportProgress?.Invoke(Progress, fileRemoveArguments);
                    localResult = FileOperationsErrorCode.Success;
                }
                else
                {
                    localResult = FileOperationsErrorCode.FailedToRemoveFile;
                }

            }
            catch (OperationCanceledException)
            {
                // Thrown by TransmitFileOperationPacket after it has already released the
                // operation slot.
                localResult = FileOperationsErrorCode.Canceled;
            }
            catch (InvalidOperationException)
            {
                // Another transmission held the slot, so this request was never sent.
                localResult = FileOperationsErrorCode.OperationInProgress;
            }

            _logger.Info($"[{resultCode}] {nameof(RemoveFile)} {filePathOnDevice}");

            // ControllerResult stays Invalid when no usable response was decoded.
            return new Common.FileServiceResult() { LocalResult = localResult, ControllerResult = resultCode };
        }

        /// <summary>
        /// Request that the NAND on the controller be formatted; Formatting should be completed before this function returns.
        /// </summary>
        /// <returns>An async task awaiting for the format operation to complete.</returns>
        private async Task<Common.FileServiceResult> FormatNand(CancellationToken cancellationToken)
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }
            _logger.Info($"{nameof(FormatNand)} on {DeviceConnection.DeviceInformation.SerialNumber}");

            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            // The format request carries only the device address; there are no fields to set.
            var packetFormatter = new FormatNandRequestFormatter();
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.CompletePacket();
            var formatNandArguments = new FormatNandArguments();
            //report progress 0%
            Progress = 0;
            ReportProgress?.Invoke(Progress, formatNandArguments);
            try
            {
                // No longer timeout is used for formatting: the wait is bounded by
                // OperationTimeoutMs like every other request.
                resultCode = (await TransmitFileOperationPacket(RequestedFileOperation.FormatNand, packetFormatter.Packet, cancellationToken)).r;
                if (resultCode == FileOperationResultCode.Success)
                {
                    localResult = FileOperationsErrorCode.Success;
                    Progress = 100;
                    ReportProgress?.Invoke(Progress, formatNandArguments);
                }
                else
                {
                    // Any code other than Success, including Invalid after a timeout, counts as a
                    // failed format.
                    localResult = FileOperationsErrorCode.FailedToFormatNand;
                }

            }
            catch (OperationCanceledException)
            {
                localResult = FileOperationsErrorCode.Canceled;
            }
            catch (InvalidOperationException)
            {
                localResult = FileOperationsErrorCode.OperationInProgress;
            }

            _logger.Info($"[{resultCode}] {nameof(FormatNand)}");

            // The local code describes the outcome here; ControllerResult is the raw code decoded
            // from the device, or Invalid.
            return new Common.FileServiceResult() { LocalResult = localResult, ControllerResult = resultCode };
        }

        /// <summary>
        /// Request a list of files in the current directory of the file manager.  Note that since packet sizes are limited, there may
        /// not be enough space to accommodate this entire list in one packet.  If that is the case, the request is sent again until
        /// the entire current directory listing has been delivered.
        /// </summary>
        /// <returns>The directory listing result with the files in the current directory</returns>
        private async Task<Common.ListDirectoryResult> ListDirectory(CancellationToken cancellationToken)
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.ListDirectoryResult() { Listing = new List<ControllerFileInformation>(), LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }

            // Collects the entries from every response packet across the repeated requests.
            List<ControllerFileInformation> filesList = new List<ControllerFileInformation>();
            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            ReceivedPacket responsePacket = null;
            // The same request packet is reused on each pass of the loop below.
            var packetFormatter = new DirectoryListRequestFormatter();
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.CompletePacket();
            var directoryListingArguments = new DirectoryListingArguments();
            //report progress 0%
            Progress = 0;
            ReportProgress?.Invoke(Progress, directoryListingArguments);

            // Sends the same request repeatedly. FileListingNotComplete means more entries remain
            // and the loop runs again; Success is the last portion. Canceled, OperationInProgress
            // or any failure ends the loop, because it repeats only on None or
            // DirectoryListingIncomplete.
            do
            {
                try
                {
                        (resultCode, responsePacket) = await TransmitFileOperationPacket(RequestedFileOperation.DirectoryListing, packetFormatter.Packet, cancellationToken);

                    // A partial listing is parsed into filesList, and the status keeps the loop
                    // running.
                    if (resultCode == FileOperationResultCode.FileListingNotComplete)
                    {
                        // A partial packet that cannot be parsed ends the whole listing.
                        if (TryAddPartialDirectoryListingFromPacket(filesList, responsePacket))
                        {
                            localResult = FileOperationsErrorCode.DirectoryListingIncomplete;
                        }
                        else
                        {
                            localResult = FileOperationsErrorCode.FailedToListDirectory;
                            break;
                        }
                    }
                    else if (resultCode == FileOperationResultCode.Success)
                    {
                        // The final portion is parsed as well; the loop stops whether or not
                        // parsing worked.
                        if (TryAddPartialDirectoryListingFromPacket(filesList, responsePacket) == true)
                        {
                            localResult = FileOperationsErrorCode.Success;
                        }
                        else
                        {
                            localResult = FileOperationsErrorCode.FailedToListDirectory;
                        }

                        break;
                    }
                    else
                    {
                        // Any other controller code, including Invalid after a timeout, ends the
                        // listing.
                        localResult = FileOperationsErrorCode.FailedToListDirectory;
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Canceled ends the loop because the while condition repeats only on None or
                    // DirectoryListingIncomplete.
                    localResult = FileOperationsErrorCode.Canceled;
                }
                catch (InvalidOperationException)
                {
                    localResult = FileOperationsErrorCode.OperationInProgress;
                }
            } while (localResult == FileOperationsErrorCode.None || localResult == FileOperationsErrorCode.DirectoryListingIncomplete);

            // On failure the listing is still returned and may hold entries from earlier partial
            // packets.
            if (localResult == FileOperationsErrorCode.Success)
            {
                Progress = 100;
                ReportProgress?.Invoke(Progress, directoryListingArguments);
                if (filesList != null)
                {
                    _logger.Trace("Directory Listing:\n[" + String.Join("\n", filesList.Select(f => f.Name)) + "\n");
                }
            }
            _logger.Info($"[{resultCode}] {nameof(ListDirectory)}");
            // Listing, local code and the last controller code are returned together.
            return new Common.ListDirectoryResult() { Listing = filesList, LocalResult = localResult, ControllerResult = resultCode };
        }

        /// <summary>
        /// Sends an open-for-read request carrying the file name. Success maps to Success; any
        /// other code maps to FailedToOpenFileForRead.
        /// </summary>
        internal async Task<Common.FileServiceResult> RequestOpenFileForReading(string filePath, CancellationToken cancellationToken)
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }
            _logger.Info($"{nameof(RequestOpenFileForReading)} {filePath} from {DeviceConnection.DeviceInformation.SerialNumber}");


            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            OpenReadFormatter packetFormatter = new OpenReadFormatter();
            // Address comes from the current connection, which the guard above has just checked.
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.FileName = filePath;
            packetFormatter.CompletePacket();
            try
            {
                resultCode = (await TransmitFileOperationPacket(RequestedFileOperation.OpenToRead, packetFormatter.Packet, cancellationToken)).r;
                if (resultCode == FileOperationResultCode.Success)
                {
                    localResult = FileOperationsErrorCode.Success;
                }
                else
                {
                    localResult = FileOperationsErrorCode.FailedToOpenFileForRead;
                }

            }
            catch (OperationCanceledException)
            {
                localResult = FileOperationsErrorCode.Canceled;
            }
            catch (InvalidOperationException)
            {
                localResult = FileOperationsErrorCode.OperationInProgress;
            }

            _logger.Info($"[{resultCode}] {nameof(RequestOpenFileForReading)} {filePath}");
            return new Common.FileServiceResult() { LocalResult = localResult, ControllerResult = resultCode };
        }

        /// <summary>
        /// Same as RequestOpenFileForReading, but uses the write formatter and maps failure to
        /// FailedToOpenFileForWrite.
        /// </summary>
        internal async Task<Common.FileServiceResult> RequestOpenFileForWriting(string filePath, CancellationToken cancellationToken)
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }
            _logger.Info($"{nameof(RequestOpenFileForWriting)} {filePath} from {DeviceConnection.DeviceInformation.SerialNumber}");

            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            OpenWriteFormatter packetFormatter = new OpenWriteFormatter();
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.FileName = filePath;
            packetFormatter.CompletePacket();
            try
            {
                resultCode = (await TransmitFileOperationPacket(RequestedFileOperation.OpenToWrite, packetFormatter.Packet, cancellationToken)).r;
                if (resultCode == FileOperationResultCode.Success)
                {
                    localResult = FileOperationsErrorCode.Success;
                }
                else
                {
                    localResult = FileOperationsErrorCode.FailedToOpenFileForWrite;
                }

            }
            catch (OperationCanceledException)
            {
                localResult = FileOperationsErrorCode.Canceled;
            }
            catch (InvalidOperationException)
            {
                localResult = FileOperationsErrorCode.OperationInProgress;
            }

            _logger.Info($"[{resultCode}] {nameof(RequestOpenFileForWriting)} {filePath}");
            return new Common.FileServiceResult() { LocalResult = localResult, ControllerResult = resultCode };
        }

        /// <summary>
        /// Both parameters default to uint.MaxValue, which is how an omitted offset or length is
        /// written into the request. ReadFile always supplies the length; the offset is omitted on
        /// the fallback path.
        /// </summary>
        private async Task<(Common.FileServiceResult, ArraySegment<byte> s)> RequestReadFileChunk(CancellationToken cancellationToken, uint fileByteOffset = uint.MaxValue, uint length = uint.MaxValue)
        {
            ArraySegment<byte> fileBytes = default(ArraySegment<byte>);
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return (new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected }, fileBytes);
            }

            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            ReceivedPacket responsePacket = null;
            FileReadFormatter packetFormatter = new FileReadFormatter();
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.Offset = fileByteOffset;
            packetFormatter.Length = length;
            packetFormatter.CompletePacket();
            try
            {
                (resultCode, responsePacket) = await TransmitFileOperationPacket(RequestedFileOperation.Read, packetFormatter.Packet, cancellationToken);
                // Replaces the code from the transmit step with one read straight from the first
                // byte of the response payload. After a timeout responsePacket is null, which
                // gives Invalid and so FailedToReadFile.
                resultCode = GetFileOperationResultCodeFromPacket(responsePacket);
                if (resultCode == FileOperationResultCode.Success)
                {
                    localResult = FileOperationsErrorCode.Success;

                    // Response payload layout: first byte result code, remaining bytes file data.
                    ArraySegment<byte> rawResponseBytes = responsePacket.Packet.GetPayload();
                    // The segment skips the result byte without copying, e.g. a 101-byte payload
                    // yields 100 data bytes starting at Offset + 1. It shares the received
                    // packet's array.
                    fileBytes = new ArraySegment<byte>(rawResponseBytes.Array, rawResponseBytes.Offset + 1, rawResponseBytes.Count - 1);
                }
                else
                {
                    // OperationNotSupported becomes ReadWithOffsetNotSupported, the signal
                    // RequestRead uses to retry without an offset.
                    if (resultCode == FileOperationResultCode.OperationNotSupported)
                    {
                        localResult = FileOperationsErrorCode.ReadWithOffsetNotSupported;
                    }
                    else
                    {
                        localResult = FileOperationsErrorCode.FailedToReadFile;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                localResult = FileOperationsErrorCode.Canceled;
            }
            catch (InvalidOperationException)
            {
                localResult = FileOperationsErrorCode.OperationInProgress;
            }

            if (localResult != FileOperationsErrorCode.Success)
            {
                _logger.Warn($"[{resultCode}] {nameof(RequestReadFileChunk)}");
            }

            // On any failure fileBytes stays the default segment, so its Count is 0.
            return (new Common.FileServiceResult() { LocalResult = localResult, ControllerResult = resultCode }, fileBytes);
        }

        /// <summary>
        /// Write counterpart of RequestReadFileChunk. The offset defaults to uint.MaxValue when
        /// omitted, and the whole buffer is sent as data.
        /// </summary>
        private async Task<Common.FileServiceResult> RequestWriteFileChunk(byte[] buffer, CancellationToken cancellationToken, uint writeOffset = uint.MaxValue)
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }

            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            ReceivedPacket responsePacket = null;
            FileWriteFormatter packetFormatter = new FileWriteFormatter();
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.Offset = writeOffset;
            packetFormatter.SetData(buffer);
            packetFormatter.CompletePacket();
            try
            {
                (resultCode, responsePacket) = await TransmitFileOperationPacket(RequestedFileOperation.Write, packetFormatter.Packet, cancellationToken);
                // The code is read straight from the first payload byte; a null response from a
                // timeout gives Invalid and so FailedToWriteToFile.
                resultCode = GetFileOperationResultCodeFromPacket(responsePacket);
                if (resultCode == FileOperationResultCode.Success)
                {
                    localResult = FileOperationsErrorCode.Success;
                }
                else
                {
                    // OperationNotSupported becomes WriteWithOffsetNotSupported, which makes
                    // RequestWrite retry without an offset.
                    if (resultCode == FileOperationResultCode.OperationNotSupported)
                    {
                        localResult = FileOperationsErrorCode.WriteWithOffsetNotSupported;
                    }
                    else
                    {
                        localResult = FileOperationsErrorCode.FailedToWriteToFile;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                localResult = FileOperationsErrorCode.Canceled;
            }
            catch (InvalidOperationException)
            {
                localResult = FileOperationsErrorCode.OperationInProgress;
            }

            if (localResult != FileOperationsErrorCode.Success)
            {
                _logger.Warn($"[{resultCode}] {nameof(RequestWriteFileChunk)}");
            }

            return new Common.FileServiceResult() { LocalResult = localResult, ControllerResult = resultCode };
        }

        /// <summary>
        /// Closes whatever file the device has open; the request carries only the address.
        /// </summary>
        internal async Task<Common.FileServiceResult> RequestCloseFile()
        {
            if (!IsConnectionValid(DeviceConnection))
            {
                _logger.Warn("Invalid DeviceConnection");
                return new Common.FileServiceResult() { LocalResult = FileOperationsErrorCode.NoDeviceConnected };
            }
            _logger.Info($"{nameof(RequestCloseFile)} on {DeviceConnection.DeviceInformation.SerialNumber}");

            FileOperationsErrorCode localResult = FileOperationsErrorCode.None;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            // A default token cannot be canceled, so the close is still attempted after the
            // caller's token has fired.
            CancellationToken cancellationToken = default(CancellationToken);
            CloseFormatter packetFormatter = new CloseFormatter();
            packetFormatter.CreatePacket(DeviceConnection.Address);
            packetFormatter.CompletePacket();
            try
            {
                resultCode = (await TransmitFileOperationPacket(RequestedFileOperation.Close, packetFormatter.Packet, cancellationToken)).r;
                if (resultCode == FileOperationResultCode.Success)
                {
                    localResult = FileOperationsErrorCode.Success;
                }
                else
                {
                    // Any code other than Success, including Invalid after a timeout, maps to
                    // FailedToClose.
                    localResult = FileOperationsErrorCode.FailedToClose;
                }

            }
            catch (OperationCanceledException)
            {
                localResult = FileOperationsErrorCode.Canceled;
            }
            catch (InvalidOperationException)
            {
                localResult = FileOperationsErrorCode.OperationInProgress;
            }

            _logger.Info($"[{resultCode}] {nameof(RequestCloseFile)}");

            return new Common.FileServiceResult() { LocalResult = localResult, ControllerResult = resultCode };
        }

        /// <summary>
        /// Central send-and-wait. It claims the operation slot, sends the packet, and waits for the
        /// routed response or for OperationTimeoutMs, then releases the slot. The result is Invalid
        /// when nothing usable arrived.
        /// </summary>
        internal async Task<(FileOperationResultCode r, ReceivedPacket p)> TransmitFileOperationPacket(RequestedFileOperation operation, Packet packet, CancellationToken cancellationToken)
        {
            ReceivedPacket responsePacket = null;
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            // Allows exactly one send. The post-decrement in the loop condition turns 1 into 0,
            // and the next check of 0 > 0 fails.
            short attemptsLeft = 1;
            // Holds the connection state last checked. The loop condition refreshes it only when
            // the earlier conditions pass, so it is not rechecked after the attempts run out.
            bool validConnection = IsConnectionValid(DeviceConnection);

            // The slot is claimed before sending so the packet handler knows which response type
            // to deliver. A busy slot throws without sending anything.
            if (!TrySetOperationRequest(operation))
            {
                _logger.Warn($"File Operation already in progress. Skipping transmit [{packet.Type}] packet for [{operation}]");
                throw new InvalidOperationException("Operation In Progress");
            }

            // Stops on a non-Invalid result, on cancellation, when attempts run out, or when the
            // connection is down. A CRC failure or an unknown code leaves the result Invalid, so
            // another attempt would follow if any were left.
            while (resultCode == FileOperationResultCode.Invalid && !cancellationToken.IsCancellationRequested && attemptsLeft-- > 0 && (validConnection = IsConnectionValid(DeviceConnection)))
            {
                // A failed send uses up an attempt just like a timeout.
                if (DeviceConnection?.Send(packet) == true)
                {
                    // This source cancels the delay once the response wins, so the Task.Delay
                    // timer is not left running.
                    using (CancellationTokenSource delayCancellationTokenSource = new CancellationTokenSource())
                    {
                        var receiveTask = _receiveCompletionSource.Task;
                        // The caller's token is not observed during this wait, so cancellation
                        // takes effect only after the response arrives or the timeout elapses.
                        var completedTask = await Task.WhenAny(_receiveCompletionSource.Task, Task.Delay(OperationTimeoutMs, delayCancellationTokenSource.Token));

                        if (receiveTask == completedTask)
                        {
                            delayCancellationTokenSource.Cancel();

                            // The task has already completed, so Result returns the packet without
                            // blocking.
                            responsePacket = _receiveCompletionSource.Task.Result;
                            // Null packets, CRC mismatches and unknown codes come back as Invalid.
                            resultCode = GetResultFromPacket(responsePacket);

                            // Goes back to the loop condition, which ends the loop for any result
                            // other than Invalid.
                            continue;
                        }

                        _logger.Warn($"Timed out waiting for [{operation}] result. Attempts Left ({attemptsLeft})");
                    }
                }
                else
                {
                    _logger.Warn($"Send failed for [{packet.Type}] packet for [{operation}]. Attempts Left ({attemptsLeft})");
                }
            }

            // Released before the cancellation check, so a canceled call still frees the slot for
            // the close request that follows it.
            ClearOperationRequest();

            // Cancellation takes precedence over any result already received.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn($"Cancelled [{packet.Type}] packet transmit for [{operation}]");
                throw new OperationCanceledException(cancellationToken);
            }

            // A dropped connection is only logged; the caller sees the Invalid result code.
            if (!validConnection)
            {
                _logger.Warn($"Invalid [{nameof(DeviceConnection)}]. Could not transmit [{packet.Type}] packet for [{operation}]");
            }
            return (resultCode, responsePacket);
        }
        /// <summary>
        /// Decodes the result only after the packet's CRC verifies. A null packet, a CRC mismatch
        /// or a byte that matches no defined code gives Invalid, and each of these is logged.
        /// </summary>
        internal FileOperationResultCode GetResultFromPacket(ReceivedPacket responsePacket)
        {
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            if (responsePacket != null)
            {
                if (responsePacket.Packet.VerifyPacketCrc())
                {
                    resultCode = GetFileOperationResultCodeFromPacket(responsePacket);
                    if (resultCode != FileOperationResultCode.Success)
                    {
                        _logger.Warn($"Failed [{nameof(GetResultFromPacket)}]! [{resultCode}] for [{responsePacket.Packet.Type}] response packet");
                    }
                }
                else
                {
                    _logger.Warn($"Failed [{nameof(GetResultFromPacket)}]! Failed CRC Check for [{responsePacket.Packet.Type}] response packet. " +
                        $"[{responsePacket.Packet.Crc} | {responsePacket.Packet.CalculatedCrc}]");
                }
            }
            else
            {
                _logger.Warn($"Failed [{nameof(GetResultFromPacket)}]! Response packet is null");
            }

            return resultCode;
        }
        /// <summary>
        /// Appends the entries parsed from one response. A null result from the parser counts as
        /// failure, and entries added from earlier packets stay in the list.
        /// </summary>
        private bool TryAddPartialDirectoryListingFromPacket(List<ControllerFileInformation> filesList, ReceivedPacket responsePacket)
        {
            bool listingSuccess = false;

            var packetFilesList = DirectoryListingParser.GetDirectoryListing(responsePacket.Packet);

            if (packetFilesList != null)
            {
                filesList.AddRange(packetFilesList);
                listingSuccess = true;
            }
            else
            {
                _logger.Warn("Could not parse directory listing from packet!");
            }

            return listingSuccess;
        }
        /// <summary>
        /// The slot is busy if either field is set. On success it records the operation and creates
        /// a new completion source, so each wait starts on an uncompleted task.
        /// </summary>
        private bool TrySetOperationRequest(RequestedFileOperation operation)
        {
            // The check and the set are made under one lock, so two operations started at once
            // cannot both be accepted.
            lock (_operationRequestLock)
            {
                if (_receiveCompletionSource != null || _requestedFileOperation != RequestedFileOperation.None)
                {
                    return false;
                }

                _requestedFileOperation = operation;
                _receiveCompletionSource = new TaskCompletionSource<ReceivedPacket>();

                return true;
            }
        }
        /// <summary>
        /// Resets both fields so the next TrySetOperationRequest can succeed; it only logs when a
        /// field was already clear.
        /// </summary>
        private void ClearOperationRequest()
        {
            if (_receiveCompletionSource == null)
            {
                _logger.Warn($"{nameof(_receiveCompletionSource)} is already null");
            }
            else
            {
                _receiveCompletionSource = null;
            }

            if (_requestedFileOperation == RequestedFileOperation.None)
            {
                _logger.Warn($"Requested Operation is already [{RequestedFileOperation.None}]");
            }
            else
            {
                _requestedFileOperation = RequestedFileOperation.None;
            }
        }
        #endregion

        #region static methods
        /// <summary>
        /// A null connection counts as not connected; otherwise the connection's own
        /// ConnectionStatus flag decides.
        /// </summary>
        private static bool IsConnectionValid(IDeviceConnection deviceConnection)
        {
            if (deviceConnection == null)
            {
                return false;
            }

            return deviceConnection.ConnectionStatus;
        }

        /// <summary>
        /// Reads the first payload byte as the result code. Returns Invalid when the packet or
        /// payload is missing, the payload is empty, or the byte matches no defined
        /// FileOperationResultCode.
        /// </summary>
        private static FileOperationResultCode GetFileOperationResultCodeFromPacket(ReceivedPacket packet)
        {
            FileOperationResultCode resultCode = FileOperationResultCode.Invalid;
            if (packet?.Packet?.GetPayload().Count() > 0)
            {
                byte rawResult = packet.Packet.GetPayload().First();
                if (Enum.IsDefined(typeof(FileOperationResultCode), (int)rawResult))
                {
                    resultCode = (FileOperationResultCode)rawResult;
                }
            }
            return resultCode;
        }
        /// <summary>
        /// List order decides the outcome. When every entry is Success the first one is returned;
        /// otherwise the first non-Success entry is. Example: open Success, chunk Canceled, close
        /// Success gives Canceled.
        /// </summary>
        private static Common.FileServiceResult GetFileServiceResultFromMany(List<Common.FileServiceResult> results)
        {
            if (!results.Any(x => x.LocalResult != FileOperationsErrorCode.Success))
            {
                return results.FirstOrDefault();
            }

            return results.FirstOrDefault(x => x.LocalResult != FileOperationsErrorCode.Success);
        }

        #endregion

        /// <summary>
        /// Called when a packet is ready. This function checks to see if a given _requestedFileOperation is underway before forwarding
        /// a response packet to it.
        /// </summary>
        /// <param name="packetReceivedEventArgs">A packet from the device, this is ignored if a _requestedFileOperation is not underway.</param>
        private void _deviceConnection_PacketReceived(IDeviceConnection device, PacketReceivedEventArgs packetReceivedEventArgs)
        {
            // With no pending operation every packet is ignored, and the completion source is not
            // touched.
            if (_requestedFileOperation == RequestedFileOperation.None)
            {
                return;
            }

            // Packets from any connection other than the current one are ignored.
            if (device == null || device != DeviceConnection)
            {
                return;
            }

            if (packetReceivedEventArgs == null || packetReceivedEventArgs.ReceivedPacket == null || packetReceivedEventArgs.ReceivedPacket.Packet == null)
            {
                return;
            }

            bool handlePacket = false;
            ReceivedPacket receivedPacket = packetReceivedEventArgs.ReceivedPacket;
            // The operation is read once so that all the type checks below compare against the
            // same value.
            RequestedFileOperation operation = _requestedFileOperation;
            // Routing by type: a read waits for FileReadResponse, a write waits for
            // FileWriteResponse, and open, close, remove, listing and format wait for
            // FileOperationResponse. A response of the wrong type, such as a FileOperationResponse
            // during a read, is dropped.
            switch (receivedPacket.Packet.Type)
            {
                case PacketType.FileOperationResponse:
                    // packet requests are not handled here, but FileOperationResponse packets are routed to the opertion issuing the file managment request
                    handlePacket |= (operation == RequestedFileOperation.OpenToRead);
                    handlePacket |= (operation == RequestedFileOperation.OpenToWrite);
                    handlePacket |= (operation == RequestedFileOperation.Close);
                    handlePacket |= (operation == RequestedFileOperation.Remove);
                    handlePacket |= (operation == RequestedFileOperation.DirectoryListing);
                    handlePacket |= (operation == RequestedFileOperation.FormatNand);
                    break;
                case PacketType.FileWriteResponse:
                    handlePacket |= (operation == RequestedFileOperation.Write);
                    break;
                case PacketType.FileReadResponse:
                    handlePacket |= (operation == RequestedFileOperation.Read);
                    break;
            }

            if (handlePacket)
            {
                // The completion source can be cleared between the check of
                // _requestedFileOperation and this point, or while it is used here, so it is read
                // once.
                var receiveCompletionSource = _receiveCompletionSource;
                if (receiveCompletionSource == null)
                {
                    _logger.Warn($"Receive event is null. Unhandled [{receivedPacket.Packet.Type}] packet. ");
                }
                else if (receiveCompletionSource.Task.IsCanceled)
                {
                    _logger.Warn($"Receive event has been cancelled. Unhandled [{receivedPacket.Packet.Type}] packet");
                }
                else if (!receiveCompletionSource.TrySetResult(receivedPacket))
                {
                    _logger.Warn($"Unable to set receive event result. Unhandled [{receivedPacket.Packet.Type}] packet");
                }
            }
        }
    }
}
