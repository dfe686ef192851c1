using System.IO;
using Newtonsoft.Json;

namespace RenviRio.BulkOperations.DataModels
{
    /// <summary>
    /// Data a bulk run produces for the caller: the zipped downloads of a stage, or the
    /// configuration file to import. The stream itself is not written to JSON.
    /// </summary>
    public class GeneratedData
    {
        public string DataName { get; set; }

        [JsonIgnore]
        public Stream DataStream { get; set; }

        public int StageIndex { get; set; }

        public bool IsConfigFile { get; set; }
    }
}
