/*
 * Holds one stage's name and its raw step entries; replacing Steps raises a change notification,
 * while StageName does not.
 */
using System.Collections.ObjectModel;

namespace RenviRio.BulkOperations.DataModels
{
    public class StageProgress : UpdateBase
    {
        private ObservableCollection<StepProgress> _steps = new ObservableCollection<StepProgress>();

        public string StageName { get; set; }

        public ObservableCollection<StepProgress> Steps
        {
            get => _steps;
            set => SetProperty(ref _steps, value);
        }
    }
}
