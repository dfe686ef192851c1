using System.Collections.Generic;

namespace RenviRio.BulkOperations.DataModels
{
    /// <summary>
    /// Outcome of reading and checking a bulk package and, after a run, what the run produced.
    /// Stages holds one name per operation order, and StageUpdates starts with those stages.
    /// </summary>
    public class ParseAndValidateResult
    {
        public bool ValidationSuccess { get; set; }
        public string ValidationResponse { get; set; }
        public string Description { get; set; }
        public string DescriptionHeader { get; set; }
        public List<string> Stages { get; set; }
        public StageUpdates StageUpdates { get; set; }
        public List<GeneratedData> GeneratedDatas { get; set; }
    }
}
