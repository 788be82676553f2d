// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Caliburn.Micro
{
    public interface INotifyPropertyChangedEx : INotifyPropertyChanged
    {
        void NotifyOfPropertyChange(string propertyName);
    }

    /// <summary>
    /// Raises PropertyChanged through Execute.OnUIThread.
    /// </summary>
    public class PropertyChangedBase : INotifyPropertyChangedEx
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Unlike Caliburn.Micro, this stub has no IsNotifying switch, so every call raises
        /// PropertyChanged.
        /// </summary>
        public virtual void NotifyOfPropertyChange(string propertyName)
        {
            Execute.OnUIThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            NotifyOfPropertyChange(((MemberExpression)body).Member.Name);
        }
    }
}
