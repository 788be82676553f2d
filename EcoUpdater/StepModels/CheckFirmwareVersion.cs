/*
 * Reads a device's hardware and software version over the serial link. The step is Done only when
 * the reported software version equals the one in the loaded firmware configuration. Execute sends
 * GetHwSwVersion requests, and the event aggregator routes each incoming frame to Handle. Handle
 * parses the reply and sets Status and the delay timer's Elapsed flag, so Execute learns the
 * result only through that shared Status. For two device IDs Execute retries at each of the
 * device's baud rates, and for a slave it also queries the master that lists it. A step still
 * InProgress at the end becomes Failed.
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
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class CheckFirmwareVersion : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Set when the current device is a slave that a master lists; Handle then matches replies
        /// against this master's ID instead of the device's own.
        /// </summary>
        private Belretix.Configuration.DeviceModels.DefaultDevice MasterDevice { get; set; }

        public CheckFirmwareVersion(
            IEventAggregator eventAggregator,
            DevicesContainer devicesContainer,
            SerialCommunication serial,
            FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.CheckFirmwareVersion;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            var startDate = DateTime.Now;

            // Cleared first so a master found in an earlier run does not redirect Handle while
            // this device's own reply is awaited.
            MasterDevice = null;
            await IoC.Get<SwitchBaudrateToDeviceSpeed>()
                .Execute(device);

            Status = StepStatusEnum.InProgress;
            _currentDevice = device;
            // Subscribed before any write so a reply arriving during SyncWrite reaches Handle;
            // unsubscribed on the last line.
            _eventAggregator.Subscribe(this);

            var searchDeviceState = DeviceStateEnum.NormalModeAll;
            // The request has no payload and uses the all-devices normal-mode state; Handle
            // filters replies by function code and ID.
            var frame = DeviceFrameBuilder.Build(device, null, RequestCodeEnum.GetHwSwVersion, searchDeviceState);

            await _serial.SyncWrite(frame, 3, 3000, cancellationToken);

            // The Status check skips the baud-rate sweep when Handle already marked the step Done
            // from the first reply.
            if ((device.FirmwareInfo.DevID == 18 || device.FirmwareInfo.DevID == 17403) && Status == StepStatusEnum.InProgress)
            {
                await SwitchBaudratesAndCheckFirmwareVersion(device, cancellationToken, searchDeviceState);
            }

            if (cancellationToken.IsCancellationRequested)
                Status = StepStatusEnum.Canceled;

            // False means cancellation; otherwise the wait ends after the interval or as soon as
            // Handle sets Elapsed.
            if (!await _delayTimer.DelaySingle(cancellationToken))
                Status = StepStatusEnum.Canceled;

            if (Status == StepStatusEnum.InProgress && !device.IsMaster)
            {
                // Searches masters at every speed for one whose SlaveDevices contains this
                // device's single-mode ID; only the first match is queried.
                var masterDevices = _devicesContainer.AllDevicesForSpeed.SelectMany(x => x.Value).Where(d => d.IsMaster);
                foreach (var master in masterDevices)
                {
                    if (master.SlaveDevices != null && master.SlaveDevices.Any(d => d.GetId(DeviceStateEnum.NormalModeSingle) == device.GetId(DeviceStateEnum.NormalModeSingle)))
                    {
                        MasterDevice = master;
                        var frameGetMasterDetails = DeviceFrameBuilder.Build(master, null, RequestCodeEnum.GetHwSwVersion, master.DeviceState);
                        await _serial.SyncWrite(frameGetMasterDetails, 5, 1000, cancellationToken);
                        break;
                    }
                };
            }

            // Still InProgress here means no reply carried the expected version.
            if (Status == StepStatusEnum.InProgress)
                Status = StepStatusEnum.Failed;

            Debug.WriteLine($"============= Start CheckFirmware: {startDate}");
            Debug.WriteLine($"============= End CheckFirmware: {DateTime.Now}");
            _eventAggregator.Unsubscribe(this);
        }

        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.GetHwSwVersion && message.Function != (byte)ResponseCodeEnum.GetHwSwVersionGazModem)
                return;

            var deviceToCheck = MasterDevice == null ? _currentDevice : MasterDevice;

            if (deviceToCheck.GetId(DeviceStateEnum.NormalModeSingle) != message.Id)
                return;

            deviceToCheck.ReadDeviceInformation(message.Data.ToList());

            var currentDeviceSw = _currentDevice.FirmwareInfo.SW_Version;

            // When the reply came from the master, the slave's version is taken from the master's
            // SlaveDevices entry with the same ID, after ReadDeviceInformation has processed the
            // master's data.
            if (deviceToCheck.GetId(DeviceStateEnum.NormalModeSingle) != _currentDevice.GetId(DeviceStateEnum.NormalModeSingle))
            {
                currentDeviceSw = deviceToCheck.SlaveDevices.FirstOrDefault(x => x.GetId(DeviceStateEnum.NormalModeSingle) == _currentDevice.GetId(DeviceStateEnum.NormalModeSingle)).FirmwareInfo.SW_Version;
            }

            if (currentDeviceSw == _firmwareContainer.Firmware.SW_Version)
            {
                Status = StepStatusEnum.Done;
                // Ends a pending DelaySingle early so Execute can finish without waiting the full
                // interval.
                _delayTimer.Elapsed = true;
            }
        }

        private async Task SwitchBaudratesAndCheckFirmwareVersion(DefaultDevice device, CancellationToken cancellationToken, DeviceStateEnum deviceState)
        {
            var baudrates = device.GetBaudRates(deviceState);

            foreach (var baudrate in baudrates)
            {
                // A baud rate equal to the current one is skipped, so the speed already tried by
                // Execute gets no second request.
                if (_serial.SerialPort.BaudRate != baudrate)
                {
                    if (!await _serial.ChangeBaudrate(baudrate))
                    {
                        Status = StepStatusEnum.Failed;
                        return;
                    }

                    // Unlike the first request, this one carries the device password as bytes from
                    // BitConverter, in the machine's byte order.
                    var frame = DeviceFrameBuilder.Build(device, BitConverter.GetBytes(device.GetPassword()), RequestCodeEnum.GetHwSwVersion, deviceState);
                    await _serial.SyncWrite(frame, 3, 3000, cancellationToken);

                    if (Status == StepStatusEnum.Done)
                    {
                        break;
                    }
                }
            }
        }
    }
}
