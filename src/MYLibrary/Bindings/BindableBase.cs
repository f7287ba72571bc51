/*
 * Lets view models notify WPF bindings: setters call UpdateProperty, which stores the value and
 * raises PropertyChanged under the caller's property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MYLibrary.Bindings
{
    /// <summary>
    /// Base of every bindable object: raises PropertyChanged when a property gets a new value.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void UpdateProperty<T>(ref T properValue, T newValue, [CallerMemberName] string properName = "", bool bForceUpdate = false)
        {
            // object.Equals compares by value for types that override Equals, so an equal value
            // raises nothing unless bForceUpdate is true.
            if (object.Equals(properValue, newValue) && !bForceUpdate)
                return;

            properValue = newValue;
            OnPropertyChanged(properName);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
