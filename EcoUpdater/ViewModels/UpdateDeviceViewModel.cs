/*
 * Runs a firmware update as an ordered list of IStep objects against the selected device. On
 * activation, InitSteps builds the list from the device (4P support, a master device) and from the
 * firmware options (dead recovery, keeping default or current configuration). UpdateDeviceAsync
 * then executes the steps one by one with a cancellation token that the shell's Cancel button
 * trips. The list can grow during the run: after Get4PDetails, either the rest of the 4P path or a
 * plain update path is inserted behind the current step, and each change is copied to the steps
 * view model for display. Success marks the firmware as written and moves the shell to the next
 * screen. A failure re-enables Previous and Next instead, and the serial port is closed either
 * way.
 */
using Caliburn.Micro;
using EcoUpdater.Interfaces;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Model;
using EcoUpdater.StepModels;
using MahApps.Metro.Controls.Dialogs;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.Helpers;
using Belretix.Devices.Models;
using Belretix.Logger;
using Belretix.Serial;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using I18nResources;
using EcoUpdater.Exceptions;

namespace EcoUpdater.ViewModels
{
    public class UpdateDeviceViewModel : Screen,
        INavigation,
        IHandle<CancelButtonEnum>
    {
        #region Service declarations
        private readonly IEventAggregator _eventAggregator;
        private readonly ILogger _logger;
        private readonly SerialCommunication _serial;
        private readonly DevicesContainer _devicesContainer;
        private readonly FirmwareConfigurationContainer _firmwareContainer;
        private readonly NavigationModel _navigationModel;
        private readonly AppStartConfiguration _appStartConfiguration;
        /// <summary>
        /// Rebuilt by InitSteps on each activation and extended by inserts during a run. OnActivate
        /// hands this same collection to the steps view model, and later refreshes pass copies.
        /// </summary>
        private ObservableCollection<IStep> _updateFirmwareSteps;
        #endregion

        #region Properties
        private _UpdateDeviceStepsViewModel _updateDeviceStepsViewModel;
        /// <summary>
        /// Replaced on each activation, so a cancel from an earlier run does not carry over to the
        /// next one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public _UpdateDeviceStepsViewModel UpdateDeviceStepsViewModel
        {
            get { return _updateDeviceStepsViewModel; }
            set
            {
                _updateDeviceStepsViewModel = value;
                NotifyOfPropertyChange(() => UpdateDeviceStepsViewModel);
            }
        }
        #endregion

        #region Constructor
        public UpdateDeviceViewModel(IEventAggregator eventAggregator, ILogger logger, SerialCommunication serial, 
            DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, NavigationModel navigationModel,
            AppStartConfiguration appStartConfiguration)
        {
            _eventAggregator = eventAggregator;
            _serial = serial;
            _devicesContainer = devicesContainer;
            _logger = logger;
            _firmwareContainer = firmwareContainer;
            _navigationModel = navigationModel;
            _appStartConfiguration = appStartConfiguration;

            UpdateDeviceStepsViewModel = IoC.Get<_UpdateDeviceStepsViewModel>();
        }
        #endregion

        #region INavigation implementation
        public void UpdateNavigationPanel(NavigationModel navigationModel)
        {
            _eventAggregator.PublishOnUIThread(navigationModel);
        }
        #endregion

        #region Screen overrides
        protected override void OnActivate()
        {
            _eventAggregator.Subscribe(this);

            _cancellationTokenSource = new CancellationTokenSource();
            // Previous and Next are shown but disabled while the steps run, leaving only Cancel
            // usable. The finally block of UpdateDeviceAsync re-enables them if the update did not
            // succeed.
            _navigationModel.SetPreviousVisibility(true)
                .SetPreviousIsEnable(false)
                .SetNextVisibility(true)
                .SetNextIsEnable(false)
                .SetNextText(Resources.Next)
                .SetCancelIsEnable(true);
            UpdateNavigationPanel(_navigationModel);

            // The list has to exist before the steps view model receives it and before
            // UpdateDeviceAsync iterates it.
            InitSteps();
            UpdateDeviceStepsViewModel.UpdateFirmwareSteps = _updateFirmwareSteps;
            UpdateDeviceStepsViewModel.Acitvate();

            base.OnActivate();

            // This is async void, so OnActivate returns at the first await inside it and the steps
            // keep running after activation completes.
            UpdateDeviceAsync();
        }

        protected override void OnDeactivate(bool close)
        {
            // Unsubscribing keeps later Cancel presses from reaching this screen.
            _eventAggregator.Unsubscribe(this);
            UpdateDeviceStepsViewModel.Deactivate();
            base.OnDeactivate(close);
        }
        #endregion

        #region IHandle implementation
        public void Handle(CancelButtonEnum button)
        {
            // The token is passed to every step's Execute, which is how the running step is
            // reached; the panel is then republished unchanged.
            if (button == CancelButtonEnum.Cancel)
                _cancellationTokenSource.Cancel();
            UpdateNavigationPanel(_navigationModel);
        }
        #endregion

        #region Methods

        private void InitSteps()
        {
            _updateFirmwareSteps = new ObservableCollection<IStep>();
            _updateFirmwareSteps.Add(IoC.Get<SwitchBaudrateToDeviceSpeed>());

            // Worked out from the device as originally selected, before dead recovery may replace
            // it. It decides whether CalmDownMaster is added here and LetTalkMaster at the end.
            var masterDevice = _devicesContainer.SelectedDevice == null ? null : DeviceHelpers.GetDeviceMaster(_devicesContainer.SelectedDevice);
            if (masterDevice != null)
                _updateFirmwareSteps.Add(IoC.Get<CalmDownMaster>());

            //If dead recovery is checked
            if (_firmwareContainer.DeadRecovery)
            {
                //Then replace the selected device with a new selected device based on the firmware type.
                _devicesContainer.SelectedDevice = ConfigurationHelper.GetDeviceFromFirmware();
                // In dead recovery, the replacement device is marked NormalModeSingle.
                // WaitForDeviceInLoaderMode then takes the place of the configuration reads and
                // EnterLoaderMode.
                _devicesContainer.SelectedDevice.DeviceState = DeviceStateEnum.NormalModeSingle;
                _updateFirmwareSteps.Add(IoC.Get<WaitForDeviceInLoaderMode>());
            }
            else
            {
                // Needs a non-null SelectedDevice. 4P devices get only Get4PDetails here and the
                // method returns early; their update steps are inserted at run time by
                // CheckIfDevice4PDetailsNotNull. With a master, the starting list is
                // SwitchBaudrateToDeviceSpeed, CalmDownMaster, Get4PDetails, LetTalkMaster.
                if (_devicesContainer.SelectedDevice.WorksWith4P)
                {
                    _updateFirmwareSteps.Add(IoC.Get<Get4PDetails>());
                    if(masterDevice != null)
                        _updateFirmwareSteps.Add(IoC.Get<LetTalkMaster>());
                    return;
                }

                //Check if the user has a config file loaded. If he does, read the current and default configurations from
                //the config file and not from flash memory. Overrides the values read from firmware
                if (!_firmwareContainer.KeepCurrentConfiguration
                    || !_firmwareContainer.KeepDefaultConfiguration)
                {
                    // Runs at once while the list is built rather than as a listed step. It gets
                    // default(CancellationToken), which can never be cancelled.
                    IoC.Get<ReadConfigurationFromFile>().Execute(_devicesContainer.SelectedDevice, default(CancellationToken));
                }

                //If the user checked the Keep Default Configuration button
                if (_firmwareContainer.KeepDefaultConfiguration)
                {
                    _updateFirmwareSteps.Add(IoC.Get<ReadDefaultConfiguration>());
                }

                //If the user checked the Keep Current Configuration button
                if (_firmwareContainer.KeepCurrentConfiguration)
                {
                    _updateFirmwareSteps.Add(IoC.Get<ReadCurrentConfiguration>());
                }

                _updateFirmwareSteps.Add(IoC.Get<EnterLoaderMode>());
            }

            // From here the tail is shared by the dead-recovery and normal paths. Example: no
            // master, not 4P, no dead recovery and both keep flags set gives 13 steps. These are
            // SwitchBaudrateToDeviceSpeed, ReadDefaultConfiguration, ReadCurrentConfiguration,
            // EnterLoaderMode, the five loader steps, ReadConfigurationSchema, both Restore steps
            // and CheckFirmwareVersion, plus any write-from-file steps.
            _updateFirmwareSteps.Add(IoC.Get<ConfirmLoaderMode>());
            _updateFirmwareSteps.Add(IoC.Get<EraseFirmware>());
            _updateFirmwareSteps.Add(IoC.Get<WriteFirmware>());
            _updateFirmwareSteps.Add(IoC.Get<VerifyFirmware>());
            _updateFirmwareSteps.Add(IoC.Get<LeaveLoaderMode>());

            if (_firmwareContainer.KeepCurrentConfiguration
                    || _firmwareContainer.KeepDefaultConfiguration)
            {
                // Placed after LeaveLoaderMode and before any write or restore step.
                _updateFirmwareSteps.Add(IoC.Get<ReadConfigurationSchema>());
            }

            //If a default configuration was read, call the write configuration method for default
            if (_devicesContainer.SelectedDevice.ConfigurationFromFile != null && 
                _devicesContainer.SelectedDevice.ConfigurationFromFile.IsLoadedDefaultConfigFromFile)
            {
                _updateFirmwareSteps.Add(IoC.Get<WriteDefaultConfigurationFromFile>());
            }

            //If a current configuration was read, call the write configuration method for current
            if (_devicesContainer.SelectedDevice.ConfigurationFromFile != null && 
                _devicesContainer.SelectedDevice.ConfigurationFromFile.IsLoadedCurrentConfigFromFile)
            {
                _updateFirmwareSteps.Add(IoC.Get<WriteCurrentConfigurationFromFile>());
            }

            //If the normal flow is executed, with keep configuratio of default or current, execute restore configuration methods
            if (_firmwareContainer.KeepDefaultConfiguration)
            {
                _updateFirmwareSteps.Add(IoC.Get<RestoreDefaultConfiguration>());
            }

            if (_firmwareContainer.KeepCurrentConfiguration)
            {
                _updateFirmwareSteps.Add(IoC.Get<RestoreCurrentConfiguration>());
            }

            _updateFirmwareSteps.Add(IoC.Get<CheckFirmwareVersion>());

            if (masterDevice != null)
                _updateFirmwareSteps.Add(IoC.Get<LetTalkMaster>());
        }

        private async void UpdateDeviceAsync()
        {
            IStep currentStep = null;
            try
            {
                // Count is re-read on every pass, so steps inserted after index i during the run
                // are executed by this same loop.
                for (int i = 0; i < _updateFirmwareSteps.Count; i++)
                {
                    IStep step = _updateFirmwareSteps[i];
                    Debug.WriteLine($"================================ START {step} =====================================");
                    currentStep = step;
                    _logger.DisplayMessage(Resources.StepBeginning + ": " + step.Name);
                    UpdateDeviceStepsViewModel.SelectedStep = step;

                    // SelectedDevice is read again for each step, so a device replaced during the
                    // run is the one later steps receive.
                    await step.Execute(_devicesContainer.SelectedDevice, _cancellationTokenSource.Token);

                    /// This method was added for the temporary fix of the UART FIFO. 
                    if (currentStep.GetType() == typeof(Get4PDetails))
                    {
                        // Retry example: with Get4PDetails at index 2, the result has Position 1
                        // and ShouldGoOn false. Continue then runs i++ back to 2 and executes
                        // Get4PDetails again. Whenever ShouldGoOn is false, the refresh,
                        // StopProcedure check and end message below are skipped for this step.
                        var result = await CheckIfDevice4PDetailsNotNull(i, currentStep);
                        i = result.Position;
                        if(!result.ShouldGoOn)
                            continue;
                    }

                    // A fresh copy replaces the displayed collection, so the view picks up
                    // inserted steps and changed statuses.
                    UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);

                    // StopProcedure lets a step report failure without throwing. Turning that into
                    // StepExecutionException ends the loop through the first catch, which leaves
                    // FirmwareWrittenSuccessfully unset.
                    if (step.StopProcedure())
                    {
                        throw new StepExecutionException(step.Name);
                    }
                    _logger.DisplayMessage(Resources.StepEnd + ": " + step.Name);

                }
                // Reached only when the loop ends without an exception. Publishing Next makes the
                // shell move from this screen (key 2) to FirmwareUpdatedViewModel (key 3).
                _firmwareContainer.FirmwareWrittenSuccessfully = true;
                _logger.Info(Resources.FirmwareSuccessfullyUpdated);
                _eventAggregator.PublishOnUIThread(NavigationModeEnum.Next);
            }
            catch (StepExecutionException stepEx)
            {
                /* Catches the exception thrown by the StopProcedure() */
                UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                _logger.Error(stepEx);
            }
            catch (Exception ex)
            {
                /* Catches any other exception thrown by uncaught methods */
                currentStep.Status = StepStatusEnum.Failed;
                // The step that was running when the exception escaped has just been marked
                // Failed, and the copy shows that. The error is logged twice: as thrown, and as a
                // StepExecutionException naming the step.
                UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                _logger.Error(ex);
                _logger.Error(new StepExecutionException(currentStep.Name));
            }
            finally
            {
                // Cleared after every run, so the next Get4PDetails result is checked against null
                // afresh by CheckIfDevice4PDetailsNotNull.
                _devicesContainer.SelectedDevice.Device4PDetails = null;

                //Certain errors can prevent the firmware from being updated
                if (!_firmwareContainer.FirmwareWrittenSuccessfully)
                {
                    // Once the steps have stopped without success, Previous and Next become usable
                    // and Cancel is disabled.
                    _navigationModel.SetNextIsEnable(true)
                    .SetPreviousIsEnable(true)
                    .SetCancelIsEnable(false);
                    UpdateNavigationPanel(_navigationModel);
                }

                // The port is closed on success and on failure alike, after any navigation change
                // has been published.
                await _serial.Close();
            }
        }

