using Belretix.Configuration.Models;
using Belretix.Serial;
using Caliburn.Micro;
using DeviceStandIn;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Helpers.Extensions;
using EcoUpdater.StepModels;
using EcoUpdater.ViewModels;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    public class DeadRecoveryTests
    {
        [Fact]
        public async Task DeviceWaitingInItsBootloaderIsUpdated()
        {
            using var rig = new JobRig(StandInKind.Dead);
            var serial = IoC.Get<SerialCommunication>();
            // The whole image in one page.
            var file = JobRig.FirmwareFile(0x20, 0x0200, onePage: true);

            // Read with Alt+Shift (SelectDeviceViewModel.ReadDevices) without the keyboard.
            rig.Firmware.DeadRecovery = true;
            IoC.Get<IEventAggregator>().PublishOnUIThread(NavigationModeEnum.Next);
            IoC.Get<IEventAggregator>().PublishOnUIThread(AppModesEnum.DeadRecovery);
            await serial.Open(rig.SelectDevice.SelectedPortName);
            Assert.IsType<SelectFirmwareViewModel>(rig.Shell.ActiveItem);
            Assert.EndsWith(" " + AppModesEnum.DeadRecovery.DisplayText(), rig.Shell.AppTitle);
            // While the user browses, the screen left closes the port (OnDeactivate); the first
            // update step opens it again.
            await JobRig.Until(() => !serial.SerialPort.IsOpen, 2);

            // In dead recovery no remembered file is looked up and only Browse (a WPF dialog)
            // loads one: fill the containers as its LoadFileToContainer does. The rest of
            // LoadConfigurationAsync only shows the file and remembers it as LastFirmware (its
            // validation returns at once in dead recovery in a Debug build).
            rig.Firmware.Firmware = new BelretixFirmware();
            rig.Firmware.Configuration = new BelretixConfiguration();
            rig.Firmware.Firmware.LoadFile(file);
            rig.Firmware.Configuration.LoadFile(file);
            rig.Shell.NextView();

            Assert.True(await JobRig.Until(() => rig.Shell.ActiveItem is FirmwareUpdatedViewModel));
            Assert.True(rig.Firmware.FirmwareWrittenSuccessfully);
            Assert.Equal(0x0200u, rig.Device.Unit.SwVersion);
            Assert.False(rig.Device.Unit.InBootMode);
            Assert.Contains(IoC.Get<UpdateDeviceViewModel>().UpdateDeviceStepsViewModel.UpdateFirmwareSteps,
                step => step is WaitForDeviceInLoaderMode && step.Status == StepStatusEnum.Done);
        }
    }
}
