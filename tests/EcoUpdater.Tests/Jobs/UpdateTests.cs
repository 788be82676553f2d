/*
 * Runs whole updates through JobRig and reads back what the device received. StartUpdate reads
 * devices, picks one with its file, waits for paging, Next and a closed port, then presses Next.
 * The update screen's step list then runs, and the tests compare that list, each step's status,
 * and the device's flash, version or received file. A panel behind a master goes through a fixed
 * loader sequence, a 4P device through its own five steps, and Cancel stops the running write and
 * closes the port.
 */
using Belretix.Serial;
using Caliburn.Micro;
using DeviceStandIn;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.StepModels;
using EcoUpdater.ViewModels;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    public class UpdateTests
    {
        [Fact]
        public async Task PanelBehindMasterIsUpdatedThroughItsLoaderThenNextDeviceStartsOver()
        {
            using var rig = new JobRig(StandInKind.Master);
            var file = JobRig.FirmwareFile(0x37, 0x0305);

            await StartUpdate(rig, "ecoMAXX800R panel", file);

            Assert.True(await JobRig.Until(() => rig.Shell.ActiveItem is FirmwareUpdatedViewModel), Log(rig));
            var firmware = rig.Firmware.Firmware;
            var flash = rig.Device.Panel.Flash;
            // WrittenSections records each write as an address and bytes pair, so this checks the
            // order and content of every page. The next check reads the same pages back out of the
            // whole flash image at their addresses.
            Assert.Equal(firmware.PagedFirmware.Select(s => (s.Address, s.Data.ToArray())), rig.Device.Panel.WrittenSections);
            Assert.All(firmware.PagedFirmware, s => Assert.Equal(s.Data, flash.Skip((int)s.Address).Take(s.Size)));
            Assert.Equal(firmware.SW_Version, rig.Device.Panel.SwVersion);
            // This exact sequence is required for the panel behind a master, so any added, dropped
            // or reordered step fails the test.
            Assert.Equal(new[] { "SwitchBaudrateToDeviceSpeed", "CalmDownMaster", "EnterLoaderMode", "ConfirmLoaderMode", "EraseFirmware", "WriteFirmware",
                "VerifyFirmware", "LeaveLoaderMode", "CheckFirmwareVersion", "LetTalkMaster" }, Steps.Select(s => s.GetType().Name));
            Assert.All(Steps, s => Assert.Equal(StepStatusEnum.Done, s.Status));
            var result = Get<FirmwareUpdatedViewModel>();
            Assert.Equal(I18nResources.Resources.FirmwareLoadedSuccessfully, result.UpdateStatusText);
            // Next on the last screen stays there.
            rig.Shell.NextView();
            Assert.Same(result, rig.Shell.ActiveItem);

            // UpdateNextDevice must reset the shared containers, not just navigate. The asserts
            // below need no selected device, an empty speed list, no loaded firmware and a cleared
            // success flag, so the next update starts from scratch.
            result.UpdateNextDevice();

            Assert.IsType<SelectDeviceViewModel>(rig.Shell.ActiveItem);
            Assert.Null(rig.Devices.SelectedDevice);
            Assert.Empty(rig.Devices.AllDevicesForSpeed);
            Assert.Null(rig.Firmware.Firmware);
            Assert.False(rig.Firmware.FirmwareWrittenSuccessfully);
        }

        [Fact]
        public async Task CancelDuringWriteStopsTheStepsAndClosesThePort()
        {
            using var rig = new JobRig(StandInKind.Plain);

            await StartUpdate(rig, "Eco device", JobRig.FirmwareFile(0x20, 0x0507));
            // Cancel is sent only once the write step is InProgress, so this covers stopping a
            // step midway rather than before the steps start.
            Assert.True(await JobRig.Until(() => Steps.OfType<WriteFirmware>().Any(s => s.Status == StepStatusEnum.InProgress), 30), Log(rig));
            // The Cancel button: Shell.Cancel() names WPF's Application, so its body cannot run on
            // .NET; on every screen but the last it publishes this, which is all it does here.
            Get<IEventAggregator>().PublishOnUIThread(CancelButtonEnum.Cancel);

            Assert.True(await JobRig.Until(() => Steps.OfType<WriteFirmware>().Single().Status == StepStatusEnum.Canceled, 10), Log(rig));
            Assert.True(await JobRig.Until(() => !Get<SerialCommunication>().SerialPort.IsOpen, 10));
            // Every step after WriteFirmware must stay NotStarted, which shows that Cancel ends
            // the sequence instead of moving on to the next step.
            Assert.All(Steps.SkipWhile(s => !(s is WriteFirmware)).Skip(1), s => Assert.Equal(StepStatusEnum.NotStarted, s.Status));
            Assert.True(rig.Shell.NavigationModel.NextEnabled && rig.Shell.NavigationModel.PreviousEnabled);

            rig.Shell.NextView();

            // After a cancel, Next still leads to the result screen, and that screen must report
            // the write error, not success.
            Assert.Equal(I18nResources.Resources.FirmwareWriteError, Get<FirmwareUpdatedViewModel>().UpdateStatusText);
        }

        [Fact]
        public async Task FourPDeviceIsUpdatedThrough4P()
        {
            using var rig = new JobRig(StandInKind.FourP);
            var file = JobRig.FirmwareFile(0x22, 0x0406);

            await StartUpdate(rig, "Eco device 4P", file);

            Assert.True(await JobRig.Until(() => rig.Shell.ActiveItem is FirmwareUpdatedViewModel), Log(rig));
            var steps = Steps;
            Assert.Equal("Eco device 4P", rig.SelectDevice.DevicesOnLine[0].Name);
            // A 4P device takes a path with no loader steps, and its step list must be exactly
            // these five.
            Assert.Equal(new[] { "SwitchBaudrateToDeviceSpeed", "Get4PDetails", "ValidateFirmware4P", "TransferData4P", "CheckTransfer4P" }, steps.Select(s => s.GetType().Name));
            Assert.All(steps, s => Assert.Equal(StepStatusEnum.Done, s.Status));
            // The whole generated file must arrive byte for byte, and the unit must end at the
            // version passed to FirmwareFile.
            Assert.Equal(File.ReadAllBytes(file), rig.Device.Unit.Received4PFile);
            Assert.Equal(0x0406u, rig.Device.Unit.SwVersion);
        }

        /// <summary>
        /// Reads the devices, selects the named one with the file remembered for it, and goes Next
        /// twice as the buttons would.
        /// </summary>
        private static async Task StartUpdate(JobRig rig, string deviceName, string file)
        {
            await rig.ReadDevices();
            rig.ToFirmwareScreen(rig.SelectDevice.DevicesOnLine.Single(d => d.Name == deviceName), file);
            // Next as a person would press it: after the file is loaded and the device screen has
            // closed the port on leaving (its OnDeactivate is not awaited).
            Assert.True(await JobRig.Until(() => rig.Firmware.Firmware?.PagedFirmware.Count > 0 && rig.Shell.NavigationModel.NextEnabled
                && !Get<SerialCommunication>().SerialPort.IsOpen, 10), Log(rig));
            rig.Shell.NextView();
        }

        /// <summary>The update screen's steps as its step list shows them.</summary>
        private static IList<Interfaces.IStep> Steps => Get<UpdateDeviceViewModel>().UpdateDeviceStepsViewModel.UpdateFirmwareSteps;

        /// <summary>
        /// Resolves from the Caliburn.Micro IoC container, which is how the tests reach the same
        /// screens and serial port the shell uses.
        /// </summary>
        private static T Get<T>() => IoC.Get<T>();

        /// <summary>
        /// Joins every shell message as one "Type: Message" line each. It is passed as failure text
        /// to the waits, so a timeout shows what the run logged.
        /// </summary>
        private static string Log(JobRig rig) => string.Join("\n", rig.Shell.Infos.Select(i => i.Type + ": " + i.Message));
    }
}
