using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Tools;
using RenviRio.BulkOperations.DataModels;
using RenviRio.Communication;
using RenviRio.FileOperations;
using RenviRio.FileOperations.Common;
using RenviRio.FileOperations.EventArgs;
using RenviRio.Parameters;
using RenviRio.Reprogramming;
using Common.Logging;
using RenviRio.Protocol;

namespace RenviRio.BulkOperations
{
    /// <summary>
    /// Runs a validated bulk package step by step against connected controllers: reprogramming,
    /// file transfers, parameter reads and writes, and config file copies. Progress goes out
    /// through BulkUpdateProgressEvent, and SkipNextStep lets a caller abandon a step that is
    /// waiting for a device.
    /// </summary>
    public class BulkOperationsManager : IBulkOperationsManager
    {
        private const string _success = "Success";
        private const string _fail = "Fail";
        /// <summary>
        /// Poll interval in WaitForDeviceConnection; the same value is also passed as the last
        /// argument of the parameter set and get requests.
        /// </summary>
        private const int _waitForDeviceMS = 500;
        /// <summary>
        /// The reboot wait is split into this many slices, so WaitAndSendUpdate reports progress 51
        /// times (0/50 through 50/50).
        /// </summary>
        private const int _waitSlices = 50;

        private readonly IDeviceIndexer _deviceIndexer;
        private readonly IReprogrammer _reprogrammer;
        private readonly IParameterManager _parameterManager;
        private readonly IFileService _fileService;
        private readonly ILog _logger;
        /// <summary>
        /// Holds the skip source for the order step now running; it is null when no bulk run is
        /// active, which SkipNextStep tolerates.
        /// </summary>
        private CancellationTokenSource _skipTokenSource = null;
        /// <summary>
        /// Total reboot wait spread over _waitSlices; 3000 ms / 50 gives a 60 ms delay per slice.
        /// Being internal, it can be shortened from inside the assembly.
        /// </summary>
        internal int _controllerRebootWaitms = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;

        /// <summary>
        /// Carries stage and step updates; several handlers reuse and change one event instance in
        /// place, so subscribers should copy any values they need to keep.
        /// </summary>
        public event EventHandler<StepUpdateEvent> BulkUpdateProgressEvent;

        public BulkOperationsManager(
            IDeviceIndexer deviceIndexer,
            IReprogrammer reprogrammer,
            IFileService fileService,
            IParameterManager parameterManager,
            ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<BulkOperationsManager>();
            _deviceIndexer = deviceIndexer;
            _reprogrammer = reprogrammer;
            _parameterManager = parameterManager;
            _fileService = fileService;
        }

        /// <summary>
        /// Validation only: the package is parsed and checked against the parameter manager and
        /// device indexer, and only the result is returned, without executing anything.
        /// </summary>
        public ParseAndValidateResult ParseAndValidateBulkFile(Stream zipStream)
        {
            ZipArchive zippedFolder = new ZipArchive(zipStream, ZipArchiveMode.Read);
            return BulkParserHelper.ParseAndValidateBulkFile(zippedFolder, _parameterManager, _deviceIndexer, _logger, out var validatedInstructions);
        }

        /// <summary>
        /// Parses the package again rather than reusing an earlier validation, so the zip stream
        /// must still be readable and positioned for ZipArchive to open it.
        /// </summary>
        public async Task<ParseAndValidateResult> ExecuteBulkUpdate(Stream zipStream, CancellationToken cancellationToken)
        {
            var zippedFolder = new ZipArchive(zipStream, ZipArchiveMode.Read);
            var result = BulkParserHelper.ParseAndValidateBulkFile(zippedFolder, _parameterManager, _deviceIndexer, _logger, out var validatedInstructions);
            // A failed validation returns before any device is touched or any progress event is
            // raised.
            if (!result.ValidationSuccess)
            {
                return result;
            }
            // For the length of the run, each progress event is folded into result.StageUpdates,
            // so the returned result carries the stage history as well as the validation outcome.
            EventHandler<StepUpdateEvent> updateHandler = (sender, e) => { result.StageUpdates.Update(e); };
            BulkUpdateProgressEvent += updateHandler;
            // The archive stays open through execution because the instruction handlers read
            // program, upload and config entries from it on demand.
            result.GeneratedDatas = await ExecuteBulkOperationsInstructions(zippedFolder, validatedInstructions, cancellationToken);
            BulkUpdateProgressEvent -= updateHandler;

            return result;
        }

