/*
 * Holds one failed step for display: the stage name, the step name, the result text and the user
 * message, each raising a change notification. StageDetails adds at most one entry per stage and
 * step name and removes it when that step later reports success.
 */
namespace RenviRio.BulkOperations.DataModels
{
    public class StepFailedDetails : UpdateBase
    {
        private string _stageName;
        private string _stepName;
        private string _stepResult;
        private string _userMessage;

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

        public string StepResult
        {
            get => _stepResult;
            set => SetProperty(ref _stepResult, value);
        }

        public string UserMessage
        {
            get => _userMessage;
            set => SetProperty(ref _userMessage, value);
        }
    }
}
