/*
 * Holds one display row for a stage: its name, a failure flag, an integer progress and a status.
 * The last three raise change notifications through the base, but Stage is a plain property
 * without one.
 */
namespace RenviRio.BulkOperations.DataModels
{
    public class StageProgressDetails : UpdateBase
    {
        private bool _isFail;
        private int _progress;
        private StepStatusStageProgress _stepStatus;

        public string Stage { get; set; }

        public bool IsFail
        {
            get => _isFail;
            set => SetProperty(ref _isFail, value);
        }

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
    }
}
