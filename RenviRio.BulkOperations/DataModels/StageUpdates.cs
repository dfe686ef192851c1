/*
 * Collects step update events into a list of raw stages and keeps a display summary in step with
 * them. Update writes the event into the matching step, then hands the whole stage list to the
 * summary so that its averages include the change. Data marked as a configuration file is kept
 * from events, and Clear empties the steps and resets the summary.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenviRio.BulkOperations.DataModels
{
    public class StageUpdates : UpdateBase
    {
        private List<StageProgress> _stages;
        private StageDetails _stageDetails;
        private GeneratedData _generatedData;

        public StageUpdates()
        {
            StageDetails = new StageDetails();
            Stages = new List<StageProgress>();
        }

        /// <summary>
        /// Stage names become raw stages in the given order, and the summary is built from that
        /// same list so their indexes match; this constructor does not chain to the parameterless
        /// one.
        /// </summary>
        public StageUpdates(List<string> stageStrings)
        {
            Stages = stageStrings.Select(x => new StageProgress { StageName = x }).ToList();
            StageDetails = new StageDetails(Stages);
        }

        public void Update(StepUpdateEvent update)
        {
            // A step index below 0 (a file operation reporting progress before its first step)
            // names no step, so it is ignored like an unknown stage.
            if (update.StageIndex < 0 || update.StageIndex >= Stages.Count || update.StepIndex < 0)
            {
                return;
            }
            var stage = Stages[update.StageIndex];

            // An index past the last step appends at the end, so with two steps, index 2 adds a
            // third; an existing index has all six of its fields overwritten.
            if (stage.Steps.Count == 0 ||
                stage.Steps.Count - 1 < update.StepIndex)
            {
                stage.Steps.Add(new StepProgress
                {
                    StepName = update.StepName,
                    Progress = update.Progress,
                    UserMessage = update.UserMessage,
                    StepResult = update.StepResult,
                    StepComplete = update.StepComplete,
                    UserActionRequired = update.UserActionRequired
                });
            }
            else
            {
                stage.Steps[update.StepIndex].StepName = update.StepName;
                stage.Steps[update.StepIndex].Progress = update.Progress;
                stage.Steps[update.StepIndex].UserMessage = update.UserMessage;
                stage.Steps[update.StepIndex].StepResult = update.StepResult;
                stage.Steps[update.StepIndex].StepComplete = update.StepComplete;
                stage.Steps[update.StepIndex].UserActionRequired = update.UserActionRequired;
            }

            // Only configuration-file data replaces the stored value; a later such event
            // overwrites an earlier one, and Clear leaves it in place.
            if (update.GeneratedData != null && update.GeneratedData.IsConfigFile)
            {
                GeneratedData = update.GeneratedData;
            }
            // This must run after the step is written, since the summary reads the updated raw
            // list.
            StageDetails.Update(Stages, update);
        }

        public void Clear()
        {
            foreach (StageProgress sp in Stages)
            {
                sp.Steps.Clear();
            }

            StageDetails.Clear();
        }

        public List<StageProgress> Stages
        {
            get
            {
                return _stages;
            }
            set
            {
                SetProperty(ref _stages, value);
            }
        }

        public StageDetails StageDetails
        {
            get => _stageDetails;
            set => SetProperty(ref _stageDetails, value);
        }

        public GeneratedData GeneratedData
        {
            get => _generatedData;
            set => SetProperty(ref _generatedData, value);
        }
    }
}
