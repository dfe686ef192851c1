/*
 * Summarizes raw per-step progress into per-stage rows for display, each holding an integer
 * progress and a status taken from the average of that stage's steps. It also keeps a list of
 * failing steps keyed by stage name and step name. Update expects the raw stage list to already
 * hold the event's data, and Clear resets every row to not started.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RenviRio.BulkOperations.DataModels
{
    public class StageDetails : UpdateBase
    {
        /// <summary>
        /// A result counts as failed only when it is non-blank and differs from this text after
        /// upper-casing, so "success" also passes.
        /// </summary>
        private const string StepResultSuccess = "SUCCESS";

        private CurrentStepDetails _currentStepDetails;
        private ObservableCollection<StepFailedDetails> _stepFailedDetails;

        public StageDetails()
        {
            Stages = new List<StageProgressDetails>();
            CurrentStepDetails = new CurrentStepDetails();
            StepFailedDetails = new ObservableCollection<StepFailedDetails>();
        }

        /// <summary>
        /// Builds one summary row per raw stage in the same order, so an event's stage index
        /// addresses both lists; a stage without steps starts at progress 0.
        /// </summary>
        public StageDetails(List<StageProgress> stages)
            : this()
        {
            Stages = stages.Select(x => new StageProgressDetails
            {
                Stage = x.StageName,
                Progress = Converters.ConvertProgress(x.Steps.Count > 0 ? x.Steps.Sum(s => s.Progress) / x.Steps.Count : 0.0f),
                StepStatus = StepStatusStageProgress.NotStarted
            }).ToList();
        }

        public List<StageProgressDetails> Stages { get; set; }

        public CurrentStepDetails CurrentStepDetails
        {
            get => _currentStepDetails;
            set => SetProperty(ref _currentStepDetails, value);
        }

        public ObservableCollection<StepFailedDetails> StepFailedDetails
        {
            get => _stepFailedDetails;
            set => SetProperty(ref _stepFailedDetails, value);
        }

        public void Update(List<StageProgress> stageProgress, StepUpdateEvent e)
        {
            if (e.StageIndex >= 0 && e.StageIndex < Stages.Count)
            {
                // Average of the stage's step progress values: steps at 0.5 and 1.0 give 1.5 / 2 =
                // 0.75, which is then passed to ConvertProgress; an index outside the raw list or
                // an empty stage yields 0.
                float totalStageProgress = e.StageIndex >= 0 && e.StageIndex < stageProgress.Count ? stageProgress[e.StageIndex].Steps.Sum(s => s.Progress) : 0.0f;
                int stepCount = e.StageIndex >= 0 && e.StageIndex < stageProgress.Count ? stageProgress[e.StageIndex].Steps.Count : 0;

                float progress = totalStageProgress > 0 && stepCount > 0 ? totalStageProgress / stepCount : 0.0f;
                string actualStage = e.StageIndex >= 0 && e.StageIndex < Stages.Count ? Stages[e.StageIndex].Stage : "";

                Stages[e.StageIndex].Progress = Converters.ConvertProgress(progress);
                Stages[e.StageIndex].StepStatus = Converters.GetStepStatus(progress);
                bool isStageCanceled = Stages[e.StageIndex].StepStatus != StepStatusStageProgress.Completed;
                CurrentStepDetails.Update(e, actualStage, isStageCanceled);

                // Failure entries use the stage text up to its first colon, so "Flash:Main"
                // becomes "Flash"; text without a colon is used whole.
                string stageName = actualStage.Split(':').First();
                bool isStepFailed = StepFailedDetails.Any(x => x.StageName == stageName && x.StepName == e.StepName);

                // A failing result adds at most one entry per stage and step name and marks the
                // stage failed, and IsFail then stays set until Clear.
                if (!string.IsNullOrWhiteSpace(e.StepResult) && e.StepResult.ToUpper() != StepResultSuccess)
                {
                    if (!isStepFailed)
                    {
                        StepFailedDetails.Add(new StepFailedDetails

                        {
                            StageName = stageName,
                            StepName = e.StepName,
                            StepResult = e.StepResult,
                            UserMessage = !string.IsNullOrWhiteSpace(e.UserMessage) ? e.UserMessage : ""
                        });
                    }
                    Stages[e.StageIndex].IsFail = true;
                }
                else
                {
                    // A blank or successful result removes earlier failure entries for the same
                    // step; ToList takes a snapshot so that removing does not disturb the
                    // enumeration.
                    StepFailedDetails.Where(x => x.StageName == stageName && x.StepName == e.StepName).ToList().All(i => StepFailedDetails.Remove(i));
                }
            }
        }

        public void Clear()
        {
            foreach (StageProgressDetails s in Stages)
            {
                s.Progress = 0;
                s.StepStatus = StepStatusStageProgress.NotStarted;
                s.IsFail = false;
            }
            // Replacing the collections, rather than clearing them, raises change notifications
            // for both properties.
            CurrentStepDetails = new CurrentStepDetails();
            StepFailedDetails = new ObservableCollection<StepFailedDetails>();
        }
    }
}
