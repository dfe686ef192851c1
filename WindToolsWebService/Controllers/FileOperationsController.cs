/*
 * Runs file operations on a device through a file service from the worker factory and records each
 * file's outcome on the models passed in. For each device, keyed by its connection guid, it keeps
 * the model of the file being processed, whose Progress is updated from the service's progress
 * events. It also keeps a cancellation source for each device, which downloads and uploads replace
 * when they start and CancelFileOperation trips. Downloads write into a new guid-named folder
 * under the system temp path, and that guid is set as each model's DownloadKey so GetTempFileName
 * can later find the file. Several files are either zipped or parsed into one CSV. Loops check for
 * cancellation before each file and mark the remaining files Canceled.
 */
using Common.Logging;
using Common.Tools;
using RenviRio.Communication;
using RenviRio.Datalogs;
using RenviRio.FileOperations;
using RenviRio.FileOperations.Common;
using RenviRio.FileOperations.EventArgs;
using RenviRio.Parameters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WindToolsService.Common;

namespace WindToolsWebService.Controllers
{
    public class FileOperationsController : IFileOperationsController
    {
        private IWorkerFactory _workerFactory;
        /// <summary>
        /// Maps a device guid to the model being processed on it; GetCurrentFile and the progress
        /// handler read it.
        /// </summary>
        private ConcurrentDictionary<string, Models.FileOperationsModel> _currentFile;
        private ILog _logger;
        /// <summary>
        /// One source per device guid; ResetCancellationTokenSource replaces it at the start of
        /// each download or upload.
        /// </summary>
        private ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokenSource;

        /// <summary>
        /// FileOperationsController constructor
        /// </summary>
        /// <param name="workerFactory"></param>
        /// <param name="logProvider"></param>
        public FileOperationsController(IWorkerFactory workerFactory, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<FileOperationsController>();
            _workerFactory = workerFactory;
            _currentFile = new ConcurrentDictionary<string, Models.FileOperationsModel>();
            _cancellationTokenSource = new ConcurrentDictionary<string, CancellationTokenSource>();
        }

        /// <summary>
        /// Each call gets a service from the factory and attaches a new progress handler bound to
        /// this device's guid, so progress goes to that device's current file.
        /// </summary>
        private IFileService GetFileService(IDeviceConnection device)
        {
            var fileService = _workerFactory.GetFileOperationService(device);

            //Hook up Progress Handler
            FileOpProgressReportHandler progressReportHandler = 
                (int progress, FileOperationArguments eventArgs) => { FileService_ReportProgress(progress, eventArgs, Models.DeviceConnectionModel.GetDeviceConnectionGuid(device)); };

            fileService.ReportProgress += progressReportHandler;

            return fileService;
        }

        /// <summary>
        /// Gets a listing of the files on the current connected device
        /// </summary>
        /// <returns>string with JSON. List\FileOperationsModel\</returns>
        public async Task<List<Models.FileOperationsModel>> GetFiles(IDeviceConnection device)
        {
            var devicefiles = await GetFileService(device).ListDirectoryAsync(CancellationToken.None);

            List <Models.FileOperationsModel> files = new List<Models.FileOperationsModel>();

            // The listing holds the file entries; each is turned into a model.
            foreach (var file in devicefiles.Listing ?? new List<ControllerFileInformation>())
            {
                files.Add(Models.FileOperationsModel.Create(file));
            }

            return files;
        }


        /// <summary>
        /// Downloads a specific file from the controller
        /// </summary>
        /// <param name="file">A list of FileOperationModels to download from the controller</param>
        /// <returns>A List of file operations models, that also includes a single file downloaded, and sets the downloadkey</returns>
        public async Task<List<Models.FileOperationsModel>> DownloadFile(IDeviceConnection device, List<Models.FileOperationsModel> file)
        {
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);

            // Only the first model in the list is used; it becomes the device's current file so
            // that progress events update it.
            _currentFile.AddOrUpdate(Models.DeviceConnectionModel.GetDeviceConnectionGuid(device), file[0], (k, v) => file[0]);

