// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
namespace Caliburn.Micro
{
    /// <summary>
    /// Conducts one item at a time. A new item is activated only while the conductor is active
    /// (activating the conductor activates its item); the previous item is deactivated and
    /// closed when another one is activated.
    /// </summary>
    public class Conductor<T> : Screen where T : class
    {
        private T _activeItem;

        public T ActiveItem
        {
            get { return _activeItem; }
        }

        public virtual void ActivateItem(T item)
        {
            if (item != null && ReferenceEquals(item, _activeItem))
            {
                if (IsActive)
                    (item as IActivate)?.Activate();
                return;
            }

            (_activeItem as IDeactivate)?.Deactivate(true);
            if (IsActive)
                (item as IActivate)?.Activate();

            _activeItem = item;
            NotifyOfPropertyChange(nameof(ActiveItem));
        }

        protected override void OnActivate()
        {
            (_activeItem as IActivate)?.Activate();
        }

        protected override void OnDeactivate(bool close)
        {
            (_activeItem as IDeactivate)?.Deactivate(close);
        }
    }
}
