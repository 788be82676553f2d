/*
 * Runs the device-selection step. The user picks a serial port, and a scan opens it, runs
 * detection and per-device version reads through steps taken from the IoC container, and fills
 * DevicesOnLine, from which one device is chosen. The chosen device is copied into the shared
 * DevicesContainer and turns the Next button on or off through the shared NavigationModel, which
 * is published on the event aggregator. Activation resets the firmware mode flags and subscribes
 * to messages; deactivation cancels any scan, sets the port to the baud rate listed for the chosen
 * device and closes it. A key chord or a start flag skips the scan for recovery mode, and a
 * matching password turns on a no-check mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Caliburn.Micro;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Interfaces;
using EcoUpdater.Model;
using EcoUpdater.Properties;
using EcoUpdater.StepModels;
using I18nResources;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.Enums;
using Belretix.Logger;
using Belretix.Serial;
using Resources = I18nResources.Resources;

namespace EcoUpdater.ViewModels
{
    /// <summary>
    /// Handles ShortcutsEnum, CancelButtonEnum and DefaultDevice messages only between OnActivate
    /// and OnDeactivate, which subscribe and unsubscribe it.
    /// </summary>
    public class SelectDeviceViewModel : Screen, INavigation, IHandle<ShortcutsEnum>, IHandle<CancelButtonEnum>, IHandle<DefaultDevice>
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly SerialCommunication _serial;
        private readonly DevicesContainer _devicesContainer;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared navigation state: this screen changes it with the fluent setters and republishes
        /// the same instance after each change.
        /// </summary>
        private readonly NavigationModel _navigationModel;

        #region Properties

        private IEnumerable<string> _allSerialPortList;
        public IEnumerable<string> AllSerialPortList
        {
            get { return _allSerialPortList; }
            set
            {
                _allSerialPortList = value;
                NotifyOfPropertyChange(nameof(AllSerialPortList));
            }
        }

        private string _selectedPortName;
        public string SelectedPortName
        {
            get { return _selectedPortName; }
            set
            {
                _selectedPortName = value;
                NotifyOfPropertyChange(nameof(SelectedPortName));
                // By the Caliburn.Micro Can-prefix convention this guards ReadDevices, so reading
                // is enabled only while a non-blank port name is selected.
                CanReadDevices = !string.IsNullOrWhiteSpace(_selectedPortName);
            }
        }

        private string _frame;
        public string Frame
        {
            get { return _frame; }
            set { _frame = value; NotifyOfPropertyChange(() => Frame); }
        }


        /// <summary>
        /// Backing list for DevicesOnLine; AddDeviceToList reads this field but adds through the
        /// property, which is the same instance until ReadDevicesTask replaces it.
        /// </summary>
        private ObservableCollection<DefaultDevice> _devicesOnLine;

        private DefaultDevice _selectedDevice;
        public DefaultDevice SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                _selectedDevice = value;
                NotifyOfPropertyChange(nameof(SelectedDevice));
                // Every assignment, including null from ClearDevicesList and OnActivate, pushes
                // the choice into DevicesContainer and updates the Next button.
                OnDeviceSelection();
            }
        }

        private bool _displayPasswordBox;
        public bool DisplayPasswordBox
        {
            get { return _displayPasswordBox; }
            set
            {
                _displayPasswordBox = value;
                NotifyOfPropertyChange(nameof(DisplayPasswordBox));
            }
        }

        private bool _canReadDevices;
        public bool CanReadDevices
        {
            get { return _canReadDevices; }
            set
            {
                _canReadDevices = value;
                NotifyOfPropertyChange(nameof(CanReadDevices));
            }
        }

        public ObservableCollection<DefaultDevice> DevicesOnLine
        {
            get { return _devicesOnLine; }
            set { _devicesOnLine = value;
                    NotifyOfPropertyChange(nameof(DevicesOnLine));
            }
        }

        private bool _canSwitchPort;

        public bool CanSwitchPort
        {
            get { return _canSwitchPort; }
            set { _canSwitchPort = value; NotifyOfPropertyChange(nameof(CanSwitchPort)); }
        }
        #endregion


        /// <summary>
        /// Replaced on each activation and each ReadDevices call; the Cancel button and
        /// OnDeactivate cancel whichever instance is current, which stops the running scan's steps.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #region ViewModelMethods

        public SelectDeviceViewModel(IEventAggregator eventAggregator, ILogger logger, SerialCommunication serial, DevicesContainer devicesContainer, NavigationModel navigationModel)
        {
            _eventAggregator = eventAggregator;
            _serial = serial;
            _devicesContainer = devicesContainer;
            _logger = logger;
            _navigationModel = navigationModel;
            LoadSerialPortList();
            DevicesOnLine = new ObservableCollection<DefaultDevice>();
            CanSwitchPort = true;
        }
        protected override void OnActivate()
        {
            _eventAggregator.Subscribe(this);
            _cancellationTokenSource = new CancellationTokenSource();
            // Clears recovery and no-check modes from an earlier pass, so they come back only if
            // ReadDevices or UpdatePassword sets them again.
            IoC.Get<FirmwareConfigurationContainer>().DeadRecovery = false;
            IoC.Get<FirmwareConfigurationContainer>().SkipAllCheck = false;
            _eventAggregator.PublishOnUIThread(AppModesEnum.Default);

            // When the speed map has no entries, stale detection results and the selection are
            // dropped.
            if (!_devicesContainer.AllDevicesForSpeed.Any()) ClearDevicesList();
            if (_devicesContainer.AllDevices.Count == 0) {
                // Device definitions are loaded only when the container holds none.
                IoC.Get<LoadDevicesFromHexCrypt>().Execute(null, new CancellationToken());
            }
            // Next starts from the current selection, but SelectedDevice = null below runs
            // OnDeviceSelection, which disables Next and republishes, so the screen always opens
            // with Next off.
            _navigationModel.SetPreviousVisibility(false).SetNextIsEnable(SelectedDevice != null).SetCancelVisibility(false);
            UpdateNavigationPanel(_navigationModel);

            SelectedDevice = null;
            base.OnActivate();
        }

        protected override async void OnDeactivate(bool close)
        {
            _eventAggregator.Unsubscribe(this);
            _cancellationTokenSource.Cancel();
            if (SelectedDevice != null)
            {
                // Finds the baud rate whose device list holds the chosen device by name; a Key of
                // 0 means no master matched, so the next line searches the slave lists. Example: a
                // slave listed only under a master in the 9600 entry resolves to 9600 on the
                // second lookup.
                var speed = _devicesContainer.AllDevicesForSpeed.Where(x => x.Value.Any(d => d.Name == SelectedDevice.Name)).FirstOrDefault().Key;
                if (speed == 0)
                    speed = _devicesContainer.AllDevicesForSpeed.Where(x => x.Value.Any(d => d.SlaveDevices.Any(s => s.Name == SelectedDevice.Name))).FirstOrDefault().Key;
                // Leaves the port at the chosen device's speed before closing it; because the
                // method is async void, base.OnDeactivate runs only after these awaits finish.
                await _serial.ChangeBaudrate(speed);
            }
            await _serial.Close();
            // Hides the password box again for the next activation.
            _displayPasswordBox = false;
            base.OnDeactivate(close);
        }

        public void Handle(ShortcutsEnum shortcut)
        {
            // Only the DisplayPasswordBox shortcut is acted on; other shortcut values are ignored.
            if (shortcut == ShortcutsEnum.DisplayPasswordBox)
                DisplayPasswordBox = true;
        }

        public void UpdateNavigationPanel(NavigationModel navigationModel)
        {
            _eventAggregator.PublishOnUIThread(navigationModel);
        }

        /// <summary>
        /// Devices published on the aggregator while this screen is active go through the same
        /// slave and duplicate filtering as scanned ones.
        /// </summary>
        public void Handle(DefaultDevice device)
        {
            UpdateDevicesList(device);
        }

        public void Handle(CancelButtonEnum button)
        {
            // Cancels the token passed to ReadDevicesTask, so the detection, version and search
            // steps can stop early.
            if (button == CancelButtonEnum.Cancel)
                _cancellationTokenSource.Cancel();
        }
        #endregion 

        #region CommunicationMethods

        public void LoadSerialPortList()
        {
            AllSerialPortList = _serial.GetAvailablePortNames();
            //get last used com port name
            var lastUsed = Settings.Default.LastUsedComPort;
            if (!string.IsNullOrWhiteSpace(lastUsed))
            {
                // The stored port is preselected only if it is still among the available names;
                // otherwise no port is selected and reading stays disabled.
                if (AllSerialPortList.Contains(lastUsed))
                    SelectedPortName = lastUsed;
            }
        }

        public async void ReadDevices()
        {
            // A fresh source for each read, since a cancelled source cannot be reset.
            _cancellationTokenSource = new CancellationTokenSource();
            // Alt+Shift held without Ctrl, or a start with --dead-recovery, enters recovery mode.
            // The scan is skipped entirely, the app moves on to the next step and the port is left open.
            if (IoC.Get<AppStartConfiguration>().DeadRecovery || (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                IoC.Get<FirmwareConfigurationContainer>().DeadRecovery = true;
                _eventAggregator.PublishOnUIThread(NavigationModeEnum.Next);
                _eventAggregator.PublishOnUIThread(AppModesEnum.DeadRecovery);
                await _serial.Open(SelectedPortName);
                return;
            }
            _serial.RemoveFromBuffer(0);
            // Port switching, reading and Next are locked, and Cancel is shown, while the scan
            // runs.
            CanSwitchPort = false;
            CanReadDevices = false;
            _navigationModel.SetCancelVisibility(true).SetNextIsEnable(false);
            UpdateNavigationPanel(_navigationModel);
            await ReadDevicesTask(_cancellationTokenSource.Token);
            CanReadDevices = true;
            CanSwitchPort = true;
            _navigationModel.SetCancelVisibility(false);
            // The screen may have been left during the scan, so the panel is republished only
            // while it is still active; Next comes back through a later selection.
            if (IsActive)
                UpdateNavigationPanel(_navigationModel);
        }

        public async Task ReadDevicesTask(CancellationToken cancellationToken)
        {
            try
            {
                // Nothing happens when the port fails to open; the port is saved as last used only
                // after a successful open.
                bool isOpen = await _serial.Open(SelectedPortName);
                if (isOpen)
                {
                    Settings.Default.LastUsedComPort = SelectedPortName;
                    Settings.Default.Save();
                    // Clears earlier results, including the selection, before detection fills
                    // DevicesDetectedForSpeed.
                    ClearDevicesList();
                    var detectDevicesAuto = IoC.Get<DetectDevicesAutomatic>();
                    await detectDevicesAuto.Execute(null, cancellationToken);
                    var getHwSwStep = IoC.Get<GetHwSwVersion>();
                    // Each detected device, grouped by speed, is queried for hardware and software
                    // versions one at a time; only those whose step ends Done are listed, others
                    // are skipped.
                    foreach (var element in _devicesContainer.DevicesDetectedForSpeed)
                    {
                        foreach (var device in element.Value)
                        {
                            Debug.WriteLine($"StartExec {DateTime.Now}");
                            await getHwSwStep.Execute(device, cancellationToken);
                            Debug.WriteLine($"EndExec {DateTime.Now}; Status: {getHwSwStep.Status.ToString()}");
                            if (getHwSwStep.Status == StepStatusEnum.Done)
                            {
                                if (device.FirmwareInfo.DevAddress == (byte)DeviceTypesForAddressesEnum.modul_A)
                                {
                                    // Devices at the modul_A address also have their configuration
                                    // schema read; this call gets a token that never cancels, so
                                    // Cancel does not interrupt it.
                                    await IoC.Get<ReadConfigurationSchema>().Execute(device, new CancellationToken());
                                }
                                UpdateDevicesList(device);
                            }
                            else
                            {
                                Debug.WriteLine("Wrong dev state");
                            }
                        }
                    }

                    // The broader SearchDevices step runs only when detection listed no device.
                    if (_devicesOnLine.Any() == false)
                    {
                        var searchDevice = IoC.Get<SearchDevices>();
                        await searchDevice.Execute(null, cancellationToken);
                    }
                    // Renaming runs before CheckIfTronicOnLine, so the hex suffixes use the
                    // addresses the devices reported, not the ones set there.
                    CheckIsThereSameDevicesAndChangeNames();
                    CheckIfTronicOnLine();

                    // Rebuilding the collection raises one change for DevicesOnLine as a whole
                    // after the in-place renames and address changes.
                    DevicesOnLine = new ObservableCollection<DefaultDevice>(_devicesOnLine);
                   
                    await _serial.Close();
                    Debug.WriteLine("End ReadDevicesTask");
                }
            }
            catch (Exception ex)
            {
                // Any exception from opening, the steps or closing ends the scan here; devices
                // already added stay in DevicesOnLine.
                _logger.Error(ex);
                // The port is closed here too, so a later read can open it again.
                await _serial.Close();
            }
        }

        private void UpdateDevicesList(DefaultDevice device)
        {
            AddDeviceToList(device);
            foreach (DefaultDevice ssDevice in device.SlaveDevices)
            {
                // Slaves reporting hardware version 0.0 are left out, while the master itself
                // always goes to AddDeviceToList.
                if (ssDevice.HwVersionDisplay == "0.0") continue;
                AddDeviceToList(ssDevice);
            }
        }

        private void AddDeviceToList(DefaultDevice device)
        {
            Debug.WriteLine("UpdateDeviceList: " + device.Name);
            // Skip master devices already listed and devices with the same id and address
            var foundDevice = _devicesOnLine.Where(x => x.GetId(DeviceStateEnum.NormalModeSingle) == device.GetId(DeviceStateEnum.NormalModeSingle)).ToList();
            // A device whose id is already listed is dropped if it is a master or shares an
            // address with a listed one; a non-master at a new address is added. Example: id X at
            // address 2 listed, a slave X at 3 is added, another at 2 is not.
            if (foundDevice.Count() > 0)
                if (device.IsMaster || foundDevice.Any(x => x.GetAddress(DeviceStateEnum.NormalModeSingle) == device.GetAddress(DeviceStateEnum.NormalModeSingle)))
                    return;
            // Devices without firmware info are not listed, since CheckIfTronicOnLine reads
            // FirmwareInfo from every listed device.
            if (device.FirmwareInfo == null) return;
            DevicesOnLine.Add(device);
            // Same speed lookup as OnDeactivate; here it feeds only the log message and stays 0
            // when the name is in no list.
            int speed = _devicesContainer.AllDevicesForSpeed.Where(x => x.Value.Any(d => d.Name == device.Name)).FirstOrDefault().Key;
            if (speed == 0)
                speed = _devicesContainer.AllDevicesForSpeed.Where(x => x.Value.Any(d => d.SlaveDevices.Any(s => s.Name == device.Name))).FirstOrDefault().Key;

            var foundDevMsg = $"{Resources.DeviceFound}: {device.Name}{Environment.NewLine}{Resources.TransmissionParameters}: Port: {_serial.SerialPort.PortName} Baudrate: {speed} ";
            _logger.Info(foundDevMsg);
        }

        private void ClearDevicesList()
        {
            // Drops both detection and search results along with the listed devices; setting
            // SelectedDevice to null also disables Next.
            _devicesContainer.DevicesDetectedForSpeed.Clear();
            _devicesContainer.DevicesSearchedForSpeed.Clear();
            DevicesOnLine.Clear();
            SelectedDevice = null;
        }
        #endregion

        /// <summary>
        /// Display password box method (for shortcut)
        /// </summary>
        public void DisplayPasswordBoxShortcutAction()
        {
            DisplayPasswordBox = true;
        }

        /// <summary>
        /// Update password method 
        /// </summary>
        /// <param name="box">password box</param>
        public void UpdatePassword(System.Windows.Controls.PasswordBox box)
        {
            var tempPass = box.Password;
            // Only an exact match with the stored password turns on the no-check mode; any other
            // input changes nothing.
            if (tempPass == Settings.Default.Password_SkipAll)
            {
                IoC.Get<FirmwareConfigurationContainer>().SkipAllCheck = true;
                _eventAggregator.PublishOnUIThread(AppModesEnum.NoDeviceCheck);
            }
        }

        private void OnDeviceSelection()
        {
            // Copies null as well as a device into the shared container, so it always matches the
            // current selection.
            _devicesContainer.SelectedDevice = _selectedDevice;
            if (SelectedDevice != null)
            {
                _navigationModel.SetNextIsEnable(true);
                UpdateNavigationPanel(_navigationModel);
                _logger.Info(Resources.DeviceSelected + ": " + _selectedDevice.Name);
            }
            else
            {
                _navigationModel.SetNextIsEnable(false);
                UpdateNavigationPanel(_navigationModel);
            }
        }

        private void CheckIsThereSameDevicesAndChangeNames()
        {
            var allOnlineDevices = DevicesOnLine.ToList();
            foreach (var device in DevicesOnLine)
            {
                // allOnlineDevices is a working copy: each group of devices sharing an id is
                // renamed once, then removed so its other members find no matches, and the
                // collection being looped over is left unchanged. Example: two devices named M at
                // addresses 0x0A and 0x14 become "M 0A" and "M 14".
                var sameDevices = allOnlineDevices.Where(x => x.GetId(DeviceStateEnum.NormalModeSingle) == device.GetId(DeviceStateEnum.NormalModeSingle)).ToList();
                if (sameDevices.Count() > 1)
                {
                    foreach (var sameDev in sameDevices)
                    {
                        sameDev.Name = sameDev.Name + " " + sameDev.GetAddress(DeviceStateEnum.NormalModeSingle).ToString("X2");
                        allOnlineDevices.Remove(sameDev);
                    }
                }
               
            }
        }

        private void CheckIfTronicOnLine()
        {
            foreach (var device in DevicesOnLine)
            {
                // Devices with these two ids get fixed addresses that override what they reported;
                // the second id also gets ShouldTalkByGazModem set.
                if (device.FirmwareInfo.DevID == 0xa5)
                {
                    device.FirmwareInfo.DevAddress = 1;
                }
                if (device.FirmwareInfo.DevID == 0xa6)
                {
                    device.FirmwareInfo.DevAddress = 101;
                    device.ShouldTalkByGazModem = true;
                }
            }
        }
    }
}
