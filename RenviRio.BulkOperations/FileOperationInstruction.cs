using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.BulkOperations
{
    /// <summary>
    /// A file operation on the controller at ControllerIndex. Uploaded files come from the
    /// package; downloaded and deleted names are files on the controller; FormatNand takes no
    /// names.
    /// </summary>
    public class FileOperationInstruction : BaseInstruction
    {
        public uint ControllerIndex { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public FileOperation FileOperation { get; set; }

        public List<string> FileNames { get; set; }
    }
}
