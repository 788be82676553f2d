/*
 * Finds the first master device by stepping through every baud rate known to the configured
 * devices and listening at each one. Execute switches the port rate and waits one delay per rate,
 * subscribing to frames only while the rate is steady. Handle files each module-A frame as a
 * detected device in DevicesDetectedForSpeed under the current rate and sets MasterDetected, which
 * Execute checks after each wait to stop the search. The delay timer is shared, so Handle can cut
 * the current wait short.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.DeviceModels;
using Belretix.Devices.Enums;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObjectExtensions.Copy;
using Belretix.Configuration.Enums;

namespace EcoUpdater.StepModels
{
    /// <summary>
    /// Stops at the first baud rate where a frame with source address 0x45 arrives.
    /// </summary>
    public class DetectFristMasterDevice : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Set only by Handle; Execute reads it after each per-rate wait to decide whether to stop.
        /// </summary>
        private bool MasterDetected { get; set; }

        internal override int DELAY_INTERVAL => 500;

        public DetectFristMasterDevice(IEventAggregator eventAggregator,
            DevicesContainer devicesContainer,
            SerialCommunication serial,
            FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.DetectMasterDevice;
        }

        public void Handle(IFrame message)
        {
            // Frames from any other source address are ignored, so only a module-A frame can count
            // as a detected master.
            if (message.SourceAddress[0] != (byte)DeviceTypesForAddressesEnum.modul_A)
            {
                return;
            }
            // A copy is stored so changing the state and slaves below leaves the configured device
            // unchanged.
            DefaultDevice device = _devicesContainer.AllDevices.Where(d => d.GetId(DeviceStateEnum.NormalModeSingle) == message.Id).FirstOrDefault().Copy();

            // When no configured device was obtained for the frame's id, it is still recorded as
            // an unknown device built from its id and source address.
            if (device == null)
            {
                device = new UnknownDevice(message.Id, message.SourceAddress[0], DeviceStateEnum.NormalModeSingle);
            }

            device.DeviceState = DeviceStateEnum.NormalModeSingle;

            // change all slave devices with id of master!
            foreach (var slave in device.SlaveDevices)
                slave.DeviceState = DeviceStateEnum.NormalModeSingle;

            // The rate active when the frame is handled becomes its key, which is why Execute
            // unsubscribes while the rate changes.
            var speed = _serial.SerialPort.BaudRate;
            var detectDevices = _devicesContainer.DevicesDetectedForSpeed;

            if (!detectDevices.ContainsKey(speed))
                detectDevices.Add(speed, new List<DefaultDevice>());

            // The key is ensured above, so this lookup always finds a list.
            var list = detectDevices.Where(x => x.Key == speed).FirstOrDefault().Value;

            // Deduplicated by name per speed, so a second reply at the same rate adds nothing.
            if (!list.Any(d => d.Name == device.Name))
                list.Add(device);

            MasterDetected = true;

            // Ends the current wait so the loop in Execute sees MasterDetected without waiting the
            // full interval.
            _delayTimer.Elapsed = true;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            var searchDeviceState = DeviceStateEnum.NormalModeSingle;
            // Union of the rates of all configured devices in single normal mode, in first-seen
            // order; for example {9600, 19200} and {19200, 38400} give 9600, 19200, 38400.
            var deviceBaudRates = new List<int>();
            foreach (var dev in _devicesContainer.AllDevices)
            {
                var deviceWorkingSpeed = dev.GetBaudRates(searchDeviceState);
                foreach (var speed in deviceWorkingSpeed)
                {
                    if (!deviceBaudRates.Contains(speed))
                        deviceBaudRates.Add(speed);
                }
            }

            _eventAggregator.Subscribe(this);

            foreach (var baudrate in deviceBaudRates.Distinct())
            {
                _eventAggregator.Unsubscribe(this);
                await _serial.ChangeBaudrate(baudrate);
                _eventAggregator.Subscribe(this);
                // A false result means the wait was cancelled; unsubscribing first keeps later
                // frames from being filed.
                if (!await _delayTimer.DelaySingle(cancellationToken))
                {
                    _eventAggregator.Unsubscribe(this);
                    Status = StepStatusEnum.Canceled;
                    return;
                }

                // Checked after the wait, so the rate at which the master answered stays active.
                if (MasterDetected)
                {
                    break;
                }
            }

            _eventAggregator.Unsubscribe(this);
            // Done is set whether or not a master answered; a detection shows only in
            // DevicesDetectedForSpeed.
            Status = StepStatusEnum.Done;
        }
    }
}
