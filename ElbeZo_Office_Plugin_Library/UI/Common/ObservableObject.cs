/*
 * Set stores a changed value and raises PropertyChanged under the calling property's name, which
 * CallerMemberName fills in.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElbeZo_Office_Plugin_Library.UI.Common
{
    /// <summary>Base of the models and view models: change notification for bound properties.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values, by the type's default equality, raise no event; the return tells
            // whether the value changed.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            Raise(name);
            return true;
        }

        protected void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
