namespace RenviRio.BulkOperations.DataModels
{
    /// <summary>
    /// The step most recently reported, shown beside the stage list: its stage, name, progress
    /// and messages.
    /// </summary>
    public class CurrentStepDetails : UpdateBase
    {
        private string _stageName;
        private string _stepName;
        private int _progress;
        private StepStatusStageProgress _stepStatus;
        private string _userMessage;
        private string _stepResult;
        private bool _userActionRequired;
        private bool _isStageCanceled;

        public string StageName
        {
            get => _stageName;
            set => SetProperty(ref _stageName, value);
        }

        public string StepName
        {
            get => _stepName;
            set => SetProperty(ref _stepName, value);
        }

        /// <summary>
        /// Whole percent of the step.
        /// </summary>
        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public StepStatusStageProgress StepStatus
        {
            get => _stepStatus;
            set => SetProperty(ref _stepStatus, value);
        }

        public string UserMessage
        {
            get => _userMessage;
            set => SetProperty(ref _userMessage, value);
        }

        public string StepResult
        {
            get => _stepResult;
            set => SetProperty(ref _stepResult, value);
        }

        public bool UserActionRequired
        {
            get => _userActionRequired;
            set => SetProperty(ref _userActionRequired, value);
        }

        /// <summary>
        /// As StageDetails passes it: true while the stage is not Completed.
        /// </summary>
        public bool IsStageCanceled
        {
            get => _isStageCanceled;
            set => SetProperty(ref _isStageCanceled, value);
        }

        /// <summary>
        /// Shows the step of the update; stageName is the full name of its stage.
        /// </summary>
        public void Update(StepUpdateEvent update, string stageName, bool isStageCanceled)
        {
            StageName = stageName;
            StepName = update.StepName;
            Progress = Converters.ConvertProgress(update.Progress);
            StepStatus = Converters.GetStepStatus(update.Progress);
            UserMessage = update.UserMessage;
            StepResult = update.StepResult;
            UserActionRequired = update.UserActionRequired;
            IsStageCanceled = isStageCanceled;
        }
    }
}
