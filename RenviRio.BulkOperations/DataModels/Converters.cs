using System;

namespace RenviRio.BulkOperations.DataModels
{
    /// <summary>
    /// Turns a 0 to 1 progress value into what the stage display shows.
    /// </summary>
    public static class Converters
    {
        /// <summary>
        /// 0.5 gives 50.
        /// </summary>
        public static int ConvertProgress(float progress)
        {
            return (int)Math.Round(progress * 100f);
        }

        /// <summary>
        /// Nothing done yet is NotStarted, all done is Completed, anything between is InProgress.
        /// </summary>
        public static StepStatusStageProgress GetStepStatus(float progress)
        {
            if (progress <= 0f)
            {
                return StepStatusStageProgress.NotStarted;
            }

            if (progress >= 1f)
            {
                return StepStatusStageProgress.Completed;
            }

            return StepStatusStageProgress.InProgress;
        }
    }
}
