// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;
using System.Linq;
using System.Windows;

namespace Caliburn.Micro
{
    /// <summary>
    /// Initialize points IoC at the overrides and runs Configure. Tests on .NET (no WPF) construct
    /// the app's bootstrapper and use its container, so Initialize and the members it calls mention
    /// no WPF type in their bodies: the runtime resolves those types only when a method that uses
    /// them is compiled, that is, called. Everything touching Application, Window or Dispatcher is
    /// in HookApplication, OnStartup and DisplayRootViewFor, reached only when an Application exists.
    /// </summary>
    public abstract class BootstrapperBase
    {
        private bool _isInitialized;

        public void Initialize()
        {
            if (_isInitialized)
                return;
            _isInitialized = true;

            IoC.GetInstance = GetInstance;
            Configure();

            // PresentationFramework is loaded once a WPF Application has been created (App.xaml);
            // a test process never loads it, so HookApplication is never compiled there.
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework"))
                HookApplication();
        }

        protected virtual void Configure()
        {
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        /// <summary>
        /// Runs on Application.Startup; e is the StartupEventArgs. Its parameter is EventArgs,
        /// unlike Caliburn.Micro's, because an override whose signature names a WPF type makes
        /// .NET fail to load the derived bootstrapper class at all.
        /// </summary>
        protected virtual void OnStartup(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Creates the view model through IoC, shows its view as the main window with the model
        /// as DataContext, activates the model and deactivates (closes) it when the window closes.
        /// </summary>
        protected void DisplayRootViewFor<TViewModel>()
        {
            var model = IoC.GetInstance(typeof(TViewModel), null);
            var window = ViewLocator.LocateForModel(model) as Window;
            if (window == null)
                throw new InvalidOperationException($"The view of {typeof(TViewModel).FullName} is not a Window.");

            window.DataContext = model;
            (model as IActivate)?.Activate();
            if (model is IDeactivate deactivate)
                window.Closed += (s, e) => deactivate.Deactivate(true);

            Application.Current.MainWindow = window;
            window.Show();
        }

        private void HookApplication()
        {
            var application = Application.Current;
            if (application == null)
                return;

            var dispatcher = application.Dispatcher;
            Execute.InitializeWithDispatcher(action =>
            {
                if (dispatcher.CheckAccess())
                    action();
                else
                    dispatcher.Invoke(action);
            });
            application.Startup += OnStartup;
        }
    }
}
