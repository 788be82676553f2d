/*
 * Wires the application up through Caliburn.Micro. Configure fills a SimpleContainer with shared
 * singletons (the aggregator, the logger, SerialCommunication, the device and firmware containers,
 * the start configuration and the screen view models) and with per-request update steps.
 * GetInstance is the resolver that IoC.Get and the framework go through. OnStartup reads the
 * command line into AppStartConfiguration and then opens the shell.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Model;
using EcoUpdater.StepModels;
using EcoUpdater.ViewModels;
using Belretix.Configuration.Models;
using Belretix.Logger;
using Belretix.Serial;
using System;
using System.Threading;
using System.Windows;

namespace EcoUpdater
{
    /// <summary>
    /// The start: one list of registrations, then the command line, the culture and the shell.
    /// </summary>
    public class Bootstrapper : BootstrapperBase
    {
        /// <summary>
        /// Created in Configure; GetInstance dereferences it, so nothing may be resolved before
        /// Configure has run.
        /// </summary>
        private SimpleContainer _container;

        public Bootstrapper()
        {
            // BootstrapperBase.Initialize calls Configure and hooks OnStartup to the application's
            // startup.
            Initialize();
        }

        protected override void Configure()
        {
            _container = new SimpleContainer();
            var eventAggregator = new EventAggregator();

            // Registered as an instance, so the logger and every constructor asking for
            // IEventAggregator share this one aggregator.
            _container.Instance<IEventAggregator>(eventAggregator);
            // Built directly with null as its first argument and the shared aggregator as its
            // second; every ILogger request returns this object.
            _container.Instance<ILogger>(new Logger(null, eventAggregator));
            // Singletons: the first request builds the object, and every later step or view model
            // gets that same one.
            _container.Singleton<SerialCommunication>();
            _container.Singleton<DevicesContainer>();
            _container.Singleton<FirmwareConfigurationContainer>();
            _container.Singleton<AppStartConfiguration>();

            // Each screen changes its own NavigationModel and each step initialises its own timer.
            _container.PerRequest<NavigationModel>();
            _container.PerRequest<DelayTimer>();
            _container.PerRequest<CalmDownMaster>();
            _container.PerRequest<CheckFirmwareVersion>();
            _container.PerRequest<CheckTransfer4P>();
            _container.PerRequest<ConfirmLoaderMode>();
            _container.PerRequest<DetectAllDevices>();
            _container.PerRequest<DetectDevicesAutomatic>();
            _container.PerRequest<DetectFristMasterDevice>();
            _container.PerRequest<EnterLoaderMode>();
            _container.PerRequest<EraseEeprom>();
            _container.PerRequest<EraseFirmware>();
            _container.PerRequest<Get4PDetails>();
            _container.PerRequest<GetHwSwVersion>();
            _container.PerRequest<LeaveLoaderMode>();
            _container.PerRequest<LetTalkMaster>();
            _container.PerRequest<LoadDevicesFromHexCrypt>();
            _container.PerRequest<ReadConfigurationFromFile>();
            _container.PerRequest<ReadConfigurationSchema>();
            _container.PerRequest<ReadCurrentConfiguration>();
            _container.PerRequest<ReadDefaultConfiguration>();
            _container.PerRequest<RestoreCurrentConfiguration>();
            _container.PerRequest<RestoreDefaultConfiguration>();
            _container.PerRequest<SearchDevices>();
            _container.PerRequest<SwitchBaudrateToDeviceSpeed>();
            _container.PerRequest<TransferData4P>();
            _container.PerRequest<ValidateFirmware>();
            _container.PerRequest<ValidateFirmware4P>();
            _container.PerRequest<VerifyFirmware>();
            _container.PerRequest<WaitForDeviceInLoaderMode>();
            _container.PerRequest<WriteCurrentConfigurationFromFile>();
            _container.PerRequest<WriteDefaultConfigurationFromFile>();
            _container.PerRequest<WriteFirmware>();

            // Each screen view model is built once and then returned to every requester, so its
            // state is kept.
            _container.Singleton<ShellViewModel>();
            _container.Singleton<AutomaticUpdateViewModel>();
            _container.Singleton<SelectDeviceViewModel>();
            _container.Singleton<SelectFirmwareViewModel>();
            _container.Singleton<UpdateDeviceViewModel>();
            _container.Singleton<FirmwareUpdatedViewModel>();
            _container.Singleton<TransmissionIndicatorViewModel>();
            // Unlike the other screens, each request for this view model builds a new one.
            _container.PerRequest<_UpdateDeviceStepsViewModel>();
        }

        protected override object GetInstance(Type service, string key)
        {
            // The container yields null for an unregistered service; this turns that into an
            // exception naming the type.
            return _container.GetInstance(service, key) ?? throw new InvalidOperationException("Could not locate any instances of " + service);
        }

        /// <summary>
        /// Runs only under an Application: the command line, its culture, then the shell.
        /// </summary>
        protected override void OnStartup(object sender, EventArgs e)
        {
            // IoC.Get goes through GetInstance above, so this is the singleton registered in
            // Configure.
            var appStartConfiguration = IoC.Get<AppStartConfiguration>();
            appStartConfiguration.ParseAppParameters(((StartupEventArgs)e).Args);
            // When no culture is given, the system culture stays in place.
            if (appStartConfiguration.Culture != null)
            {
                Thread.CurrentThread.CurrentCulture = appStartConfiguration.Culture;
                Thread.CurrentThread.CurrentUICulture = appStartConfiguration.Culture;
                I18nResources.Resources.Culture = appStartConfiguration.Culture;
            }

            // Resolves the shell through GetInstance and shows its view as the main window.
            DisplayRootViewFor<ShellViewModel>();
        }
    }
}
