/*
 * Provides change notification for the data models: SetProperty stores a new value and raises
 * PropertyChanged with the calling property's name. It does nothing when the default equality
 * comparer finds the value unchanged.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RenviRio.BulkOperations.DataModels
{
    public abstract class UpdateBase : INotifyPropertyChanged
    {
        protected void SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
            {
                return;
            }

            backingStore = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