            string downloadKey = Guid.NewGuid().ToString();
            // A new guid names both the folder and the DownloadKey, so each download gets its own
            // folder.
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), downloadKey));

            using (MemoryStream controllerFileStream = new MemoryStream())
            {
                // GetTempFileName throws ArgumentException for a name that would resolve outside
                // the folder, and it does so before the device is read.
                using (BinaryWriter writer = new BinaryWriter(File.Open(GetTempFileName(downloadKey, file[0].FileName), FileMode.Create)))
                {
                    // The token is fetched after the reset, so it belongs to the source this
                    // operation just created.
                    CancellationToken ct = _cancellationTokenSource[Models.DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
                    file[0].DownloadKey = downloadKey;
                    SetResult(file[0], await fileService.ReadFileAsync(file[0].FileName,
                        controllerFileStream, file[0].FileSize, ct), FileOperationsErrorCode.ReadSuccessful);
                    // The file's bytes are held in memory until the read completes and are then
                    // written to the temp file in one call.
                    writer.Write(controllerFileStream.ToArray());
                }
            }

            return file;
        }

        /// <summary>
        /// Downloads one or more files from the controller
        /// </summary>
        /// <param name="files">A list of FileOperationModels to download from the controller</param>
        /// <returns>A single FileOperationModel, that also includes a single zip folder downloaded, and sets the downloadkey</returns>
        public async Task<List<Models.FileOperationsModel>> DownloadFilesZip(IDeviceConnection device, List<Models.FileOperationsModel> files)
        {
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);
            CancellationToken ct = _cancellationTokenSource[Models.DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
            string deviceGuid = Models.DeviceConnectionModel.GetDeviceConnectionGuid(device);

            // TryAdd only makes sure the guid has an entry; each file then replaces it as it
            // becomes current.
            _currentFile.TryAdd(deviceGuid, new Models.FileOperationsModel());

            string key = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), key));

            using (FileStream zipFileStream = new FileStream(GetTempFileName(key, "ControllerFiles.zip"), FileMode.Create))
            {
                // With leaveOpen false, disposing the archive also closes the file stream; the zip
                // is complete only once the archive is disposed.
                using (ZipArchive zipArchive = new System.IO.Compression.ZipArchive(zipFileStream, ZipArchiveMode.Create, false))
                {
                    int filesIndex = 0;
                    foreach (var file in files)
                    {
                        // Cancellation is checked between files; the file being read only sees it
                        // through the token passed to ReadFileAsync.
                        if (!ct.IsCancellationRequested)
                        {
                            _currentFile[deviceGuid] = file;
                            // FileIndex is the zero-based position in the list, so the third file
                            // gets 2.
                            _currentFile[deviceGuid].FileIndex = filesIndex++;
                            // The entry is created before the read, so a file that fails to read
                            // still appears in the zip.
                            ZipArchiveEntry zipEntry = zipArchive.CreateEntry(file.FileName);

                            using (MemoryStream controllerFileStream = new MemoryStream())
                            {
                                using (BinaryWriter writer = new BinaryWriter(zipEntry.Open()))
                                {
                                    file.DownloadKey = key;
                                    SetResult(file, await fileService.ReadFileAsync(file.FileName,
                                                        controllerFileStream, file.FileSize, ct), FileOperationsErrorCode.ReadSuccessful);
                                    writer.Write(controllerFileStream.ToArray());
                                }
                            }
                        } 
                        else
                        {
                            file.ErrorCodes = FileOperationsErrorCode.Canceled;
                            _logger.InfoFormat("File download was cancelled by the user");
                        }
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Downloads one or more datalogs and parses the data into a csv text file
        /// </summary>
        /// <param name="files">A list of FileOperationModels to download and convert to csv</param>
        /// <returns>A single FileOperationModel, that also includes a single csv file downloaded, and sets the downloadkey</returns>
        public async Task<List<Models.FileOperationsModel>> DownloadConvertDataLogsToCsv(IDeviceConnection device,
            List<Models.FileOperationsModel> files, List<ParameterDescriptor> parameterDescriptors)
        {
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);
            CancellationToken ct = _cancellationTokenSource[Models.DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
            string deviceGuid = Models.DeviceConnectionModel.GetDeviceConnectionGuid(device);

            _currentFile.TryAdd(deviceGuid, new Models.FileOperationsModel());

            string key = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), key));

            // The list returned is this sorted copy, not the input, and a CSV result model is
            // appended to it.
            List<Models.FileOperationsModel> sortedfiles = files.OrderBy(x => x.FileName).ToList();
            
            // Stays null when no file was read successfully, which CreateCsvFileOperationsModel
            // reports as NoDataToProcess.
            DataLogResult datalogResult = null;

            using (StreamWriter writer = new StreamWriter(File.Open(
                GetTempFileName(key, "DataLog.csv"), FileMode.Create)))
            {
                List<Stream> streams = new List<Stream>();
                // The files read successfully, in the order of streams, which is the order of the
                // parser's StreamResults.
                List<Models.FileOperationsModel> parsedFiles = new List<Models.FileOperationsModel>();

                //Gets the datalogs
                int filesIndex = 0;
                foreach (Models.FileOperationsModel file in sortedfiles)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        _currentFile[deviceGuid] = file;
                        _currentFile[deviceGuid].FileIndex = filesIndex++;
                        // Each stream stays open until the parser has used it and is disposed in
                        // the cleanup loop.
                        MemoryStream controllerFileStream = new MemoryStream();

                        file.DownloadKey = key;
                        SetResult(file, await fileService.ReadFileAsync(file.FileName,
                                                controllerFileStream, file.FileSize, ct), FileOperationsErrorCode.ReadSuccessful);

                        // Only successful reads reach the parser, so streams and parsedFiles share
                        // an index. For example, with three files where the second fails,
                        // parsedFiles holds the first and third files, and StreamResults[1] refers
                        // to the third file.
                        if (file.ErrorCodes == FileOperationsErrorCode.ReadSuccessful)
                        {
                            streams.Add(controllerFileStream);
                            parsedFiles.Add(file);
                        }
                    }
                    else
                    {
                        file.ErrorCodes = FileOperationsErrorCode.Canceled;
                        _logger.InfoFormat("Datalog download was cancelled by the user");
                    }
                }

                // After a cancellation, nothing is parsed and no CSV model is added, so
                // DataLog.csv is left empty.
                if (!ct.IsCancellationRequested)
                {
                    //Do post processing and save the file
                    if (streams.Count > 0)
                    {
                        // All streams are parsed in one call, which writes one combined CSV text.
                        datalogResult = DataLogParser.Deserialize(streams, parameterDescriptors);
                        writer.Write(datalogResult.ParsedResult);
                    }

                    // This model is added even when no stream was read, and then carries
                    // NoDataToProcess.
                    sortedfiles.Add(CreateCsvFileOperationsModel(datalogResult, parsedFiles));
                }

                //Cleanup
                foreach (var stream in streams)
                {
                    stream.Dispose();
                }
            }

            return sortedfiles;
        }

        /// <summary>
        /// Builds the model that reports the CSV: its size, an error code and notes taken from the
        /// parser's result flags.
        /// </summary>
        private static Models.FileOperationsModel CreateCsvFileOperationsModel(DataLogResult result, List<Models.FileOperationsModel> files)
        {
            string filename = "csv file";

           if (result == null)
           {
                return new Models.FileOperationsModel()
                {
                    FileName = filename,
                    ErrorCodes = FileOperationsErrorCode.NoDataToProcess
                };
            }

           // ASCII counts one byte per character, so a ParsedResult of "a,b" followed by a newline
           // gives a size of 4.
           int fileSize = result.ParsedResult == null ? 0 : Encoding.ASCII.GetByteCount(result.ParsedResult);
            FileOperationsErrorCode errorCode = FileOperationsErrorCode.ReadSuccessful;
            StringBuilder errorNotes = new StringBuilder();

            // The error is a set of flags, so each one present adds its note.
            if (result.ErrorCode == DataLogError.None)
            {
                errorCode = FileOperationsErrorCode.ReadSuccessful;
            }
            if (result.ErrorCode.HasFlag(DataLogError.CorruptData))
            {
                errorCode = FileOperationsErrorCode.CannotProcessFile;
                errorNotes.Append(" - One of more of the datalogs were corrupt. File(s): ");

                // StreamResults is indexed against the files that were read successfully
                // and so passed to the parser.
                for (int i = 0; i < result.StreamResults.Count; i++)
                {
                    if (result.StreamResults[i].HasFlag(DataLogError.CorruptData))
                    {
                        errorNotes.Append(files[i].FileName + " ");
                    }
                }

                errorNotes.AppendLine();
            }
            if (result.ErrorCode.HasFlag(DataLogError.BackfillErrorPowerCycle))
            {
                errorCode = FileOperationsErrorCode.CannotProcessFile;
                errorNotes.AppendLine(" - One of more of the datalogs dates were corrupt because of a powercycle.");
            }
            if (result.ErrorCode.HasFlag(DataLogError.BackfillErrorParameterIDNotFound))
            {
                errorCode = FileOperationsErrorCode.CannotProcessFile;
                errorNotes.AppendLine(" - The parameters in the datalog do not match the current configuration.");
            }

            return new Models.FileOperationsModel()
            {
                FileName = filename,
                ErrorCodes = errorCode,
                FileSize = (uint)fileSize,
                ErrorNotes = errorNotes.ToString()
            };
        }

        /// <summary>
        /// Uploads one or more files to the device
        /// </summary>
        /// <param name="files">A list of FileOperationModels to upload to the controller</param>
        /// <returns>A list of FileOperationModels that were uploaded, and sets the ErrorCodes property to show if the upload was succesful</returns>
        public async Task<List<Models.FileOperationsModel>> UploadFiles(IDeviceConnection device, List<Models.FileOperationsModel> files)
        {
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);
            CancellationToken ct = _cancellationTokenSource[Models.DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
            string deviceGuid = Models.DeviceConnectionModel.GetDeviceConnectionGuid(device);

            _currentFile.TryAdd(deviceGuid, new Models.FileOperationsModel());

            int filesIndex = 0;
            foreach (var file in files)
            {
                if (!ct.IsCancellationRequested)
                {
                    _currentFile[deviceGuid] = file;
                    _currentFile[deviceGuid].FileIndex = filesIndex++;

                    // The stream wraps the model's FileContents bytes, which must not be null.
                    using (MemoryStream fileStream = new MemoryStream(file.FileContents))
                    {
                        // Writes report Success on success, while reads report ReadSuccessful.
                        SetResult(file, await fileService.WriteFileAsync(file.FileName, fileStream, ct), FileOperationsErrorCode.Success);
                    }

                    // Clearing the contents keeps the uploaded bytes out of the model that is
                    // returned.
                    file.FileContents = null;
                }
                else
                {
                    file.ErrorCodes = FileOperationsErrorCode.Canceled;
                    _logger.InfoFormat("File upload was cancelled by the user");
                }
            }

            return files;
        }

        /// <summary>
        /// Removes one or more files from the device
        /// </summary>
        /// <param name="files">The files to remove from the controller</param>
        /// <returns>A list of file operations models that were removed from the controller</returns>
        public async Task<List<Models.FileOperationsModel>> RemoveFiles(IDeviceConnection device, List<Models.FileOperationsModel> files)
        {
            // This operation uses no cancellation source, so CancelFileOperation does not stop it.
            IFileService fileService = GetFileService(device);
            string deviceGuid = Models.DeviceConnectionModel.GetDeviceConnectionGuid(device);

            _currentFile.TryAdd(deviceGuid, new Models.FileOperationsModel());

            int fileIndex = 0;
            foreach (var file in files)
            {
                _currentFile[deviceGuid] = file;
                _currentFile[deviceGuid].FileIndex = fileIndex++;

                SetResult(file, await fileService.RemoveFileAsync(file.FileName, CancellationToken.None), FileOperationsErrorCode.Success);
            }

            return files;
        }

        /// <summary>
        /// Takes the file service's local result as the file's error code (successCode when it
        /// succeeded), and a failure's full result as its notes.
        /// </summary>
        private static void SetResult(Models.FileOperationsModel file, FileServiceResult result, FileOperationsErrorCode successCode)
        {
            // Reads as LocalResult == Success ? successCode : (LocalResult ?? Failed): Success
            // maps to successCode, a null local result becomes Failed, and any other code is kept.
            file.ErrorCodes = result.LocalResult == FileOperationsErrorCode.Success ? successCode : result.LocalResult ?? FileOperationsErrorCode.Failed;
            if (file.ErrorCodes != successCode)
            {
                file.ErrorNotes = result.ToString();
            }
        }

        /// <summary>
        /// This is the event handler that reports progress
        /// </summary>
        /// <param name="percentProgress"></param>
        /// <param name="eventArgs"></param>
        private void FileService_ReportProgress(int percentProgress, FileOperationArguments eventArgs, string deviceGuid)
        {
            // Progress for a device with no current file is dropped.
            if (_currentFile.ContainsKey(deviceGuid))
            {
                _currentFile[deviceGuid].Progress = percentProgress;
            }
        }

        private void ResetCancellationTokenSource(IDeviceConnection device)
        {
            string deviceGuid = Models.DeviceConnectionModel.GetDeviceConnectionGuid(device);

            // The old source is disposed before it is replaced, and a new one is always added
            // after.
            if (_cancellationTokenSource.TryRemove(deviceGuid, out var cancelSrc))
            {
                cancelSrc.Dispose();
            }
            _cancellationTokenSource.TryAdd(deviceGuid, new CancellationTokenSource());
        }

        /// <summary>
        /// Returns the model being processed on the device, or a blank model when the device has
        /// none.
        /// </summary>
        public Models.FileOperationsModel GetCurrentFile(string deviceGuid)
        {          
            if (_currentFile.TryGetValue(deviceGuid, out var currentFile))
            {
                return currentFile;
            }
            else
            {
                //Return default file on fail
                return new Models.FileOperationsModel();
            }

        }


        /// <summary>
        /// Gets the fulll path of the file in temp for the controller file operaitons
        /// </summary>
        /// <returns></returns>
        public string GetTempFileName(string guid, string fileName = "ControllerFiles.zip")
        {
            // GetFullPath resolves ".." segments, and the trailing separator makes the prefix
            // check exact, so a folder "abc" is not matched by "abcd".
            string tempRoot = WithTrailingSeparator(Path.GetFullPath(Path.GetTempPath()));
            string folder = WithTrailingSeparator(Path.GetFullPath(Path.Combine(tempRoot, guid)));
            string fullPath = Path.GetFullPath(Path.Combine(folder, fileName));

            // Throws when the guid leaves the temp root, when the file name leaves the folder
            // (such as "..\x.zip"), or when the name resolves to the folder itself, as an empty
            // name does. The comparison is ordinal and case-sensitive.
            if (!folder.StartsWith(tempRoot, StringComparison.Ordinal) ||
                !fullPath.StartsWith(folder, StringComparison.Ordinal) ||
                fullPath.Length == folder.Length)
            {
                throw new ArgumentException($"Invalid file name: {fileName}", nameof(fileName));
            }

            return fullPath;
        }

        private static string WithTrailingSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Cancel the currently running file operation
        /// </summary>
        public void CancelFileOperation(string deviceGuid)
        {
            // Does nothing for an unknown guid; Cancel only sets the token, and the running loop
            // sees it at the next file.
            if (_cancellationTokenSource.TryGetValue(deviceGuid, out var cancellationTokenSource))
            {
                cancellationTokenSource.Cancel();
            }
        }
    }
}
