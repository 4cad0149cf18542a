/*
 * Gives page view models property change notification plus a help topic id that each page
 * overrides. Derived classes call SetProperty from their setters so that a change is only
 * announced when the value really differs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Evvitra.UI.WpfApp.ViewModels.Base
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Identificador del tema del manual al que corresponde esta página. Las páginas sobreescriben este valor.
        /// </summary>
        public virtual string HelpTopicId => "general";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the type's default equality, so setting the same string again returns false and
            // raises nothing; callers can use the result to announce dependent properties.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
