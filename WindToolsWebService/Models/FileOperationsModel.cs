/*
 * Describes one controller file in file-operation requests and responses: its identity, timestamp,
 * size and progress, an error code serialized by name, optional contents and a download key.
 * Create maps a controller's file listing entry onto the name, time and size only. It leaves
 * ControllerIndex, Progress and FileIndex at zero, ErrorCodes at its default value, and
 * FileContents and DownloadKey null.
 */
using System;
using RenviRio.FileOperations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WindToolsWebService.Models
{
    public class FileOperationsModel
    {
        public uint ControllerIndex { get; set; }
        public string FileName { get; set; }
        public DateTime FileTime { get; set; }
        public uint FileSize { get; set; }
        public int Progress { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public FileOperationsErrorCode ErrorCodes { get; set; }
        public byte[] FileContents { get; set; }
        public string DownloadKey { get; set; }
        public int FileIndex { get; set; }

        /// <summary>
        /// If <see cref="ErrorCodes"/> is not
        /// <see cref="FileOperationsErrorCode.Valid"/>, then this field
        /// may contain any additional information required to determine why
        /// that error occurred.
        /// </summary>
        public string ErrorNotes { get; set; }

        /// <summary>
        /// ErrorNotes starts as an empty string instead of null, so it serializes as "" when no
        /// notes were added.
        /// </summary>
        public FileOperationsModel()
        {
            ErrorNotes = string.Empty;
        }

        public static FileOperationsModel Create(ControllerFileInformation file)
        {
            return new FileOperationsModel()
            {
                FileName = file.Name,
                FileTime = file.Timestamp,
                FileSize = file.Size,
            };
        }
    }
}
