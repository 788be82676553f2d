/*
 * Requests the 4P details block from a device that works with 4P and stores the parsed result on
 * that device. Execute sends the request up to twice, then waits on the delay timer. Handle keeps
 * only the first Get4PDetails reply with an 18-byte payload and sets Elapsed to end the wait
 * early. A null device, or one that does not work with 4P, finishes as Done with nothing sent.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class Get4PDetails : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Sets a 2000 listening window for DelaySingle, longer than the 500 used by the device
        /// scan.
        /// </summary>
        internal override int DELAY_INTERVAL => 2000;

        /// <summary>
        /// Null until Handle accepts a reply; Execute resets it each run and reads it to decide
        /// between Done and Failed.
        /// </summary>
        private Device4PDetails Device4PDetails { get; set; }

        public Get4PDetails(IEventAggregator eventAggregator,
            DevicesContainer devicesContainer,
            SerialCommunication serial,
            FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.Get4PDetails;
        }

        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.Get4PDetails)
                return;

            if (message.Data.Length != 18)
                return;

            // Later replies are ignored, so the first valid frame wins.
            if (Device4PDetails != null)
                return;

            Device4PDetails = new Belretix.Devices.Models.Device4PDetails(message.Data);
            _delayTimer.Elapsed = true;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            _eventAggregator.Subscribe(this);

            Device4PDetails = null;
            // Subscribed before this check, so the early return must unsubscribe too.
            if (device == null || !device.WorksWith4P)
            {
                Status = StepStatusEnum.Done;
                _eventAggregator.Unsubscribe(this);
                return;
            }

            // If the port's speed is not one the device uses in its current state, the first
            // listed rate is used instead.
            if (!device.GetBaudRates(device.DeviceState).Contains(_serial.SerialPort.BaudRate))
                await _serial.ChangeBaudrate(device.GetBaudRates(device.DeviceState).First());

            var frame = DeviceFrameBuilder.Build(device, null, RequestCodeEnum.Get4PDetails, device.DeviceState);

            await _serial.SyncWrite(frame, 5, 1000, cancellationToken);

            // The second request is sent only if Handle did not fill the details during the first
            // SyncWrite.
            if (Device4PDetails == null)
                await _serial.SyncWrite(frame, 5, 1000, cancellationToken);

            // The wait is skipped once details have arrived; otherwise false means cancellation,
            // which takes priority over Failed.
            if (Device4PDetails == null && !await _delayTimer.DelaySingle(cancellationToken))
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Canceled;
                return;
            }

            _eventAggregator.Unsubscribe(this);
            if (Device4PDetails != null)
            {
                // Copies the parsed details onto the device so later steps can read them from it.
                device.Device4PDetails = Device4PDetails;
                Status = StepStatusEnum.Done;
            }
            else
            {
                Status = StepStatusEnum.Failed;
            }
        }
    }
}
