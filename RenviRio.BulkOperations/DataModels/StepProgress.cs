/*
 * Holds the raw state of one step as last reported by an update event: its name, progress, user
 * message, result text, and its completion and user-action flags. Every property raises a change
 * notification through the base when its value differs. StageDetails averages the float Progress
 * across a stage's steps, and StageUpdates overwrites all six fields on each event for that step.
 */
namespace RenviRio.BulkOperations.DataModels
{
    public class StepProgress : UpdateBase
    {
        private string _stepName;
        private float _progress;
        private string _userMessage;
        private string _stepResult;
        private bool _stepComplete;
        private bool _userActionRequired;

        public string StepName
        {
            get => _stepName;
            set => SetProperty(ref _stepName, value);
        }

        public float Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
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

        public bool StepComplete
        {
            get => _stepComplete;
            set => SetProperty(ref _stepComplete, value);
        }

        public bool UserActionRequired
        {
            get => _userActionRequired;
            set => SetProperty(ref _userActionRequired, value);
        }
    }
}
