/*
 * Records the result of one file instruction on one controller; its enum values serialize to JSON
 * as their names through Newtonsoft's StringEnumConverter.
 */
using RenviRio.FileOperations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.IO;

namespace RenviRio.BulkOperations
{
    public class FileOperationInstructionResult
    {
        public uint ControllerIndex { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public FileOperation FileOperation { get; set; }
        
        public List<string> FileNames { get; set; }

        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public List<FileOperationsErrorCode> ResultCodes { get; set; }

        public Stream DownloadedZipFiles { get; set; }

        /// <summary>
        /// Copies the index and operation, and shares the same FileNames list reference with the
        /// instruction; ResultCodes and DownloadedZipFiles stay null here.
        /// </summary>
        public static FileOperationInstructionResult Create(FileOperationInstruction instruction)
        {
            return new FileOperationInstructionResult() {
                ControllerIndex = instruction.ControllerIndex,
                FileOperation = instruction.FileOperation,
                FileNames = instruction.FileNames
            };
        }
    }
}
