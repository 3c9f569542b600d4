using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace BatchAlignmentProfileTools.Core
{
    /// <summary>
    /// Lightweight base for every palette ViewModel: raises <see cref="PropertyChanged"/> for the
    /// changed property and exposes the standard <see cref="SetProperty"/> helper.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Sets the backing field and raises <see cref="PropertyChanged"/> only when the value actually changed.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the default equality for T. Assigning an equal value, such as the same string
            // again, raises nothing and returns false; a reference type without an Equals override
            // raises only for a different instance.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