        public void SkipNextStep()
        {
            // A skip that lands while a stage boundary disposes the source is dropped.
            try
            {
                // Cancels only the current order step's source; the loop in
                // ExecuteBulkOperationsInstructions replaces it before the next step, so one call
                // skips at most one step.
                _skipTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Walks operation orders 1..N and, for each order, runs the matching reprogram, file,
        /// parameter and config instruction in that fixed sequence. The overall cancellation token
        /// stops later instructions from starting, while the skip token applies only to the current
        /// order.
        /// </summary>
        private async Task<List<GeneratedData>> ExecuteBulkOperationsInstructions(ZipArchive zippedFolder, BulkOperationInstructions instructions, CancellationToken cancellationToken)
        {
            // Created up front so the Dispose at the top of the first loop iteration has an object
            // to dispose.
            _skipTokenSource = new CancellationTokenSource();
            var generatedDatas = new List<GeneratedData>();
            bool allReprogramResults = true;
            int totalSteps = instructions.GetTotalInstructionCount();
            // OperationOrder is 1-based and runs up to the total instruction count inclusive; for
            // example, 3 instructions give orders 1, 2 and 3 and stage indexes 0, 1 and 2.
            for (int i = 1; i < totalSteps + 1; i++)
            {
                // A fresh source for each order means a skip sent during order 2 cannot leak into
                // order 3; the reprogram and file instructions of the same order share it.
                _skipTokenSource.Dispose();
                _skipTokenSource = new CancellationTokenSource();
                // At most one instruction of each kind runs per order, the first one found with
                // that OperationOrder; a null list simply skips that kind.
                var reprogramInstruction = instructions.ReprogramInstructions?.FirstOrDefault(x => x.OperationOrder == i);
                if (!cancellationToken.IsCancellationRequested && reprogramInstruction != null)
                {
                    // The non-short-circuit & makes the awaited call run even after an earlier
                    // failure, so one failed reprogram does not stop later reprogram or parameter
                    // instructions.
                    allReprogramResults = allReprogramResults & await ReprogramDevice(reprogramInstruction, zippedFolder, cancellationToken, _skipTokenSource.Token);
                }

                var fileOperationInstruction = instructions.FileOperationInstructions?.FirstOrDefault(x => x.OperationOrder == i);
                if (!cancellationToken.IsCancellationRequested && fileOperationInstruction != null)
                {
                    var generatedData = await HandleFileOperation(fileOperationInstruction, zippedFolder, cancellationToken, _skipTokenSource.Token);
                    if (generatedData != null)
                    {
                        generatedDatas.Add(generatedData);
                    }
                }

                var parameterInstruction = instructions.ParameterInstructions?.FirstOrDefault(x => x.OperationOrder == i);
                if (!cancellationToken.IsCancellationRequested && parameterInstruction != null)
                {
                    allReprogramResults = allReprogramResults & await HandleParameter(parameterInstruction, cancellationToken);
                }

                // Only one config instruction exists, and it runs only in the iteration whose
                // index equals its OperationOrder.
                var configFileInstruction = instructions.ConfigFileInstruction;
                if (!cancellationToken.IsCancellationRequested && configFileInstruction != null && configFileInstruction.OperationOrder == i)
                {
                    var generatedData = await ParseConfigFile(configFileInstruction, zippedFolder, cancellationToken);
                    generatedDatas.Add(generatedData);
                }
            }

            // Reset to null after the run so a late SkipNextStep has nothing to cancel.
            _skipTokenSource.Dispose();
            _skipTokenSource = null;
            return generatedDatas;
        }

        /// <summary>
        /// Subscribes to the reprogrammer's status events, turns each state change into a numbered
        /// step for this stage, reprograms the device with the package file, then reports a timed
        /// reboot step. The result is the reprogrammer's bool, or false when the step is skipped or
        /// cancelled before it starts.
        /// </summary>
        internal async Task<bool> ReprogramDevice(ReprogramInstruction reprogramInstruction, ZipArchive zippedFolder, CancellationToken cancellationToken, CancellationToken skipToken)
        {
            // Stage index is the 0-based form of the operation order, matching the index used by
            // the other handlers.
            var stageIndex = (int)reprogramInstruction.OperationOrder - 1;
            bool result = false;
            // Placeholder with StepIndex -1, so the first real state always counts as a new step
            // and nothing is closed before it.
            StepUpdateEvent lastUpdate = new StepUpdateEvent() { StageIndex = stageIndex, StepIndex = -1 };
            // Gives each reprogram state a step number in the order it is first seen, e.g. first
            // state to 0 and second to 1; a state that comes back reuses its number.
            var stepLookup = new Dictionary<ReprogramState, int>();
            EventHandler<ReprogramEventArgs> reprogrammerStatusHandler = (sender, eventArgs) =>
            {
                // Failed and Succeeded also receive a number here, but they never open a step of
                // their own; they close the current one.
                var stepIndex = 0;
                if (stepLookup.ContainsKey(eventArgs.CurrentState))
                {
                    stepIndex = stepLookup[eventArgs.CurrentState];
                }
                else
                {
                    stepIndex = stepLookup.Count;
                    stepLookup.Add(eventArgs.CurrentState, stepIndex);
                }

                // A terminal state marks the last open step complete with the matching result and
                // the reporter's status text.
                if (eventArgs.CurrentState == ReprogramState.Failed)
                {
                    lastUpdate.UserMessage = eventArgs.CurrentStatus.ToString();
                    lastUpdate.StepResult = _fail;
                    lastUpdate.StepComplete = true;
                    BulkUpdateProgressEvent?.Invoke(this, lastUpdate);
                }
                else if (eventArgs.CurrentState == ReprogramState.Succeeded)
                {
                    lastUpdate.UserMessage = eventArgs.CurrentStatus.ToString();
                    lastUpdate.StepResult = _success;
                    lastUpdate.StepComplete = true;
                    BulkUpdateProgressEvent?.Invoke(this, lastUpdate);
                }
                else if (stepIndex > lastUpdate.StepIndex)
                {
                    // A state with a higher number than the current step opens a new step; for
                    // example, index 2 arriving while step 1 is open first closes step 1 and then
                    // publishes step 2 at the reported percentage.
                    StepUpdateEvent update = new StepUpdateEvent()
                    {
                        StageIndex = stageIndex,
                        StepIndex = stepIndex,
                        StepName = eventArgs.CurrentState.ToString(),
                        Progress = eventArgs.PercentageComplete / 100f,
                        UserMessage = eventArgs.CurrentStatus.ToString()
                    };
                    // A new step closes the previous one first. The previous one counts as a
                    // success only if the reporter's status is still OK or SUCCESS. Nothing
                    // is closed while lastUpdate is the -1 placeholder.
                    if (stepIndex >= 1 && lastUpdate.StepIndex >= 0)
                    {
                        lastUpdate.Progress = 1f;
                        lastUpdate.UserMessage = eventArgs.CurrentStatus.ToString();
                        lastUpdate.StepResult = eventArgs.CurrentStatus == ReprogramStatusCode.OK || eventArgs.CurrentStatus == ReprogramStatusCode.SUCCESS ? _success : _fail;
                        lastUpdate.StepComplete = true;
                        BulkUpdateProgressEvent?.Invoke(this, lastUpdate);
                    }
                    lastUpdate = update;
                    BulkUpdateProgressEvent?.Invoke(this, lastUpdate);
                }
                else // update status steps
                {
                    // A state seen before, or a lower index, updates the open step in place,
                    // including its name, so a state that returns relabels the current step.
                    lastUpdate.StepName = eventArgs.CurrentState.ToString();
                    lastUpdate.Progress = eventArgs.PercentageComplete / 100f;
                    lastUpdate.UserMessage = eventArgs.CurrentStatus.ToString();
                    BulkUpdateProgressEvent?.Invoke(this, lastUpdate);
                }
            };
            _reprogrammer.ReprogramStatusUpdate += reprogrammerStatusHandler;

            // When the controller is not yet indexed, the wait-for-connection step takes index 0
            // and NotStarted is bound to 0, so the reprogrammer's first new state becomes step 1
            // and does not reuse the wait step's number.
            var device = _deviceIndexer.GetDevice(reprogramInstruction.ControllerIndex);
            if (device == null)
            {
                int stepIndex = 0;
                stepLookup.Add(ReprogramState.NotStarted, stepIndex);
                device = await WaitForDeviceConnection(stageIndex, stepIndex, reprogramInstruction.ControllerIndex, cancellationToken, skipToken);
            }

            // A skip or cancel during the wait leaves result false and skips programming and the
            // reboot wait, but still unsubscribes and logs below.
            if (!cancellationToken.IsCancellationRequested && !skipToken.IsCancellationRequested)
            {
                // The entry name is rewritten for the connected device before the lookup, and the
                // rewritten name is also what the reprogrammer and the log receive.
                reprogramInstruction.FileName = BulkParserHelper.ReplacePlatformIdPrefixWithTargetDevicePlatformId(reprogramInstruction.FileName, device);
                byte[] programData;
                // The whole program image is read into memory before reprogramming starts; the
                // lookup matches the entry's Name exactly.
                using (var programFileStream = zippedFolder.Entries.FirstOrDefault(x => x.Name == reprogramInstruction.FileName)?.Open())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        programFileStream.CopyTo(memoryStream);
                        programData = memoryStream.ToArray();
                    }
                }

                result = await _reprogrammer.StartReprogramAsync(device, reprogramInstruction.FileName, programData);
                // The pre-increment also advances lastUpdate.StepIndex, so the reboot step is
                // numbered one past the last reprogram step, or 0 if no status event arrived.
                var rebootStep = new StepUpdateEvent
                {
                    StageIndex = stageIndex,
                    StepIndex = ++lastUpdate.StepIndex,
                    StepName = "Waiting for controller to reboot",
                    Progress = 0f
                };
                // The connection is closed before the reboot wait.
                device?.Close();
                await WaitAndSendUpdate(rebootStep);
            }
            // Unsubscribed on every path that returns normally, so status events from later
            // reprogram runs are not routed into this stage.
            _reprogrammer.ReprogramStatusUpdate -= reprogrammerStatusHandler;
            _logger.Info($"Reprogram {device?.DeviceInformation.DeviceName} with {reprogramInstruction.FileName}, result {result}, Cancelled: {cancellationToken.IsCancellationRequested}, Skipped: {skipToken.IsCancellationRequested}");

            return result;
        }

