// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// Runs actions on the UI thread. With no marshaller installed (tests, libraries) the action
    /// runs inline on the calling thread; the WPF bootstrapper installs the Dispatcher.
    /// </summary>
    public static class Execute
    {
        private static volatile Action<Action> _onUIThread;

        /// <summary>
        /// Installs the UI-thread marshaller. It must run the action synchronously and may run it
        /// inline when already on the UI thread.
        /// </summary>
        public static void InitializeWithDispatcher(Action<Action> onUIThread)
        {
            _onUIThread = onUIThread;
        }

        public static void OnUIThread(this Action action)
        {
            var onUIThread = _onUIThread;
            if (onUIThread == null)
                action();
            else
                onUIThread(action);
        }
    }
}
