/*
 * Waits for a device to announce itself in loader mode and records it as the selected device when
 * it does. Execute subscribes and waits on the shared delay timer. On a master-loader-mode frame,
 * Handle works out which device it is from the firmware's target ID and stores it under the
 * current baud rate in the container's per-speed lists. Handle then sets the timer's Elapsed flag.
 * The step reaches Done only if such a frame was seen.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls.Dialogs;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Belretix.Configuration.Enums;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Devices.Models;
using System.Collections.Generic;
using EcoUpdater.Model;
using System;
using Belretix.Devices.DeviceModels;

namespace EcoUpdater.StepModels
{
    public class WaitForDeviceInLoaderMode : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Much longer than the 100 and 10 used by the loader-mode steps.
        /// </summary>
        internal override int DELAY_INTERVAL { get { return 50000; } }

        bool _deviceDetected;
        public bool DeviceDetected
        {
            get { return _deviceDetected; }
            set { _deviceDetected = value; }
        }

        public WaitForDeviceInLoaderMode(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.WaitForDevice;
        }

        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.MasterLoaderMode)
                return;

            // Takes the first known device whose boot-mode-single ID equals the firmware's target
            // device; if none matches, an UnknownDevice is built from that target ID.
            DefaultDevice device = _devicesContainer.AllDevices.Where(d => d.GetId(DeviceStateEnum.BootModeSingle) == _firmwareContainer.Firmware.TargetDevice).FirstOrDefault();

            if (device == null)
            {
                device = new UnknownDevice(_firmwareContainer.Firmware.TargetDevice, 0, DeviceStateEnum.BootModeSingle);
            }

            device.DeviceState = DeviceStateEnum.BootModeSingle;
            Debug.WriteLine("Dead recovery device: " + device.Name);

            int speed = _serial.SerialPort.BaudRate;
            Dictionary<int, List<DefaultDevice>> devices = _devicesContainer.DevicesDetectedForSpeed;

            if (!devices.ContainsKey(speed))
                devices.Add(speed, new List<DefaultDevice>());

            // The key was added just above if it was missing, so this lookup always yields a list.
            List<DefaultDevice> devicesForSpeed = devices.Where(x => x.Key == speed).FirstOrDefault().Value;

            // Duplicates are judged by name, so a repeated announcement at the same speed adds no
            // second entry.
            if (!devicesForSpeed.Any(d => d.Name == device.Name))
                devicesForSpeed.Add(device);

            _devicesContainer.SelectedDevice = device;
            DeviceDetected = true;
            _delayTimer.Elapsed = true;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            _eventAggregator.Subscribe(this);

            if (!await _delayTimer.DelaySingle(cancellationToken))
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Canceled;
                return;
            }

            _eventAggregator.Unsubscribe(this);
            // If the timer ran out without a frame, Status stays InProgress rather than becoming
            // Failed.
            if (DeviceDetected)
                Status = StepStatusEnum.Done;
        }
    }
}
