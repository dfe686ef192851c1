/*
 * Serves the device file API under api-v1/files: listing, downloading (single, zipped or converted
 * to CSV from data logs), uploading and deleting files on a connected device, plus progress
 * polling, cancellation and streaming of prepared download files from the temp folder. Each device
 * route builds or binds a DeviceConnectionModel, answers 400 when validation fails or the
 * connection manager returns no device, and otherwise runs its controller call through
 * ExecuteFileOperation. That method locks the device, runs the call and releases the lock in a
 * finally block. Results are returned as JSON strings rather than through content negotiation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using RenviRio.Communication;
using RenviRio.FileOperations;
using RenviRio.Parameters;
using RenviRio.Protocol;
using Common.Logging;
using Common.Tools;
using Nancy.ModelBinding;
using Nancy;
using Nancy.Validation;
using Newtonsoft.Json;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;
using WindToolsWebService.Validators;

namespace WindToolsWebService.Modules
{
    /// <summary>
    /// All routes are registered in the constructor, and their handlers capture the injected
    /// controllers held in the fields below.
    /// </summary>
    public class FileOperationsModule : NancyModule
    {
        /// <summary>
        /// Resolves a DeviceConnectionModel to a live device; a null result is reported to the
        /// client as "Device can not be found".
        /// </summary>
        private IDeviceConnectionManagerController _deviceConnectionManagerController;
        private IFileOperationsController _fileOperationsController;
        private IDeviceOperationsController _deviceOperationsController;
        private IConfigurationController _configurationController;
        /// <summary>
        /// Used by ExecuteFileOperation to trace device locking and release.
        /// </summary>
        private readonly ILog _logger;

        public FileOperationsModule(IDeviceConnectionManagerController deviceConnectionManagerController,
                                    IFileOperationsController fileOperationsController,
                                    IDeviceOperationsController deviceOperationsController,
                                    IConfigurationController configurationController,
                                    ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<FileOperationsModule>();
            _deviceConnectionManagerController = deviceConnectionManagerController;
            _fileOperationsController = fileOperationsController;
            _deviceOperationsController = deviceOperationsController;
            _configurationController = configurationController;

            // Listing takes the connection details from the query string, not the body; if
            // ConnectionType is missing or unparseable, TryParse leaves connectionType at the
            // enum's default value and the validator decides whether that is acceptable.
            Get("api-v1/files", async (parameters, ct) =>
            {
                // Parse the connection model from the querystring
                Enum.TryParse<DeviceConnectionType>(Request.Query.ConnectionType, out DeviceConnectionType connectionType);
                var model = new DeviceConnectionModel
                {
                    SerialNumber = Request.Query.SerialNumber,
                    DeviceName = Request.Query.DeviceName,
                    ConnectionType = connectionType
                };

                // Validate the model
                var validator = new DeviceConnectionModelValidator();
                // Storing the result in the module's ModelValidationResult property lets the
                // failure branch return it as the 400 body.
                ModelValidationResult = validator.Validate(model);

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(ModelValidationResult);
                }

                // Obtain the device using the given connection details
                var device = _deviceConnectionManagerController.GetDeviceConnection(model);

                if (device == null)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Device can not be found"
                    });
                }

                // If the device cannot be locked, this still returns 200 with a single entry whose
                // ErrorCodes is Failed and ErrorNotes is "FailDeviceInUse", so clients must
                // inspect the payload.
                return JsonConvert.SerializeObject(await ExecuteFileOperation(device, async () =>
                {
                    return await _fileOperationsController.GetFiles(device);
                }));
            });

            // Synchronous route; it needs no device connection, only the Guid identifying an
            // operation started elsewhere.
            Get("api-v1/files/progress", parameters =>
            {
                if (Request.Query.Guid == null)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "You must include the 'Guid' as a parameter"
                    });
                }

                // The returned object is serialized as is; a null from the controller becomes the
                // JSON text "null".
                var progress = _fileOperationsController.GetCurrentFile(Request.Query.Guid);
                return JsonConvert.SerializeObject(progress);
            });

            // The key names a directory under the system temp path, not a file; the route serves
            // the first file found inside it.
            Get("api-v1/files/download/{key}", parameters =>
            {
                // Both paths go through GetFullPath so segments like ".." are resolved before the
                // containment check, e.g. a key of "..\\other" resolves outside the temp root and
                // fails IsWithinDirectory.
                var tempRoot = Path.GetFullPath(Path.GetTempPath());
                string filePath = Path.GetFullPath(Path.Combine(tempRoot, (string)parameters.key));
                // The path must resolve below the temp root and name an existing directory; either
                // failure gets the same not-found message.
                if (!IsWithinDirectory(tempRoot, filePath) || !Directory.Exists(filePath))
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "The file requested for download was not found"
                    });
                }

                // Get the first file in the directory
                string[] filesInDirectory = Directory.GetFiles(filePath);
                // An empty directory, which is what remains after a previous download has deleted
                // its file, is reported as not found.
                if (filesInDirectory.Length == 0 || !File.Exists(filesInDirectory[0]))
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "The file requested for download was not found"
                    });
                }

                // The stream factory runs only when Nancy writes the response; DeleteOnClose
                // removes the file once streaming finishes, so each successful request consumes
                // the file, and FileShare.None blocks other opens meanwhile. The attachment name
                // comes from GetFileName.
                return new Nancy.Responses.StreamResponse(() =>
                        new FileStream(filesInDirectory[0], FileMode.Open, FileAccess.Read, FileShare.None, 4096,
                            FileOptions.DeleteOnClose),
                    Nancy.MimeTypes.GetMimeType(filesInDirectory[0])).AsAttachment(GetFileName(filesInDirectory[0]));
            });

            // Both the connection model and the file list are bound from the same request body,
            // and only the resulting ModelValidationResult is checked afterwards.
            Post("api-v1/files/download", async (parameters, ct) =>
            {
                var model = this.BindAndValidate<DeviceConnectionModel>();
                var fileModels = this.BindAndValidate<List<FileOperationsModel>>();

                // Validate
                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(ModelValidationResult);
                }

                // Obtain the device using the given connection details
                var device = _deviceConnectionManagerController.GetDeviceConnection(model);

                if (device == null)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Device can not be found"
                    });
                }

                // Exactly one file goes to DownloadFile; any other count, including zero, goes to
                // the zip path.
                if (fileModels.Count == 1)
                {
                    return JsonConvert.SerializeObject(await ExecuteFileOperation(device, async () =>
                    {
                        return await _fileOperationsController.DownloadFile(device, fileModels);
                    }));
                }

                return JsonConvert.SerializeObject(await ExecuteFileOperation(device, async () =>
                {
                    return await _fileOperationsController.DownloadFilesZip(device, fileModels);
                }));
            });

            // Connection details are bound from the request, while file contents come from the
            // multipart file collection.
            Post("api-v1/files/upload", async (parameters, ct) =>
            {
                var model = this.BindAndValidate<DeviceConnectionModel>();

                // Validate
                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(ModelValidationResult);
                }

                // Obtain the device using the given connection details
                var device = _deviceConnectionManagerController.GetDeviceConnection(model);

                if (device == null)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Device can not be found"
                    });
                }

                var files = Context.Request.Files;

                // At least one posted file is required before any device lock is attempted.
                if (files == null || !files.Any())
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "You must include a file in the request"
                    });
                }

                // Convert the files to the file operations models
                var fileModels = new List<FileOperationsModel>();
                // Each uploaded file is fully buffered into a byte array, so the whole upload is
                // held in memory before the device is locked; the posted file name becomes the
                // model's FileName.
                foreach (var file in files)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        file.Value.CopyTo(memoryStream);
                        fileModels.Add(new FileOperationsModel
                        {
                            FileName = file.Name,
                            FileContents = memoryStream.ToArray()
                        });
                    }
                }

                return JsonConvert.SerializeObject(await ExecuteFileOperation(device, async () =>
                {
                    return await _fileOperationsController.UploadFiles(device, fileModels);
                }));
            });

            // The bound file models are passed unchanged to RemoveFiles; the controller decides
            // how each entry is matched on the device.
            Post("api-v1/files/delete", async (parameters, ct) =>
            {
                var model = this.BindAndValidate<DeviceConnectionModel>();
                var fileModels = this.BindAndValidate<List<FileOperationsModel>>();

                // Validate
                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(ModelValidationResult);
                }

                // Obtain the device using the given connection details
                var device = _deviceConnectionManagerController.GetDeviceConnection(model);

                if (device == null)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Device can not be found"
                    });
                }

                return JsonConvert.SerializeObject(await ExecuteFileOperation(device, async () =>
                {
                    return await _fileOperationsController.RemoveFiles(device, fileModels);
                }));
            });

            // Uses plain Bind without validation because only the Guid is needed; no device lookup
            // or lock is done, so a cancel can be sent while ExecuteFileOperation holds the device
            // for another request.
            Post("api-v1/files/cancel", parameters =>
            {
                var model = this.Bind<DeviceConnectionModel>();

                if (model.Guid == null)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "You must include the 'Guid' as a parameter"
                    });
                }

                _fileOperationsController.CancelFileOperation(model.Guid);
                // Returns 200 once CancelFileOperation returns, without reporting whether a
                // matching operation existed.
                return Nancy.HttpStatusCode.OK;
            });

            // Data log conversion additionally receives the parameter descriptions from the app
            // configuration, in their configured order, for the controller's use during CSV
            // conversion.
            Post("api-v1/files/datalog", async (parameters, ct) =>
            {
                var model = this.BindAndValidate<DeviceConnectionModel>();
                var fileModels = this.BindAndValidate<List<FileOperationsModel>>();

                // Validate
                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(ModelValidationResult);
                }

                // Obtain the device using the given connection details
                var device = _deviceConnectionManagerController.GetDeviceConnection(model);

                if (device == null)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(new ErrorModel
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Device can not be found"
                    });
                }

                // Obtain a list of the parameter descriptors
                var parameterDescriptions = _configurationController.AppConfig.Parameters
                    .Select(x => x.Description).ToList();

                return JsonConvert.SerializeObject(await ExecuteFileOperation(device, async () =>
                {
                    return await _fileOperationsController.DownloadConvertDataLogsToCsv(device, fileModels, parameterDescriptions);
                }));
            });
        }

        /// <summary>
        /// Appending a separator to the root stops sibling folders from matching: with root
        /// "C:\\Temp\\", "C:\\Temp2\\x" is rejected while "C:\\Temp\\abc" passes. A path equal to
        /// the root itself, with no trailing separator, also fails. The comparison is ordinal, so
        /// it is case-sensitive.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            var root = baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            return path.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Gives zip and csv downloads a descriptive timestamped name built from local time, e.g.
        /// "x.csv" becomes "DataLogs_" plus yyyyMMddHHmmss plus ".csv"; any other extension,
        /// including ".ZIP" in another case, keeps the original file name.
        /// </summary>
        private static string GetFileName(string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(fileName);

            var date = DateTime.Now.ToString("yyyyMMddHHmmss");

            switch (extension)
            {
                case ".zip":
                    fileName = "ControllerFiles_" + date + extension;
                    break;
                case ".csv":
                    fileName = "DataLogs_" + date + extension;
                    break;
            }

            return fileName;
        }

        /// <summary>
        /// Wraps a controller call in the device lock. The result starts as a single failure entry
        /// and is replaced only if LockDevice succeeds and func completes; an exception from func
        /// propagates to the caller after the lock is released.
        /// </summary>
        private async Task<object> ExecuteFileOperation(IDeviceConnection device,
            Func<Task<List<FileOperationsModel>>> func)
        {
            var result = new List<FileOperationsModel>()
            {
                new FileOperationsModel()
                {
                    ErrorCodes = FileOperationsErrorCode.Failed,
                    ErrorNotes = "FailDeviceInUse"
                }
            };

            // Logging reads device.DeviceInformation.SerialNumber, so the device passed in must
            // have its information populated.
            _logger.Info("Attempting to lock device " + device.DeviceInformation.SerialNumber);
            // Attempt to lock the device
            if (await _deviceOperationsController.LockDevice(device))
            {
                try
                {
                    _logger.Info($"Locked device, starting file operation.");
                    result = await func.Invoke();
                }
                finally
                {
                    // Release the device
                    _logger.Info("Releasing device " + device.DeviceInformation.SerialNumber);
                    // Runs in finally so a throwing operation cannot leave the device locked for
                    // later requests.
                    _deviceOperationsController.ReleaseDevice(device);
                }
            }

            return result;
        }
    }
}
