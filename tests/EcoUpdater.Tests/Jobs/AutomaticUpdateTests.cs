using System.Diagnostics;
using Belretix.Configuration.Models;
using Belretix.Logger.Enums;
using Belretix.Serial;
using Caliburn.Micro;
using DeviceStandIn;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Model;
using EcoUpdater.Properties;
using EcoUpdater.Tests.Helpers;
using EcoUpdater.ViewModels;
using I18nResources;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    public class AutomaticUpdateTests
    {
        /// <summary>
        /// Started with a clicked firmware file for the master, with the port used last at hand
        /// (the cable's end bound onto /dev/ttyS0, which run-tests.sh's namespace lists), the
        /// program runs every automatic step on the master it hears broadcasting and ends on the
        /// result screen; the master then runs the file's version.
        /// </summary>
        [Fact]
        public async Task ClickedFileIsWrittenToTheMasterOnTheLastPort()
        {
            AppHome.Start();
            using var cable = new VirtualCable();
            using var device = new StandInDevice(cable.EndB, StandInKind.Master);
            device.Start();
            Run("mount", "--bind", cable.EndA, "/dev/ttyS0");
            try
            {
                IoC.Get<AppStartConfiguration>().ClickedFirmwarePath = JobRig.FirmwareFile(0x36, 0x0204);
                Settings.Default.LastUsedComPort = "/dev/ttyS0";
                var shell = IoC.Get<ShellViewModel>();

                ((IActivate)shell).Activate();

                Assert.True(await JobRig.Until(() => shell.ActiveItem is FirmwareUpdatedViewModel),
                    string.Join("\n", shell.Infos.Select(i => i.Type + ": " + i.Message)));
                var steps = IoC.Get<AutomaticUpdateViewModel>().UpdateDeviceStepsViewModel.UpdateFirmwareSteps;
                Assert.Equal(new[] { "DetectDevicesAutomatic", "ValidateFirmware", "SwitchBaudrateToDeviceSpeed", "Get4PDetails", "EnterLoaderMode",
                    "ConfirmLoaderMode", "EraseFirmware", "WriteFirmware", "VerifyFirmware", "LeaveLoaderMode", "CheckFirmwareVersion" },
                    steps.Select(s => s.GetType().Name));
                Assert.All(steps, s => Assert.Equal(StepStatusEnum.Done, s.Status));
                Assert.Equal(0x0204u, device.Unit.SwVersion);
            }
            finally
            {
                await IoC.Get<SerialCommunication>().Close();
                Run("umount", "/dev/ttyS0");
            }
        }

        /// <summary>
        /// Started with a clicked firmware file, the program opens on the automatic update; the
        /// port used last is gone, so it logs why and offers Next instead of updating.
        /// </summary>
        [Fact]
        public async Task MissingLastPortIsLoggedAndNextShown()
        {
            AppHome.Start();
            IoC.Get<AppStartConfiguration>().ClickedFirmwarePath = JobRig.FirmwareFile(0x20, 0x0200);
            Settings.Default.LastUsedComPort = "COM99";
            var shell = IoC.Get<ShellViewModel>();

            ((IActivate)shell).Activate();

            Assert.Same(IoC.Get<AutomaticUpdateViewModel>(), shell.ActiveItem);
            Assert.True(await JobRig.Until(() => shell.NavigationModel.NextEnabled, 10));
            Assert.True(shell.NavigationModel.NextVisibled);
            Assert.Contains(shell.Infos, i => i.Type == InfoTypeEnum.Error && i.Message == Resources.Error_DefaultPortUnavailable);
            Assert.Null(IoC.Get<FirmwareConfigurationContainer>().Firmware);
        }

        private static void Run(string command, params string[] arguments)
        {
            using var process = Process.Start(command, arguments);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
