namespace RenviRio.BulkOperations.DataModels
{
    /// <summary>
    /// Progress of one step of one stage. Progress runs from 0 to 1; StepResult is set when the
    /// step ends, and GeneratedData only on the step that produced it.
    /// </summary>
    public class StepUpdateEvent
    {
        public int StageIndex { get; set; }
        public int StepIndex { get; set; }
        public string StepName { get; set; }
        public float Progress { get; set; }
        public string UserMessage { get; set; }
        public string StepResult { get; set; }
        public bool StepComplete { get; set; }
        public bool UserActionRequired { get; set; }
        public GeneratedData GeneratedData { get; set; }
    }
}
