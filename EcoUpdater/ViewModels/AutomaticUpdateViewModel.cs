/*
 * Runs an automatic firmware update as soon as the screen activates. It opens the last-used serial
 * port, loads the firmware file chosen at start, loads devices, and then runs an ordered list of
 * IStep objects against the selected device. The list grows while it runs: successful detection of
 * a master adds steps around it, and Get4PDetails adds either a 4P transfer pair or the
 * loader-mode erase/write/verify sequence. One shared CancellationTokenSource is cancelled by a
 * Cancel button message or by a matching DefaultDevice message during a search. On success
 * navigation moves to the last page; otherwise Next is enabled, and the port is closed in both
 * cases.
 */
using Caliburn.Micro;
using EcoUpdater.Exceptions;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Interfaces;
using EcoUpdater.Model;
using EcoUpdater.Properties;
using EcoUpdater.StepModels;
using I18nResources;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Helpers;
using Belretix.Logger;
using Belretix.Serial;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.ViewModels
{
    /// <summary>
    /// Receives CancelButtonEnum and DefaultDevice messages through the event aggregator, but only
    /// between OnActivate's Subscribe and OnDeactivate's Unsubscribe.
    /// </summary>
    public class AutomaticUpdateViewModel : Screen, INavigation,
        IHandle<CancelButtonEnum>, IHandle<DefaultDevice>
    {

        private readonly IEventAggregator _eventAggregator;
        private readonly ILogger _logger;
        private readonly SerialCommunication _serial;
        private readonly DevicesContainer _devicesContainer;
        private readonly FirmwareConfigurationContainer _firmwareContainer;

        /// <summary>
        /// Working step list, changed while UpdateDeviceAsync walks it by index, so a step inserted
        /// at i + 1 runs next.
        /// </summary>
        private ObservableCollection<IStep> _updateFirmwareSteps;
        private readonly NavigationModel _navigationModel;

        private _UpdateDeviceStepsViewModel _updateDeviceStepsViewModel;

        public _UpdateDeviceStepsViewModel UpdateDeviceStepsViewModel
        {
            get { return _updateDeviceStepsViewModel; }
            set
            {
                _updateDeviceStepsViewModel = value;
                NotifyOfPropertyChange("UpdateDeviceStepsViewModel");
            }
        }

        /// <summary>
        /// Created in OnActivate and replaced after a successful SearchDevices step, because
        /// Handle(DefaultDevice) leaves the old one cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Set at the start of each loop pass; Handle(DefaultDevice) reads it to act only while a
        /// SearchDevices step is current.
        /// </summary>
        private IStep _currentStep = null;
        /// <summary>
        /// Set only by Handle(DefaultDevice); lets the loop tell a search cancelled because a
        /// device was found from other outcomes.
        /// </summary>
        private bool _deviceFound;

        public AutomaticUpdateViewModel(IEventAggregator eventAggregator, ILogger logger,
            SerialCommunication serial,
            DevicesContainer devicesContainer,
             NavigationModel navigationModel,
            FirmwareConfigurationContainer firwareContainer
            )
        {
            _eventAggregator = eventAggregator;
            _serial = serial;
            _devicesContainer = devicesContainer;
            _logger = logger;
            _navigationModel = navigationModel;
            _firmwareContainer = firwareContainer;

            _navigationModel.SetPreviousVisibility(false)
                     .SetNextVisibility(false)
                     .SetCancelText(Resources.Cancel);

            // Initial order matters: CalmDownMaster is later inserted at index 2, which puts it
            // after ValidateFirmware and before SwitchBaudrateToDeviceSpeed.
            _updateFirmwareSteps = new ObservableCollection<IStep>()
            {
                IoC.Get<DetectDevicesAutomatic>(),
                IoC.Get<ValidateFirmware>(),
                IoC.Get<SwitchBaudrateToDeviceSpeed>(),
                IoC.Get<Get4PDetails>(),

            };

            UpdateDeviceStepsViewModel = IoC.Get<_UpdateDeviceStepsViewModel>();
            UpdateDeviceStepsViewModel.UpdateFirmwareSteps = _updateFirmwareSteps;
        }

        /// <summary>
        /// Subscribing before the update starts lets Cancel messages reach Handle while the steps
        /// run.
        /// </summary>
        protected override async void OnActivate()
        {
            _eventAggregator.Subscribe(this);

            _cancellationTokenSource = new CancellationTokenSource();

            UpdateNavigationPanel(_navigationModel);
            _updateDeviceStepsViewModel.Acitvate();
            base.OnActivate();

            try
            {
                // A throw from any call here skips the rest and lands in the catch below;
                // UpdateDeviceAsync handles its own failures, so this catch mainly sees port,
                // firmware and device-loading errors.
                await ConnectToLastSelectedPort();
                LoadFirmware();
                await IoC.Get<LoadDevicesFromHexCrypt>().Execute(null, default(CancellationToken));
                // Starting selection taken from the firmware; UpdateSelectedDevice later swaps it
                // for a detected device with the same DevID.
                _devicesContainer.SelectedDevice = ConfigurationHelper.GetDeviceFromFirmware();
                await UpdateDeviceAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // The port may be open already; the update that would close it is not reached.
                await _serial.Close();
                // Leaves only Next usable so the user can move on after a failed start.
                _navigationModel.SetNextVisibility(true).SetNextIsEnable(true).SetPreviousIsEnable(false).SetCancelIsEnable(false);
                UpdateNavigationPanel(_navigationModel);
            }
        }

        protected override void OnDeactivate(bool close)
        {
            _eventAggregator.Unsubscribe(this);

            _updateDeviceStepsViewModel.Deactivate();
            base.OnDeactivate(close);
        }

        public void UpdateNavigationPanel(NavigationModel navigationModel)
        {
            _eventAggregator.PublishOnUIThread(navigationModel);
        }

        /// <summary>
        /// Only the Cancel button cancels the token, but every button value switches the panel to
        /// Next enabled and Cancel disabled.
        /// </summary>
        public void Handle(CancelButtonEnum button)
        {
            if (button == CancelButtonEnum.Cancel) _cancellationTokenSource.Cancel();
            _navigationModel.SetCancelIsEnable(false).SetNextIsEnable(true).SetNextVisibility(true); ;
            UpdateNavigationPanel(_navigationModel);
        }

        public void Handle(DefaultDevice device)
        {
            // Ignores devices whose DevID differs from the firmware's target device, and any
            // device arriving outside a SearchDevices step.
            if (device.FirmwareInfo?.DevID != _firmwareContainer.Firmware.TargetDevice) return;
            if (_currentStep.GetType()!=typeof(SearchDevices)) return;
            _deviceFound = true;
            _devicesContainer.SelectedDevice = device;
            // Cancelling ends the running search; the loop then sees _deviceFound and treats the
            // step as done.
            _cancellationTokenSource.Cancel();
        }

        private async Task ConnectToLastSelectedPort()
        {
            var allAvailablePorts = _serial.GetAvailablePortNames();
            var lastPortName = EcoUpdater.Properties.Settings.Default.LastUsedComPort;

            // Throws unless the saved port name is non-blank, is among the currently listed ports,
            // and opens successfully.
            if (string.IsNullOrWhiteSpace(lastPortName) ||
                !allAvailablePorts.Contains(lastPortName)) throw new Exception(Resources.Error_DefaultPortUnavailable);

            var isOpen = await _serial.Open(lastPortName);

            if (!isOpen) throw new Exception(Resources.Error_DefaultPortUnavailable);

            _logger.DisplayMessage($"{Resources.SuccessfullyConnectedToPort}: {lastPortName}");
        }        
        
        private void LoadFirmware()
        {
            // The same path is loaded into both a new firmware object and a new configuration
            // object, replacing any previous ones.
            var loadPath = IoC.Get<AppStartConfiguration>().ClickedFirmwarePath;
            _firmwareContainer.Firmware = new BelretixFirmware();
            _firmwareContainer.Configuration = new BelretixConfiguration();
            _firmwareContainer.Firmware.LoadFile(loadPath);
            _firmwareContainer.Configuration.LoadFile(loadPath);
            _logger.DisplayMessage(Resources.FirmwareLoadedSuccessfully);
        }

        /// <summary>
        /// Walks devices group by group and picks the first whose DevID matches the current
        /// selection, assigning addresses along the way (DevID 165 gets 1, DevID 166 gets 101 and
        /// ShouldTalkByGazModem). Because it returns at the first match, devices after the match
        /// keep their addresses, and with no match the selection is unchanged.
        /// </summary>
        private void UpdateSelectedDevice()
        {
            foreach (var keyValuePair in _devicesContainer.AllDevicesForSpeed)
            {
                foreach (var device in keyValuePair.Value)
                {
                    if (device.FirmwareInfo.DevID == 165)
                    {
                        device.FirmwareInfo.DevAddress = 1;
                    }
                    if (device.FirmwareInfo.DevID == 166)
                    {
                        device.FirmwareInfo.DevAddress = 101;
                        device.ShouldTalkByGazModem = true;
                    }

                    if (device.FirmwareInfo.DevID != _devicesContainer.SelectedDevice.FirmwareInfo.DevID) continue;

                    _devicesContainer.SelectedDevice = device;
                    return;
                }
            }
        }

        private async Task UpdateDeviceAsync()
        {  
            try
            {
                // Count() is evaluated on every pass, so steps inserted during the loop are run.
                for (var i = 0; i < _updateFirmwareSteps.Count(); i++)
                {
                    IStep step = _updateFirmwareSteps[i];
                    _currentStep = step;
                    _logger.DisplayMessage($"{Resources.StepBeginning}: {step.Name}");

                    UpdateDeviceStepsViewModel.SelectedStep = step;
                    await step.Execute(_devicesContainer.SelectedDevice, _cancellationTokenSource.Token);

                    if (_currentStep.GetType() == typeof(DetectDevicesAutomatic))
                    {
                        // When automatic detection found nothing, SearchDevices runs instead and
                        // its status overwrites the detection step's status.
                        if (!_devicesContainer.DevicesDetectedForSpeed.Any())
                        {
                            var searchDevice = IoC.Get<SearchDevices>();
                            await searchDevice.Execute(null, _cancellationTokenSource.Token);
                            _currentStep.Status = searchDevice.Status;
                        }
                        // Hardware/software versions are read for every detected device before the
                        // selection is matched.
                        var getHwSwStep = IoC.Get<GetHwSwVersion>();
                        foreach (var devicesDetectedForSpeed in _devicesContainer.DevicesDetectedForSpeed)
                        {
                            foreach (var device in devicesDetectedForSpeed.Value)
                                await getHwSwStep.Execute(device, _cancellationTokenSource.Token);
                        }

                        UpdateSelectedDevice();
                        var masterDevice = DeviceHelpers.GetDeviceMaster(_devicesContainer.SelectedDevice);
                        // With a master, detection is marked done, CalmDownMaster goes in at index
                        // 2 and LetTalkMaster at the end, and continue skips the StopProcedure
                        // check. If 4P details are later missing, the final tail is
                        // LeaveLoaderMode, LetTalkMaster, CheckFirmwareVersion, since Get4PDetails
                        // inserts at i + 1 and then appends.
                        if (_devicesContainer.SelectedDevice!=null && masterDevice!=null)
                        {
                            step.Status = StepStatusEnum.Done;
                            _updateFirmwareSteps.Insert(2, IoC.Get<CalmDownMaster>());
                            _updateFirmwareSteps.Add(IoC.Get<LetTalkMaster>());
                            _logger.DisplayMessage($"{Resources.StepEnd}: {step.Name}");
                            UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                            continue;
                        }
                    }
                    else if (_currentStep.GetType() == typeof(SearchDevices) && _deviceFound)
                    {
                        step.Status = StepStatusEnum.Done;
                        // The old source was cancelled by Handle(DefaultDevice); later steps need
                        // an uncancelled token.
                        _cancellationTokenSource = new CancellationTokenSource();
                        UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                        _logger.DisplayMessage($"{Resources.StepEnd}: {step.Name}");
                        continue;
                    }
                    else if (_currentStep.GetType() == typeof(Get4PDetails))
                    {
                        // With 4P details, two transfer steps follow immediately. Without them,
                        // six loader steps follow, from EnterLoaderMode to LeaveLoaderMode, and
                        // CheckFirmwareVersion goes at the end.
                        if (_devicesContainer.SelectedDevice.Device4PDetails != null)
                        {
                            _updateFirmwareSteps.Insert(i + 1, IoC.Get<TransferData4P>());
                            _updateFirmwareSteps.Insert(i + 2, IoC.Get<CheckTransfer4P>());
                        }
                        else
                        {                            
                            _updateFirmwareSteps.Insert(i + 1, IoC.Get<EnterLoaderMode>());
                            _updateFirmwareSteps.Insert(i + 2, IoC.Get<ConfirmLoaderMode>());
                            _updateFirmwareSteps.Insert(i + 3, IoC.Get<EraseFirmware>());
                            _updateFirmwareSteps.Insert(i + 4, IoC.Get<WriteFirmware>());
                            _updateFirmwareSteps.Insert(i + 5, IoC.Get<VerifyFirmware>());
                            _updateFirmwareSteps.Insert(i + 6, IoC.Get<LeaveLoaderMode>());
                            _updateFirmwareSteps.Add(IoC.Get<CheckFirmwareVersion>());
                        }
                    }
                    // The step view model gets a fresh copy of the list so it shows inserted steps
                    // and updated statuses.
                    UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                    // A step reporting StopProcedure ends the loop through StepExecutionException,
                    // caught below.
                    if (step.StopProcedure())
                    {
                        throw new StepExecutionException(step.Name);
                    }
                    _logger.DisplayMessage($"{Resources.StepEnd}: {step.Name}");
                }

                // Reached only when the loop finishes without a throw; the flag drives the finally
                // block and the status text on the next screen.
                _firmwareContainer.FirmwareWrittenSuccessfully = true;

                _logger.Info(Resources.FirmwareSuccessfullyUpdated);
                _eventAggregator.PublishOnUIThread(NavigationModeEnum.Last);
            }
            catch(StepExecutionException stepEx)
            {
                UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                _logger.Error(stepEx);
            }
            catch (Exception ex)
            {
                // For unexpected errors, the current step is marked failed and logged twice: once
                // with the original exception and once as a step exception naming the step.
                _currentStep.Status = StepStatusEnum.Failed;
                UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                _logger.Error(ex);
                _logger.Error(new StepExecutionException(_currentStep.Name));
            }
            finally
            {
                // On success navigation already moved to the last page, so Next is enabled only on
                // failure; the port is closed in every outcome.
                if (!_firmwareContainer.FirmwareWrittenSuccessfully)
                {
                    _navigationModel.SetNextIsEnable(true).SetNextVisibility(true).SetCancelIsEnable(false);
                    UpdateNavigationPanel(_navigationModel);
                }
                await _serial.Close();
            }
        }
    }
}
