/*
 * Holds a config file's name together with its contents in memory.
 */
using System.IO;

namespace RenviRio.BulkOperations
{
    public class ConfigFileInstructionResult
    {
        public string ConfigFilename { get; set; }
        public MemoryStream ConfigFileStream { get; set; }
    }
}