        /// <summary>
        /// Waits for the controller if needed, points the file service at it, and runs one of
        /// upload, download, delete or format, publishing one step per file. Only Download returns
        /// data, a zip of the files read back; every other branch returns null.
        /// </summary>
        internal async Task<GeneratedData> HandleFileOperation(FileOperationInstruction fileOperationInstruction, ZipArchive zippedFolder, CancellationToken cancellationToken, CancellationToken skipToken)
        {
            var stageIndex = (int)fileOperationInstruction.OperationOrder - 1;
            // Step numbers start at 0 when no wait is needed; after a connection wait the wait
            // takes 0 and file steps start at 1.
            int currentStepIndex = -1;
            GeneratedData downloadedData = null;
            // A single event object is reused and changed in place for every step, each step
            // starting with no result, no progress and not complete. Subscribers get the same
            // instance each time, and the progress handler writes into whichever step is current.
            var stepUpdate = new StepUpdateEvent()
            {
                StageIndex = stageIndex,
                StepIndex = currentStepIndex,
            };
            // The file service's percentage is scaled to 0..1 (e.g. 45 becomes 0.45) and written
            // into whatever step stepUpdate currently holds.
            FileOpProgressReportHandler fileOperationsStatusHandler = (progress, eventArgs) =>
            {
                stepUpdate.Progress = progress / 100f;
                BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
            };
            _fileService.ReportProgress += fileOperationsStatusHandler;
            // A new step on the shared event starts with no result, no progress and not complete.
            void ResetStepOutcome()
            {
                stepUpdate.StepResult = null;
                stepUpdate.Progress = 0f;
                stepUpdate.StepComplete = false;
            }

            var device = _deviceIndexer.GetDevice(fileOperationInstruction.ControllerIndex);
            if (device == null)
            {
                device = await WaitForDeviceConnection(stageIndex, ++currentStepIndex, fileOperationInstruction.ControllerIndex, cancellationToken, skipToken);
            }
            // Assigned even when the wait ended without a device; the branch below does not run in
            // that case.
            _fileService.DeviceConnection = device;

            if (!cancellationToken.IsCancellationRequested && !skipToken.IsCancellationRequested)
            {
                // Upload publishes no step before writing; the first event each file raises comes
                // from the progress handler during the write, or from the completion below.
                if (fileOperationInstruction.FileOperation == FileOperation.UploadAndOverwrite)
                {
                    foreach (var fileName in fileOperationInstruction.FileNames)
                    {
                        stepUpdate.StepIndex = ++currentStepIndex;
                        stepUpdate.StepName = $"Uploading {fileName}";
                        stepUpdate.UserMessage = "In Progress";
                        ResetStepOutcome();
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // Entries are matched by exact Name; the file is copied into memory and
                        // rewound to 0 so the write reads it from the start.
                        var fileToUpload = zippedFolder.Entries.FirstOrDefault(x => x.Name == fileName);
                        using (var zippedStream = fileToUpload.Open())
                        using (var fileStreamUpload = new MemoryStream())
                        {
                            zippedStream.CopyTo(fileStreamUpload);
                            fileStreamUpload.Position = 0;
                            var fileResult = await _fileService.WriteFileAsync(fileName, fileStreamUpload, cancellationToken);
                            stepUpdate.StepResult = GetFileResultString(fileResult);
                            stepUpdate.Progress = 1f;
                            stepUpdate.StepComplete = true;
                            stepUpdate.UserMessage = "";
                            BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
                        }
                    }
                }
                else if (fileOperationInstruction.FileOperation == FileOperation.Download)
                {
                    // The device directory is listed once up front, and each requested name is
                    // checked against that listing.
                    var filesOnDevice = (await _fileService.ListDirectoryAsync(cancellationToken)).Listing;
                    using (MemoryStream output = new MemoryStream())
                    {
                        // leaveOpen is true so output stays usable after the archive is disposed;
                        // disposing the archive first is what completes the zip bytes read by
                        // output.ToArray() below.
                        using (ZipArchive zipArchive = new ZipArchive(output, ZipArchiveMode.Create, true))
                        {
                            foreach (var fileName in fileOperationInstruction.FileNames)
                            {
                                stepUpdate.StepIndex = ++currentStepIndex;
                                stepUpdate.StepName = $"Downloading {fileName}";
                                stepUpdate.UserMessage = "In Progress";
                                ResetStepOutcome();
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }
                                // A name missing from the listing is reported as a completed step
                                // with an error message and gets no entry in the returned archive.
                                var controllerFile = filesOnDevice.FirstOrDefault(x => x.Name == fileName);
                                if (controllerFile == null)
                                {
                                    stepUpdate.StepResult = $"{fileName} not found on controller";
                                    stepUpdate.Progress = 1f;
                                    stepUpdate.StepComplete = true;
                                    stepUpdate.UserMessage = "Error";
                                    BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
                                    continue;
                                }
                                // The listed size is passed to ReadFileAsync, and the bytes read
                                // are written into the archive entry as they are, whatever
                                // fileResult reports.
                                var zippedEntry = zipArchive.CreateEntry(fileName);
                                using (MemoryStream controllerFileStream = new MemoryStream())
                                using (BinaryWriter writer = new BinaryWriter(zippedEntry.Open()))
                                {
                                    var fileResult = await _fileService.ReadFileAsync(fileName, controllerFileStream, controllerFile.Size, cancellationToken);

                                    writer.Write(controllerFileStream.ToArray());
                                    stepUpdate.StepResult = GetFileResultString(fileResult);
                                    stepUpdate.Progress = 1f;
                                    stepUpdate.StepComplete = true;
                                    stepUpdate.UserMessage = "Complete";
                                    BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
                                }
                            }
                        }

                        // Built after the archive is disposed so the zip is complete; copying into
                        // a new MemoryStream keeps the returned data usable after output is
                        // disposed. A cancelled loop still returns the files read so far.
                        downloadedData = new GeneratedData()
                        {
                            DataName = "Downloads",
                            DataStream = new MemoryStream(output.ToArray()),
                            StageIndex = stageIndex
                        };
                    }
                }
                else if (fileOperationInstruction.FileOperation == FileOperation.Delete)
                {
                    // Unlike upload, delete publishes an In Progress event before each removal
                    // starts.
                    foreach (var fileName in fileOperationInstruction.FileNames)
                    {
                        stepUpdate.StepIndex = ++currentStepIndex;
                        stepUpdate.StepName = $"Deleteing {fileName}";
                        stepUpdate.UserMessage = "In Progress";
                        ResetStepOutcome();
                        BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        var fileResult = await _fileService.RemoveFileAsync(fileName, cancellationToken);
                        stepUpdate.StepResult = GetFileResultString(fileResult);
                        stepUpdate.StepComplete = true;
                        stepUpdate.UserMessage = "Complete";
                        stepUpdate.Progress = 1f;
                        BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
                    }
                }
                else if (fileOperationInstruction.FileOperation == FileOperation.FormatNand)
                {
                    // Formatting is a single step and publishes In Progress before the call, like
                    // delete.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        stepUpdate.StepIndex = ++currentStepIndex;
                        stepUpdate.StepName = "Formatting";
                        stepUpdate.UserMessage = "In Progress";
                        BulkUpdateProgressEvent?.Invoke(this, stepUpdate);

                        var fileResult = await _fileService.FormatNandAsync(cancellationToken);
                        stepUpdate.StepResult = GetFileResultString(fileResult);
                        stepUpdate.UserMessage = "";
                        // On success the format step is completed through the timed wait, which
                        // fills its progress and sets Success, and then a reboot step follows with
                        // its own wait.
                        if (fileResult.LocalResult == FileOperationsErrorCode.Success)
                        {
                            await WaitAndSendUpdate(stepUpdate);
                            stepUpdate.StepIndex = ++currentStepIndex;
                            stepUpdate.StepName = "Waiting for controller to reboot";
                            stepUpdate.UserMessage = "";
                            ResetStepOutcome();
                            device?.Close();
                            await WaitAndSendUpdate(stepUpdate);
                        }
                        else
                        {
                            // A failed format is completed at once with the result string, and no
                            // reboot step is added.
                            stepUpdate.Progress = 1f;
                            stepUpdate.StepComplete = true;
                            BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
                        }
                    }
                }
            }

