/*
 * Shows the result page after an update. On activation it publishes its navigation state and sets
 * the status text from FirmwareWrittenSuccessfully, which the automatic update screen sets.
 * UpdateNextDevice resets the shared device and firmware containers, closes the serial port and
 * publishes NavigationModeEnum.First, so the wizard starts again for another device.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Interfaces;
using EcoUpdater.Model;
using I18nResources;
using Belretix.Configuration.Models;
using Belretix.Logger;
using Belretix.Serial;
using System;
using System.IO.Ports;

namespace EcoUpdater.ViewModels
{
    public class FirmwareUpdatedViewModel : Screen, INavigation
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly SerialCommunication _serial;
        private readonly DevicesContainer _devicesContainer;
        private readonly ILogger _logger;
        private readonly NavigationModel _navigationModel;
        private readonly FirmwareConfigurationContainer _firmwareContainer;
        private bool _isWriteSucceed;
        private string _updateStatusText;

        public bool IsWriteSucceed
        {
            get { return _isWriteSucceed; }
            set { _isWriteSucceed = value; NotifyOfPropertyChange("IsWriteSucceed"); }
        }

        public string UpdateStatusText
        {
            get { return _updateStatusText; }
            set { _updateStatusText = value; NotifyOfPropertyChange("UpdateStatusText"); }
        }

        public FirmwareUpdatedViewModel(IEventAggregator eventAggregator, ILogger logger, SerialCommunication serial, DevicesContainer devicesContainer, NavigationModel navigationModel,
            FirmwareConfigurationContainer firmwareContainer)
        {
            _eventAggregator = eventAggregator;
            _serial = serial;
            _devicesContainer = devicesContainer;
            _logger = logger;
            _navigationModel = navigationModel;
            _firmwareContainer = firmwareContainer;

            // On this page Previous and Next are hidden and the cancel button is labelled Exit.
            _navigationModel.SetPreviousVisibility(false)
                            .SetNextVisibility(false)
                            .SetCancelText(Resources.Exit);
        }

        protected override void OnActivate()
        {
            _eventAggregator.Subscribe(this);

            UpdateNavigationPanel(_navigationModel);

            // The text is read once per activation, so it reflects the flag as it stood when the
            // page opened.
            UpdateStatusText = _firmwareContainer.FirmwareWrittenSuccessfully ? Resources.FirmwareLoadedSuccessfully : Resources.FirmwareWriteError;
            base.OnActivate();
        }

        /// <summary>
        /// Unsubscribing stops this inactive page from receiving aggregator messages.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            _eventAggregator.Unsubscribe(this);

            base.OnDeactivate(close);
        }

        public void UpdateNavigationPanel(NavigationModel navigationModel)
        {
            _eventAggregator.PublishOnUIThread(navigationModel);
        }

        /// <summary>
        /// Clearing both containers keeps this run's device and firmware from carrying over into
        /// the next update.
        /// </summary>
        public void UpdateNextDevice()
        {
            _devicesContainer.Clear();
            _firmwareContainer.Clear();
            _serial.Close();
            _eventAggregator.PublishOnUIThread(NavigationModeEnum.First);
        }
    }
}