        #endregion

        #region Temporary fix for FIFO causing transfer to fail

        private Task<MessageDialogResult> NotGet4PDetailsMessageBox()
        {
            // The three buttons map to the results tested in CheckIfDevice4PDetailsNotNull.
            // Affirmative is Try again, Negative is Cancel and FirstAuxiliary is Continue without
            // 4P.
            return MessageDialog.Display(
                            Resources.DialogTitle_Warning,
                            Resources.Error_UnsuccessfulDownload4PDetails,
                            MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary,
                            new MetroDialogSettings
                            {
                                AffirmativeButtonText = Resources.TryAgain,
                                NegativeButtonText = Resources.Cancel,
                                FirstAuxiliaryButtonText = Resources.ContinueWithout4P
                            }
                );
        }

        /// <summary>
        /// Called right after Get4PDetails ran at index i. It returns the index the loop resumes
        /// from and whether the caller's post-step checks apply. When details are present, the
        /// three 4P steps go right behind i: with Get4PDetails at 2 they land at 3, 4 and 5, and a
        /// following LetTalkMaster moves to 6.
        /// </summary>
        private async Task<CurrentStepPositionAndShouldContinue> CheckIfDevice4PDetailsNotNull(int i, IStep currentStep)
        {
            bool shouldContinue = false;
            if (_devicesContainer.SelectedDevice.Device4PDetails != null)
            {
                _logger.Info(Resources.GetDevice4PDetails_Success + ". " + Resources.Device + ": " + _devicesContainer.SelectedDevice.Name);
                _updateFirmwareSteps.Insert(i + 1, IoC.Get<ValidateFirmware4P>());
                _updateFirmwareSteps.Insert(i + 2, IoC.Get<TransferData4P>());
                _updateFirmwareSteps.Insert(i + 3, IoC.Get<CheckTransfer4P>());
                shouldContinue = true;
            }
            else
            {
                MessageDialogResult result = await NotGet4PDetailsMessageBox();

                // Cancel keeps the index and marks the step Canceled. The loop then goes on with
                // the steps already listed, with nothing inserted.
                if (result == MessageDialogResult.Negative)
                {
                    currentStep.Status = StepStatusEnum.Canceled;
                    shouldContinue = true;
                }
                if (result == MessageDialogResult.Affirmative)
                {
                    // Decremented so that the loop's i++ lands back on this Get4PDetails step for
                    // another attempt.
                    i--;
                    _logger.Error(new StepExecutionException(currentStep.Name));
                    _logger.DisplayMessage(Resources.StepAgain + ": " + currentStep.Name);
                    shouldContinue = false;
                }
                if (result == MessageDialogResult.FirstAuxiliary)
                {
                    currentStep.Status = StepStatusEnum.Failed;
                    _logger.Error(new StepExecutionException(currentStep.Name));
                    // Continue without 4P inserts a plain update path behind the failed step, at
                    // i+1 through i+7, in the order InitSteps uses but without configuration
                    // steps.
                    _updateFirmwareSteps.Insert(i + 1, IoC.Get<EnterLoaderMode>());
                    _updateFirmwareSteps.Insert(i + 2, IoC.Get<ConfirmLoaderMode>());
                    _updateFirmwareSteps.Insert(i + 3, IoC.Get<EraseFirmware>());
                    _updateFirmwareSteps.Insert(i + 4, IoC.Get<WriteFirmware>());
                    _updateFirmwareSteps.Insert(i + 5, IoC.Get<VerifyFirmware>());
                    _updateFirmwareSteps.Insert(i + 6, IoC.Get<LeaveLoaderMode>());
                    _updateFirmwareSteps.Insert(i + 7, IoC.Get<CheckFirmwareVersion>());
                    //If dead recovery is checked
                    if (_firmwareContainer.DeadRecovery)
                    {
                        //Then replace the selected device with a new selected device based on the firmware type.
                        _devicesContainer.SelectedDevice = ConfigurationHelper.GetDeviceFromFirmware();
                        _devicesContainer.SelectedDevice.DeviceState = DeviceStateEnum.NormalModeSingle;
                        // Inserted at i+1 after the seven above, so it runs before EnterLoaderMode
                        // and with the replacement device.
                        _updateFirmwareSteps.Insert(i + 1, IoC.Get<WaitForDeviceInLoaderMode>());
                    }
                    // The display is refreshed here because the caller skips its own refresh when
                    // ShouldGoOn is false.
                    UpdateDeviceStepsViewModel.UpdateFirmwareSteps = new ObservableCollection<IStep>(_updateFirmwareSteps);
                    shouldContinue = false;
                }
            }

            // Any other dialog result leaves ShouldGoOn false and i unchanged, so the loop moves
            // on to the next step without the post-step checks.
            return new CurrentStepPositionAndShouldContinue() { Position = i, ShouldGoOn = shouldContinue };
        }
        #endregion
    }

    /// <summary>
    /// Result of CheckIfDevice4PDetailsNotNull. Position is the loop index to resume from;
    /// ShouldGoOn says whether the caller runs its refresh, StopProcedure check and end message for
    /// the step.
    /// </summary>
    public class CurrentStepPositionAndShouldContinue
    {
        public int Position { get; set; }
        public bool ShouldGoOn { get; set; }
    }
}
