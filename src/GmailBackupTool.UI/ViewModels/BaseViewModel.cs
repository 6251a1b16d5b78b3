/*
 * Gives the view models property-change notification through a shared SetProperty helper, which
 * assigns and notifies only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GmailBackupTool.UI.ViewModels
{
    /// <summary>
    /// Base class for all ViewModels implementing INotifyPropertyChanged.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses object.Equals, so nulls compare without error and value types are boxed. An
            // unchanged value returns false and raises nothing, and callers use that result to
            // skip their dependent notifications.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
