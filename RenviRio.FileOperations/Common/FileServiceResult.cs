/*
 * Holds the outcome of a file service call: a local error code and a controller result code, both
 * nullable and written by Json.NET as enum names.
 */
using System;
using RenviRio.FileOperations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.FileOperations.Common
{
    public class FileServiceResult
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public FileOperationsErrorCode? LocalResult { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public FileOperationResultCode? ControllerResult { get; set; }

        public override string ToString()
        {
            // A null code formats as empty text, so a result with neither code set prints as ",".
            return String.Format("{0},{1}", LocalResult, ControllerResult);
        }
    }
}
