/*
 * Scans every baud rate that any known device supports and records which devices answer at each
 * speed. Execute builds the distinct NormalModeSingle baud rates of all known devices. It then
 * switches the port to each rate and waits one delay interval while subscribed. Handle runs for
 * every frame received in that window and files the sender under the port's current baud rate in
 * DevicesDetectedForSpeed. A sender whose ID is not in AllDevices is recorded as an UnknownDevice.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.DeviceModels;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class DetectAllDevices : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Sets the listening window DelaySingle uses for each baud rate.
        /// </summary>
        internal override int DELAY_INTERVAL => 500;

        public DetectAllDevices(IEventAggregator eventAggregator,
            DevicesContainer devicesContainer,
            SerialCommunication serial,
            FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.DetectDevices;
        }

        public void Handle(IFrame message)
        {
            // Any frame is accepted whatever its function code; the sender is matched only by its
            // single-mode ID.
            var device = _devicesContainer.AllDevices.Where(d => d.GetId(DeviceStateEnum.NormalModeSingle) == message.Id).FirstOrDefault();

            if (device == null)
            {
                device = new UnknownDevice(message.Id, message.SourceAddress[0], DeviceStateEnum.NormalModeSingle);
            }

            device.DeviceState = DeviceStateEnum.NormalModeSingle;

            foreach (var slave in device.SlaveDevices)
                slave.DeviceState = DeviceStateEnum.NormalModeSingle;

            // The speed is read when the frame is handled, so it is whatever the port uses at that
            // moment.
            var speed = _serial.SerialPort.BaudRate;
            var detectDevices = _devicesContainer.DevicesDetectedForSpeed;

            if (!detectDevices.ContainsKey(speed))
                detectDevices.Add(speed, new List<DefaultDevice>());

            var list = detectDevices.Where(x => x.Key == speed).FirstOrDefault().Value;

            // Duplicates are found by Name, so repeated replies at one speed add the device only
            // once.
            if (!list.Any(d => d.Name == device.Name))
                list.Add(device);
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            var searchDeviceState = DeviceStateEnum.NormalModeSingle;
            // Rates keep their order of first appearance; devices with [9600, 19200] and [19200,
            // 38400] give 9600, 19200, 38400.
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
                // Unsubscribed during the switch, so frames received mid-change are not handled at
                // all.
                _eventAggregator.Unsubscribe(this);
                await _serial.ChangeBaudrate(baudrate);
                _eventAggregator.Subscribe(this);
                // False means cancellation: the step stops at once and the remaining speeds are
                // not scanned.
                if (!await _delayTimer.DelaySingle(cancellationToken))
                {
                    _eventAggregator.Unsubscribe(this);
                    Status = StepStatusEnum.Canceled;
                    return;
                }
            }

            _eventAggregator.Unsubscribe(this);
            Status = StepStatusEnum.Done;
        }
    }
}
