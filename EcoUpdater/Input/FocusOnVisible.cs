/*
 * Moves keyboard focus to the attached element once it has loaded and is visible. Both event
 * handlers go through TryFocus, and OnDetaching removes the handlers that OnAttached added.
 */
using System.Windows;
using System.Windows.Interactivity;

namespace EcoUpdater.Input
{
    public class FocusOnVisible : Behavior<FrameworkElement>
    {
        protected override void OnAttached()
        {
            base.AssociatedObject.Loaded += OnLoaded;
            base.AssociatedObject.IsVisibleChanged += OnVisiblityChanged;
        }

        protected override void OnDetaching()
        {
            base.AssociatedObject.Loaded -= OnLoaded;
            base.AssociatedObject.IsVisibleChanged -= OnVisiblityChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            TryFocus();
        }

        private void OnVisiblityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TryFocus();
        }

        private void TryFocus()
        {
            // IsVisibleChanged also fires when the element is hidden, and Loaded can come before
            // the element is visible, so focus is taken only when both conditions hold.
            if (base.AssociatedObject.IsLoaded && base.AssociatedObject.IsVisible)
                base.AssociatedObject.Focus();
        }
    }
}