            _fileService.ReportProgress -= fileOperationsStatusHandler;
            return downloadedData;
        }

        /// <summary>
        /// Sets or reads one parameter and reports the outcome as one completed step 0 of the
        /// stage. Every path returns true, so the outcome reaches callers only through StepResult.
        /// </summary>
        internal async Task<bool> HandleParameter(ParameterInstruction parameterInstruction, CancellationToken cancellationToken)
        {
            // OperationOrder is nullable here and is read through Value, so it must be set.
            var operationOrder = parameterInstruction.OperationOrder.Value - 1;
            var setterRequests = new List<ParameterSetByStringRequest>();
            var getterRequests = new List<ParameterId>();
            // Default result: an unknown parameter id, or an operation that is neither Set nor
            // Get, queues no request and is reported with this GenericError text.
            var result = ParameterResult.GenericError.ToString();
            string message = "";
            var parameter = _parameterManager.Parameters.FirstOrDefault(x => x.Description.ParameterId == parameterInstruction.ParameterId);
            if (parameterInstruction.ParameterOperation == ParameterOperation.Set)
            {
                message = $"Setting {parameterInstruction.ParameterId} with {parameterInstruction.Value}";
                if (parameter != null)
                {
                    // The value is checked locally first; only a Success adds a device request,
                    // otherwise the validation result's name becomes the step result.
                    var parameterSetResult = parameter.ValidateSetFromString(parameterInstruction.Value, out var parsedSetValue);
                    if (parameterSetResult == ParameterResult.Success)
                    {
                        setterRequests.Add(new ParameterSetByStringRequest
                        {
                            ParameterId = parameterInstruction.ParameterId,
                            ParameterValueString = parameterInstruction.Value
                        });
                    }
                    else
                    {
                        result = parameterSetResult.ToString();
                    }
                }
            }
            else if (parameterInstruction.ParameterOperation == ParameterOperation.Get)
            {
                message = $"Getting {parameterInstruction.ParameterId}";
                if (parameter != null)
                {
                    getterRequests.Add(parameterInstruction.ParameterId);
                }
            }

            if (setterRequests.Count > 0)
            {
                var setResult = await _parameterManager.SetRequestByString(setterRequests, (int)TimeSpan.FromSeconds(3).TotalMilliseconds, _waitForDeviceMS);
                // At most one request is queued, so only the first entry of the response is
                // examined.
                if (setResult[0].ControllerResult == ParameterResultCode.Okay)
                {
                    result = _success;
                }
                else
                {
                    result = setResult[0].ControllerResult.ToString();
                }
            }

            // A successful read puts the returned value into the step name so it is visible in the
            // progress report.
            if (getterRequests.Count > 0)
            {
                var getResult = await _parameterManager.GetRequest(getterRequests, (int)TimeSpan.FromSeconds(3).TotalMilliseconds, _waitForDeviceMS);
                if (getResult[0].ControllerResult == ParameterResultCode.Okay)
                {
                    message = $"Getting {parameterInstruction.ParameterId} value: {getResult[0].Value.ToString()}";
                    result = _success;
                }
                else
                {
                    result = getResult[0].ControllerResult.ToString();
                }
            }

            var eventUpdate = new StepUpdateEvent()
            {
                StageIndex = operationOrder,
                StepIndex = 0,
                StepName = message,
                StepResult = result,
                Progress = 1f,
                StepComplete = true
            };
            BulkUpdateProgressEvent?.Invoke(this, eventUpdate);
            return true;
        }

        /// <summary>
        /// Copies a config entry from the package into memory and returns it as generated data
        /// flagged as a config file, then runs a timed reboot step as step 1 of the stage. This
        /// handler receives no skip token, and the cancellation token is not checked inside it.
        /// </summary>
        internal async Task<GeneratedData> ParseConfigFile(ConfigFileInstruction configFileInstruction, ZipArchive zippedFolder, CancellationToken cancellationToken)
        {
            var stageIndex = (int)configFileInstruction.OperationOrder - 1;
            var configEntry = zippedFolder.Entries.FirstOrDefault(x => x.Name == configFileInstruction.ConfigFilename);
            var config = new GeneratedData()
            {
                DataName = configEntry.Name,
                IsConfigFile = true,
                DataStream = new MemoryStream(),
                StageIndex = stageIndex
            };

            // The entry is looked up by exact Name and copied whole into the stream owned by the
            // returned GeneratedData.
            using (var zippedStream = configEntry.Open())
            {
                zippedStream.CopyTo(config.DataStream);
            }
            // Rewound so whoever reads the returned stream or the event's GeneratedData starts at
            // the first byte.
            config.DataStream.Position = 0;

            var eventUpdate = new StepUpdateEvent()
            {
                StageIndex = stageIndex,
                StepIndex = 0,
                StepName = $"Copying config file {configFileInstruction.ConfigFilename}",
                StepResult = _success,
                Progress = 1f,
                GeneratedData = config,
                StepComplete = true
            };
            BulkUpdateProgressEvent?.Invoke(this, eventUpdate);

            // The reboot step runs after the config copy event has been published.
            var rebootStep = new StepUpdateEvent
            {
                StageIndex = stageIndex,
                StepIndex = 1,
                StepName = "Waiting for controller to reboot",
                Progress = 0f
            };
            await WaitAndSendUpdate(rebootStep);
            BulkUpdateProgressEvent?.Invoke(this, rebootStep);
            return config;
        }

        /// <summary>
        /// Fills a step's progress over about _controllerRebootWaitms and marks it successful at
        /// the end; the step passed in is changed in place.
        /// </summary>
        private async Task WaitAndSendUpdate(StepUpdateEvent stepUpdate)
        {
            // Inclusive bound: 51 iterations of 60 ms each with the defaults, so about 3060 ms in
            // all; progress goes 0, 0.02, ... up to 1.0 on the last slice.
            for (int i = 0; i <= _waitSlices; i++)
            {
                await Task.Delay(_controllerRebootWaitms / _waitSlices);
                stepUpdate.Progress = (float)i / _waitSlices;
                if (i == _waitSlices)
                {
                    stepUpdate.StepResult = _success;
                    stepUpdate.StepComplete = true;
                }
                BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
            }
        }

        /// <summary>
        /// Publishes a user-action step asking for the controller to be connected, then polls the
        /// device indexer until a device appears, the run is cancelled or the step is skipped.
        /// Returns null in the last two cases.
        /// </summary>
        private async Task<IDeviceConnection> WaitForDeviceConnection(int stageIndex, int stepIndex, uint controllerIndex, CancellationToken cancellationToken, CancellationToken skipToken)
        {
            IDeviceConnection device = null;
            var stepUpdate = new StepUpdateEvent()
            {
                StageIndex = stageIndex,
                StepIndex = stepIndex,
                StepName = "Waiting for connection",
                UserMessage = "Connect to controller",
                UserActionRequired = true
            };
            BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
            // The delay runs after each lookup, even the successful one, so a device found on the
            // first poll still costs one 500 ms wait.
            while (device == null && !cancellationToken.IsCancellationRequested && !skipToken.IsCancellationRequested)
            {
                device = _deviceIndexer.GetDevice(controllerIndex);
                await Task.Delay(_waitForDeviceMS);
                _logger.Debug("Waiting for device connection");
            }

            // The step is always marked Success; only the message tells a connected controller
            // from a skip, and a cancellation is also reported as Step Skipped.
            stepUpdate.Progress = 1f;
            stepUpdate.StepResult = _success;
            stepUpdate.StepComplete = true;
            stepUpdate.UserMessage = device != null ? "Controller Connected" : "Step Skipped";
            stepUpdate.UserActionRequired = false;
            BulkUpdateProgressEvent?.Invoke(this, stepUpdate);
            return device;
        }

        /// <summary>
        /// Reports the local result when the controller side succeeded; otherwise the controller's
        /// code is shown.
        /// </summary>
        private string GetFileResultString(FileServiceResult fileServiceResult)
        {
            if (fileServiceResult.ControllerResult == FileOperationResultCode.Success)
            {
                return fileServiceResult.LocalResult.ToString();
            }
            return fileServiceResult.ControllerResult.ToString();
        }
    }
}
