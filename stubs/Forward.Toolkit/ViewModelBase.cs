// Stand-in for Forward.Toolkit: the base of view models with change notification.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using Forward.Toolkit.Extensions;

namespace Forward.Toolkit.MVVM
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Stores a changed value, raises the change and then runs the callback.</summary>
        protected void UpdateProperty<T>(Expression<Func<T>> property, ref T field, T value, Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(property);
            onChanged?.Invoke();
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property.Name(property.Body)));
        }
    }
}
