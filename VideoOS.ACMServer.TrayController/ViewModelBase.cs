using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VideoOS.ACMServer.TrayController
{
    /// <summary>
    /// Abstract class that can be used for binding object
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        #region IDisposable
        /// <summary>
        /// Dispose the viewmodel
        /// </summary>
        public abstract void Dispose(bool disposing);

        /// <summary>
        /// Event that is raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            // Without this check, raising the event with no subscribers would throw
            // NullReferenceException.
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns false and raises nothing when object.Equals finds the value unchanged. Called
        /// from a setter, CallerMemberName supplies that property's name.
        /// </summary>
        public bool SetProperty<TProperty>(
            ref TProperty storageField,
            TProperty value,
            [CallerMemberName] string propertyName = "")
        {
            if (Equals(storageField, value))
            {
                return false;
            }
            storageField = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Dispose the viewmodel
        /// </summary>
        public void Dispose()
        {
            // Derived classes release their resources in Dispose(true). SuppressFinalize skips
            // finalization once that has run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
