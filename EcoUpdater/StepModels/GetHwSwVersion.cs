/*
 * Asks one device for its hardware and software versions and stores the parsed reply in that
 * device. Execute records the device in _currentDevice, subscribes, switches to the rate at which
 * the device was detected, sends the request and waits one delay. Handle marks the step Done when
 * a matching reply carries the device's id, and anything still InProgress after the wait becomes
 * Failed.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    /// <summary>
    /// Reads hardware and software versions into the current device from its 0xC0 reply.
    /// </summary>
    public class GetHwSwVersion : BaseStep, IHandle<IFrame>
    {
        public GetHwSwVersion(IEventAggregator eventAggregator,
            DevicesContainer devicesContainer,
            SerialCommunication serial,
            FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.GetHwSwVersion;
        }

        public void Handle(IFrame message)
        {
            // Unlike CheckFirmwareVersion, the gas modem variant of this reply is not accepted.
            if (message.Function != (byte)ResponseCodeEnum.GetHwSwVersion)
                return;

            // The id is compared in single normal mode, whatever state the device is currently in.
            if (_currentDevice.GetId(DeviceStateEnum.NormalModeSingle) != message.Id)
                return;

            // Any matching reply counts as success; no version is compared here.
            _currentDevice.ReadDeviceInformation(message.Data.ToList());
            Status = StepStatusEnum.Done;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;

            _currentDevice = device;
            _eventAggregator.Subscribe(this);

            var frame = DeviceFrameBuilder.Build(device, null, RequestCodeEnum.GetHwSwVersion, device.DeviceState);
            // Uses the rate at which this device was detected; if none matches by name, the
            // default key 0 is passed.
            int speed = _devicesContainer.AllDevicesForSpeed
                .Where(x => x.Value.Any(d => d.Name == _currentDevice.Name))
                .FirstOrDefault()
                .Key;
            await _serial.ChangeBaudrate(speed);
            // Two attempts with a 500 ms timeout each.
            await _serial.SyncWrite(frame, 2, 500, cancellationToken);

            // Cancellation overrides a Done already set by Handle.
            if (cancellationToken.IsCancellationRequested)
                Status = StepStatusEnum.Canceled;

            if (!await _delayTimer.DelaySingle(cancellationToken))
                Status = StepStatusEnum.Canceled;

            // No matching reply arrived during the wait, so the step fails.
            if (Status == StepStatusEnum.InProgress)
                Status = StepStatusEnum.Failed;

            // Unsubscribing only after the wait lets a late reply still set Done.
            _eventAggregator.Unsubscribe(this);
        }
    }
}
