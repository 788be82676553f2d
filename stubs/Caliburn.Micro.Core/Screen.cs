// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
namespace Caliburn.Micro
{
    public interface IActivate
    {
        bool IsActive { get; }

        void Activate();
    }

    public interface IDeactivate
    {
        void Deactivate(bool close);
    }

    public interface IScreen : IActivate, IDeactivate, INotifyPropertyChangedEx
    {
    }

    /// <summary>
    /// Activate and Deactivate are explicit, as in Caliburn.Micro, so subclasses may declare
    /// their own methods of those names. OnInitialize runs before the first OnActivate.
    /// </summary>
    public class Screen : PropertyChangedBase, IScreen
    {
        private bool _isActive;
        private bool _isInitialized;

        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                _isActive = value;
                NotifyOfPropertyChange(nameof(IsActive));
            }
        }

        void IActivate.Activate()
        {
            if (IsActive)
                return;

            if (!_isInitialized)
            {
                _isInitialized = true;
                OnInitialize();
            }

            IsActive = true;
            OnActivate();
        }

        void IDeactivate.Deactivate(bool close)
        {
            if (!IsActive)
                return;

            IsActive = false;
            OnDeactivate(close);
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate(bool close)
        {
        }
    }
}
