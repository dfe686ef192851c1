/*
 * Lists the three display states of a stage's progress, in order.
 */
namespace RenviRio.BulkOperations
{
    public enum StepStatusStageProgress
    {
        NotStarted,
        InProgress,
        Completed
    }
}
