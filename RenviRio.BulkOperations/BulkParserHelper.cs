/*
 * Reads the instructions.json entry of a bulk package, deserializes it, and then checks in turn
 * the operation order, the package files and the parameter ids, stopping at the first failure.
 * Each failure goes through Fail, which writes "code: message" into the same result object and
 * logs a warning. On success it names one stage per operation order from 1 to the instruction
 * count, describing each with the first instruction list that holds that order. Reprogram file
 * names depend on the platform of the controller connected at each index, so the outcome depends
 * on what deviceIndexer reports at the time of the call.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Logging;
using Newtonsoft.Json;
using RenviRio.BulkOperations.DataModels;
using RenviRio.Communication;
using RenviRio.Parameters;

namespace RenviRio.BulkOperations
{
    /// <summary>
    /// Reads the instructions of a bulk package, checks them against the package and the
    /// application configuration, and names one stage per operation order.
    /// </summary>
    public static class BulkParserHelper
    {
        /// <summary>
        /// Matches "p" and one or more digits only at the start of a name: "p17_app.hex" matches
        /// "p17", while "app_p17.hex" does not match.
        /// </summary>
        private static readonly Regex PlatformIdPrefix = new Regex(@"^p\d+");

        /// <summary>
        /// instructions is null when instructions.json is missing or cannot be read. A reprogram
        /// file is looked for under the name the connected controller at its index would use.
        /// </summary>
        public static ParseAndValidateResult ParseAndValidateBulkFile(ZipArchive zippedFolder, IParameterManager parameterManager, IDeviceIndexer deviceIndexer, ILog logger, out BulkOperationInstructions instructions)
        {
            // The result starts out failed, so every early return through Fail carries
            // ValidationSuccess false.
            var result = new ParseAndValidateResult() { ValidationSuccess = false };
            instructions = null;

            // Entries are compared by Name, the last segment of the entry path, so an instructions
            // file in any folder of the archive is found, and the first match wins.
            var instructionsEntry = zippedFolder.Entries.FirstOrDefault(x => x.Name == BulkCommon.BasicInstructions);
            if (instructionsEntry == null)
            {
                return Fail(result, BulkOperationValidationCode.MissingInstructionsFile, $"{BulkCommon.BasicInstructions} not found in the package", logger);
            }

            try
            {
                using (var reader = new StreamReader(instructionsEntry.Open()))
                {
                    instructions = JsonConvert.DeserializeObject<BulkOperationInstructions>(reader.ReadToEnd());
                }
            }
            catch (JsonException e)
            {
                // Keeps instructions null whenever the file cannot be read, as the out parameter
                // promises.
                instructions = null;
                return Fail(result, BulkOperationValidationCode.JsonSerializationException, e.Message, logger);
            }

            // JSON that deserializes to null, such as a file holding only null, raises no
            // exception and is caught here instead.
            if (instructions == null)
            {
                return Fail(result, BulkOperationValidationCode.JsonSerializationException, $"{BulkCommon.BasicInstructions} is empty", logger);
            }

            // Copied before the remaining checks, so a result that fails later still carries the
            // package's description.
            result.Description = instructions.Description;
            result.DescriptionHeader = instructions.DescriptionHeader;

            // totalInstructionCount bounds the stage loop below.
            if (!instructions.ValidateAndGetInstructionCount(out int totalInstructionCount, out string validationMessage))
            {
                return Fail(result, BulkOperationValidationCode.InvalidOperationOrder, validationMessage, logger);
            }

            // Must run after instruction validation, because file names are built from the
            // instruction lists.
            var missingFiles = GetMissingFiles(zippedFolder, instructions, deviceIndexer);
            if (missingFiles.Count > 0)
            {
                return Fail(result, BulkOperationValidationCode.MissingFile, $"Files not found in the package: {string.Join(", ", missingFiles)}", logger);
            }

            // A parameter instruction without an id is reported as "none". Without an application
            // configuration, every parameter instruction is reported.
            var missingParameters = (instructions.ParameterInstructions ?? new List<ParameterInstruction>())
                .Where(p => p.ParameterId is null || parameterManager.AppConfig == null || !parameterManager.Parameters.Any(x => x.Description.ParameterId == p.ParameterId))
                .Select(p => p.ParameterId?.ToString() ?? "none")
                .ToList();
            if (missingParameters.Count > 0)
            {
                return Fail(result, BulkOperationValidationCode.MissingAppConfig, $"Parameters not in the application configuration: {string.Join(", ", missingParameters)}", logger);
            }

            var stageNames = new List<string>();
            // Orders run from 1 to the count inclusive, so a count of 3 gives "Stage 1" through
            // "Stage 3".
            for (int i = 1; i < totalInstructionCount + 1; i++)
            {
                stageNames.Add($"Stage {i}: {GetStageDescription(instructions, i)}");
            }

            // Controllers not connected yet are waited for during the run, so they are only
            // reported here.
            var notConnected = instructions.GetUsedControllerIndexes().Where(x => deviceIndexer.GetDevice(x) == null).ToList();

            // With controller 2 absent, the response reads "Success. The run waits for controllers
            // not connected yet: 2".
            result.ValidationSuccess = true;
            result.ValidationResponse = BulkOperationValidationCode.Success.ToString();
            if (notConnected.Count > 0)
            {
                result.ValidationResponse += $". The run waits for controllers not connected yet: {string.Join(", ", notConnected)}";
            }
            result.Stages = stageNames;
            // StageUpdates is built from the same names, so its entries line up with Stages.
            result.StageUpdates = new StageUpdates(stageNames);
            logger.Info($"Bulk package valid with {totalInstructionCount} stages");

            return result;
        }

        /// <summary>
        /// "p17_app.hex" for a device on platform 23 becomes "p23_app.hex". A name without the
        /// prefix, or a device without device information, leaves the name unchanged.
        /// </summary>
        public static string ReplacePlatformIdPrefixWithTargetDevicePlatformId(string fileName, IDeviceConnection targetDevice)
        {
            // A null name is matched as empty text, fails the match, and is returned as null.
            var match = PlatformIdPrefix.Match(fileName ?? string.Empty);
            if (!match.Success || targetDevice?.DeviceInformation == null)
            {
                return fileName;
            }

            // Only the matched prefix is replaced and the rest of the name is kept; the platform
            // value is written as its integer.
            return $"p{(int)targetDevice.DeviceInformation.HardwarePlatform}{fileName.Substring(match.Length)}";
        }

        private static ParseAndValidateResult Fail(ParseAndValidateResult result, BulkOperationValidationCode code, string message, ILog logger)
        {
            result.ValidationSuccess = false;
            // For example "MissingFile: Files not found in the package: a.bin".
            result.ValidationResponse = $"{code}: {message}";
            logger.Warn($"Bulk package not valid. {result.ValidationResponse}");
            return result;
        }

        /// <summary>
        /// Files the run takes from the package: reprogram images, uploads and the config file.
        /// Download and delete names are files on the controller.
        /// </summary>
        private static List<string> GetMissingFiles(ZipArchive zippedFolder, BulkOperationInstructions instructions, IDeviceIndexer deviceIndexer)
        {
            var neededFiles = new List<string>();

            foreach (var reprogram in instructions.ReprogramInstructions ?? new List<ReprogramInstruction>())
            {
                // GetDevice may return null for an unconnected index, and in that case the name
                // stays as written in the instructions.
                neededFiles.Add(ReplacePlatformIdPrefixWithTargetDevicePlatformId(reprogram.FileName, deviceIndexer.GetDevice(reprogram.ControllerIndex)));
            }

            // Only uploads take files from the package, so other file operations add nothing here.
            foreach (var fileOperation in (instructions.FileOperationInstructions ?? new List<FileOperationInstruction>()).Where(x => x.FileOperation == FileOperation.UploadAndOverwrite))
            {
                neededFiles.AddRange(fileOperation.FileNames ?? new List<string>());
            }

            if (instructions.ConfigFileInstruction != null)
            {
                neededFiles.Add(instructions.ConfigFileInstruction.ConfigFilename);
            }

            // Names are compared with entry Names, and a file needed by several instructions is
            // reported once.
            return neededFiles.Where(name => !zippedFolder.Entries.Any(x => x.Name == name)).Distinct().ToList();
        }

        private static string GetStageDescription(BulkOperationInstructions instructions, int operationOrder)
        {
            // Lists are searched in this order: reprogram, file operation, parameter, then config
            // file. The first list holding the order decides the description.
            var reprogram = instructions.ReprogramInstructions?.FirstOrDefault(x => x.OperationOrder == operationOrder);
            if (reprogram != null)
            {
                return $"Reprogram controller {reprogram.ControllerIndex} with {reprogram.FileName}";
            }

            var fileOperation = instructions.FileOperationInstructions?.FirstOrDefault(x => x.OperationOrder == operationOrder);
            if (fileOperation != null)
            {
                var names = string.Join(", ", fileOperation.FileNames ?? new List<string>());
                // When a file operation has no file names, the shorter form without names is used.
                return names.Length > 0
                    ? $"{fileOperation.FileOperation} {names} on controller {fileOperation.ControllerIndex}"
                    : $"{fileOperation.FileOperation} on controller {fileOperation.ControllerIndex}";
            }

            var parameter = instructions.ParameterInstructions?.FirstOrDefault(x => x.OperationOrder == operationOrder);
            if (parameter != null)
            {
                // Any operation other than Set is described as a Get, and no value is shown.
                return parameter.ParameterOperation == ParameterOperation.Set
                    ? $"Set parameter {parameter.ParameterId.Id} on controller {parameter.ParameterId.ControllerIndex} to {parameter.Value}"
                    : $"Get parameter {parameter.ParameterId.Id} on controller {parameter.ParameterId.ControllerIndex}";
            }

            // Reached for any order not found in the other three lists, so that order is described
            // as the config file copy.
            return $"Copy config file {instructions.ConfigFileInstruction.ConfigFilename}";
        }
    }
}
