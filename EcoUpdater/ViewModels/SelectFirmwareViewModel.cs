/*
 * Lets the user pick a firmware file for the selected device, loads it into the shared firmware
 * container, validates it and shows what it holds. On activation it looks in the saved settings
 * for a file remembered for this device, matched by device ID and signature, and loads it. Browse
 * loads a file chosen by hand. Holding Alt+Shift without Ctrl when the file dialog closes skips
 * the ID check for that file. Each load replaces the firmware and configuration in the container,
 * runs the ValidateFirmware step, remembers the path and enables Next only on success. The
 * navigation model is republished through the event aggregator after each change.
 */
using Caliburn.Micro;
using EcoUpdater.Exceptions;
using EcoUpdater.Interfaces;
using EcoUpdater.Model;
using EcoUpdater.Properties;
using EcoUpdater.StepModels;
using I18nResources;
using Microsoft.Win32;
using Belretix.Configuration;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Logger;
using Belretix.Serial;
using System;
using System.IO;
using System.Windows.Input;
using System.Threading.Tasks;
using DevicesContainer = Belretix.Configuration.Models.DevicesContainer;
using System.Collections.Specialized;

namespace EcoUpdater.ViewModels
{
    /// <summary>
    /// INavigation is met by UpdateNavigationPanel, which publishes the shared NavigationModel on
    /// the UI thread so the panel picks up the button states set here.
    /// </summary>
    public class SelectFirmwareViewModel : Screen, INavigation
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ILogger _logger;
        private readonly SerialCommunication _serial;
        private readonly DevicesContainer _devicesContainer;
        /// <summary>
        /// Receives the firmware and configuration loaded here and the SkipIdCheck and Keep flags
        /// set here; its DeadRecovery flag is only read by this screen.
        /// </summary>
        private readonly FirmwareConfigurationContainer _firmwareContainer;
        private readonly NavigationModel _navigationModel;
        private readonly AppStartConfiguration _appStartConfiguration;
        private string _filePath;
        private FirmwareDisplayInfo _firmwareDisplayInfo;
        private ConfigurationDisplayInfo configurationDisplayInfo;
        private bool _configurationInfoVisible;
        private bool _keepConfigurationVisible;
        private bool _isDeadRecoveryMode;
        private bool _deviceInfoVisible;
        private bool _keepCurrentConfiguration;
        private bool _keepDefaultConfiguration;

        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
                NotifyOfPropertyChange("FilePath");
            }
        }

        /// <summary>
        /// Returns null when no container was injected, rather than throwing.
        /// </summary>
        public BelretixFirmware SelectedFirmare
        {
            get { return _firmwareContainer?.Firmware; }
        }

        public DefaultDevice SelectedDevice 
        {
            get { return _devicesContainer?.SelectedDevice; }
        }

        public FirmwareDisplayInfo FirmwareDisplayInfo
        {
            get { return _firmwareDisplayInfo; }
            set
            {
                _firmwareDisplayInfo = value;
                NotifyOfPropertyChange("FirmwareDisplayInfo");
            }
        }

        public ConfigurationDisplayInfo ConfigurationDisplayInfo
        {
            get { return configurationDisplayInfo; }
            set
            {
                configurationDisplayInfo = value;
                NotifyOfPropertyChange("ConfigurationDisplayInfo");
            }
        }

        public bool ConfigurationInfoVisible
        {
            get { return _configurationInfoVisible; }
            set
            {
                _configurationInfoVisible = value;
                NotifyOfPropertyChange("ConfigurationInfoVisible");
            }
        }

        public bool KeepConfigurationVisible
        {
            get { return _keepConfigurationVisible; }
            set 
            {
                _keepConfigurationVisible = value;
                NotifyOfPropertyChange("KeepConfigurationVisible");
            }
        }

        /// <summary>
        /// Raises no change notification of its own; only DeviceInfoVisible is notified, as its
        /// inverse, so device details are hidden in dead recovery.
        /// </summary>
        public bool IsDeadRecoveryMode
        {
            get { return _isDeadRecoveryMode; }
            set
            {
                _isDeadRecoveryMode = value;
                DeviceInfoVisible = !_isDeadRecoveryMode;
            }
        }

        public bool DeviceInfoVisible
        {
            get { return _deviceInfoVisible; }
            set 
            { 
                _deviceInfoVisible = value;
                NotifyOfPropertyChange("DeviceInfoVisible");
            }
        }

        /// <summary>
        /// True until a remembered or browsed file is chosen; while true,
        /// DisplayFirmwareInformation shows empty info and clears the path field.
        /// </summary>
        private bool IsNewDevice { get; set; }

        public bool KeepCurrentConfiguration
        {
            get { return _keepCurrentConfiguration; }
            set 
            { 
                _keepCurrentConfiguration = value;
                NotifyOfPropertyChange("KeepCurrentConfiguration");
                // Mirrors the choice into the firmware container, so the setter needs a non-null
                // container.
                _firmwareContainer.KeepCurrentConfiguration = value;
            }
        }

        public bool KeepDefaultConfiguration
        {
            get { return _keepDefaultConfiguration; }
            set 
            { 
                _keepDefaultConfiguration = value;
                NotifyOfPropertyChange("KeepDefaultConfiguration");
                _firmwareContainer.KeepDefaultConfiguration = value;
            }
        }

        private ReadedConfigDescription ReadedConfigDescription { get; set; }

        public SelectFirmwareViewModel(IEventAggregator eventAggregator, ILogger logger, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, NavigationModel navigationModel, AppStartConfiguration appStartConfiguration)
        {
            _eventAggregator = eventAggregator;
            _serial = serial;
            _devicesContainer = devicesContainer;
            _logger = logger;
            _firmwareContainer = firmwareContainer;
            _navigationModel = navigationModel;
            _appStartConfiguration = appStartConfiguration;
            
            // Next stays disabled until a file loads without error; it is labelled with the Update
            // resource.
            _navigationModel.SetPreviousVisibility(true)
                            .SetPreviousIsEnable(true)
                            .SetNextVisibility(true)
                            .SetNextIsEnable(false)
                            .SetNextText(Resources.Update)
                            .SetCancelIsEnable(false);
        }

        protected override void OnActivate()
        {
            // Paired with Unsubscribe in OnDeactivate so the screen only gets events while it is
            // active.
            _eventAggregator.Subscribe(this);
            // Cleared on each visit so a bypass chosen with modifier keys lasts only until the
            // screen is shown again.
            _firmwareContainer.SkipIdCheck = false;
            LoadFirmwareFileFromMemory();
            DetermineKeepConfigurationStatus();

            // FilePath is set by a load only after its validation await returns, so this second
            // load runs only if the remembered-file load had already finished by now.
            if (!string.IsNullOrEmpty(FilePath))
                TryLoadConfigurationAsync(FilePath);

            UpdateNavigationPanel(_navigationModel);
            // Set after the loads have started; the setter also updates DeviceInfoVisible.
            IsDeadRecoveryMode = _firmwareContainer.DeadRecovery;
            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            // Clears the path and display and restores the initial button states before the screen
            // stops listening.
            ResetViewModel();
            _eventAggregator.Unsubscribe(this);
            base.OnDeactivate(close);
        }

        public void UpdateNavigationPanel(NavigationModel navigationModel)
        {
            _eventAggregator.PublishOnUIThread(navigationModel);
        }

        public void Browse()
        {
            _firmwareContainer.SkipIdCheck = false;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".pfi";
            openFileDialog.Filter = "Belretix Files (*.pfi; *.pfc)|*.pfi;*.pfc|All files (*.*)|*.*";
            // ShowDialog blocks, so the modifier keys are read below at the moment the dialog
            // closes.
            Nullable<Boolean> result = openFileDialog.ShowDialog();
            // Runs whether or not a file was chosen, so the flag can stay set after a cancelled
            // dialog until the next Browse or activation.
            UpdateCheckIdFlag();

            if (result == true)
            {
                FilePath = openFileDialog.FileName;
                // Marks the choice as a real file so its firmware info is displayed instead of the
                // empty placeholder.
                IsNewDevice = false;
                TryLoadConfigurationAsync(FilePath);
            }
        }

        /// <summary>
        /// async void: callers do not wait for it, and every exception is caught here so none
        /// escapes to the dispatcher.
        /// </summary>
        private async void TryLoadConfigurationAsync(string filePath)
        {
            try
            {
                await LoadConfigurationAsync(filePath);
                FilePath = filePath;
                _navigationModel.SetNextIsEnable(true);
            }
            catch (Exception ex)
            {
                // Exact type match, so subclasses of FirmwareValidationException are logged as
                // errors, not warnings.
                if (ex.GetType() == typeof(FirmwareValidationException))
                    _logger.Warn(ex.Message);
                else
                    _logger.Error(ex);

                _navigationModel.SetNextIsEnable(false);
            }
            finally
            {
                // Runs on success and failure, so the panel always shows the final Next state.
                UpdateNavigationPanel(_navigationModel);
            }
        }

        private async Task LoadConfigurationAsync(string filePath)
        {
            LoadFileToContainer(filePath);
            
            // A file with no firmware pages gets an empty display and a hidden configuration
            // panel; validation and saving the path are skipped.
            if (_firmwareContainer.Firmware.PagedFirmware.Count == 0)
            {
                FirmwareDisplayInfo = new FirmwareDisplayInfo();
                ConfigurationInfoVisible = false;
            }
            else
            {
                DisplayFirmwareInformation();
                // The validation step is resolved from the container and called with null and a
                // token that can never be cancelled; if it throws, the configuration is not shown
                // and the path is not saved.
                await IoC.Get<ValidateFirmware>(null).Execute(null, new System.Threading.CancellationToken());
                DisplayConfigurationInformation();
                // The path is remembered only after validation has passed.
                SaveFirmwareFilePath();
            }
        }

        /// <summary>
        /// Each saved entry has the form ID|signature|path; for DevID 0x0102 and signature bytes
        /// 0x0A, 0x0B, 0x0C it reads "0102|0A0B0C|C:\fw\a.pfi". The first matching entry whose file
        /// exists is loaded, and the search ends there.
        /// </summary>
        private void LoadFirmwareFileFromMemory()
        {
            IsNewDevice = true;
            StringCollection readedFirmwares = Settings.Default.AllReadedFirmwares;

            // Skipped in dead recovery, leaving IsNewDevice true.
            if (!_firmwareContainer.DeadRecovery && readedFirmwares?.Count > 0)
            {
                foreach (string readedFirmwar in readedFirmwares)
                {
                    if (readedFirmwar == null || readedFirmwar.Length == 0)
                        continue;

                    // Entries with more or fewer than two separators are ignored.
                    string[] id = readedFirmwar.Split('|');
                    
                    if (id.Length != 3)
                        continue;

                    // Inside the loop the selected device must be non-null.
                    FirmwareInfo firmwareInfo = SelectedDevice.FirmwareInfo;

                    // Four uppercase hex digits, compared case-sensitively with the stored text.
                    if (id[0] != firmwareInfo.DevID.ToString("X4"))
                        continue;

                    if (id[1] != firmwareInfo.DevSignature[0].ToString("X2") + firmwareInfo.DevSignature[1].ToString("X2") + firmwareInfo.DevSignature[2].ToString("X2"))
                        continue;
                    
                    // An entry whose file no longer exists is passed over and the search goes on.
                    if (File.Exists(id[2]))
                    {
                        IsNewDevice = false;
                        TryLoadConfigurationAsync(id[2]); 
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Both keep options start cleared either way; through their setters this also writes false
        /// into the container.
        /// </summary>
        private void DetermineKeepConfigurationStatus()
        {
            // The keep options are offered only when the device holds a configuration read before
            // the update and the app is not in dead recovery.
            if (SelectedDevice != null && SelectedDevice.ConfigurationBeforeUpdate != null && !_firmwareContainer.DeadRecovery)
            {
                KeepConfigurationVisible = true;
                KeepCurrentConfiguration = false;
                KeepDefaultConfiguration = false;
            }
            else
            {
                KeepConfigurationVisible = false;
                KeepCurrentConfiguration = false;
                KeepDefaultConfiguration = false;
            }
        }

        private void SaveFirmwareFilePath()
        {
            // LastFirmware is saved even in dead recovery or with the ID check skipped; only the
            // per-device list is guarded below.
            Settings.Default.LastFirmware = FilePath;
            Settings.Default.Save();

            // A file loaded with the ID check bypassed is not remembered against this device.
            if (_firmwareContainer.DeadRecovery || _firmwareContainer.SkipIdCheck)
                return;

            DefaultDevice selectedDevice = _devicesContainer.SelectedDevice;
            FirmwareInfo firmwareInfo = selectedDevice.FirmwareInfo;

            if (Settings.Default.AllReadedFirmwares == null)
                Settings.Default.AllReadedFirmwares = new StringCollection();

            if (Settings.Default.AllReadedFirmwares.Count > 0)
            {
                // Entries for the same ID and signature are removed by index, so the new path is
                // added as this device's entry.
                for (int i = 0; i < Settings.Default.AllReadedFirmwares.Count; i++)
                {
                    string readedFirmwar = Settings.Default.AllReadedFirmwares[i];

                    if (readedFirmwar == null)
                        continue;

                    string[] id = readedFirmwar.Split('|');

                    if (id.Length != 3) continue;
                    if (id[0] != firmwareInfo.DevID.ToString("X4")) continue;
                    if (id[1] == firmwareInfo.DevSignature[0].ToString("X2") + firmwareInfo.DevSignature[1].ToString("X2") + firmwareInfo.DevSignature[2].ToString("X2"))
                    {
                        Settings.Default.AllReadedFirmwares.RemoveAt(i);
                    }
                }
            }

            // Written in the same ID|signature|path form that LoadFirmwareFileFromMemory parses.
            Settings.Default.AllReadedFirmwares.Add(firmwareInfo.DevID.ToString("X4") + "|" +
                firmwareInfo.DevSignature[0].ToString("X2") + firmwareInfo.DevSignature[1].ToString("X2") + firmwareInfo.DevSignature[2].ToString("X2") + "|" +
                FilePath);
            Settings.Default.Save();
        }

        private void DisplayConfigurationInformation()
        {
            BelretixConfiguration configuration = _firmwareContainer.Configuration;
            // Hidden first so the panel stays hidden when the method returns early.
            ConfigurationInfoVisible = false;

            // Configuration details are shown only when it has pages and structure version 2 or
            // higher; version 1, for example, leaves the panel hidden.
            if (configuration.PagedFirmware == null || configuration.ConfigStructureVersion < 2)
                return;

            ConfigurationInfoVisible = true;
            ConfigurationDisplayInfo = new ConfigurationDisplayInfo(_firmwareContainer.Configuration);
            _logger.DisplayMessage(ConfigurationDisplayInfo.ToLogMessage());
        }

        private void DisplayFirmwareInformation()
        {
            if (IsNewDevice)
            {
                FirmwareDisplayInfo = new FirmwareDisplayInfo();
                // Sets the field directly, so no change notification is raised for FilePath here.
                _filePath = null;
            }
            else
            {
                FirmwareDisplayInfo = new FirmwareDisplayInfo(_firmwareContainer.Firmware);
                _logger.DisplayMessage(FirmwareDisplayInfo.ToLogMessage());
            }
        }

        private void LoadFileToContainer(string filePath)
        {
            // Fresh objects replace the previous ones before loading, so a failed load leaves no
            // data from the previous file in the container.
            _firmwareContainer.Firmware = new BelretixFirmware();
            _firmwareContainer.Configuration = new BelretixConfiguration();
            // The same file supplies both the firmware and the configuration; an exception from
            // either load reaches TryLoadConfigurationAsync.
            _firmwareContainer.Firmware.LoadFile(filePath);
            _firmwareContainer.Configuration.LoadFile(filePath);
        }

        /// <summary>
        /// Устанавливает флаг пропуска проверки ID и ревизии прошивки для выбранного файла. 
        /// </summary>
        private void UpdateCheckIdFlag()
        {
            // Only ever sets the flag; Browse and OnActivate clear it. Holding Ctrl as well as Alt
            // and Shift does not count.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) &&
                Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
                !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _firmwareContainer.SkipIdCheck = true;
            }
        }

        /// <summary>
        /// Restores the same button states as the constructor; the Keep flags and the container
        /// contents are left as they are.
        /// </summary>
        private void ResetViewModel()
        {
            FilePath = null;
            FirmwareDisplayInfo = new FirmwareDisplayInfo();
            ConfigurationInfoVisible = false;

            _navigationModel.SetPreviousVisibility(true)
                            .SetPreviousIsEnable(true)
                            .SetNextVisibility(true)
                            .SetNextIsEnable(false)
                            .SetNextText(Resources.Update)
                            .SetCancelIsEnable(false);
        }
    }
}
