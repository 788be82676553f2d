/*
 * Drives the firmware-selection screen through JobRig, using generated files, and checks
 * acceptance and refusal on the same screen instance. A matching file enables Next, fills the
 * display info and is stored as the LastFirmware setting. Going back and offering a file the
 * device rejects raises the incompatibility warning, disables Next and clears FilePath.
 */
using Belretix.Logger.Enums;
using DeviceStandIn;
using EcoUpdater.Properties;
using EcoUpdater.ViewModels;
using I18nResources;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    public class SelectFirmwareTests
    {
        [Fact]
        public async Task RememberedFileForTheDeviceIsLoadedAndAnotherDevicesFileRefused()
        {
            using var rig = new JobRig(StandInKind.Master);
            await rig.ReadDevices();
            var master = rig.SelectDevice.DevicesOnLine[0];
            var file = JobRig.FirmwareFile(0x36, 0x0203);
            var screen = rig.ToFirmwareScreen(master, file);

            // Next is enabled only once the file has loaded, so the test polls with Until instead
            // of checking at once.
            Assert.True(await JobRig.Until(() => rig.Shell.NavigationModel.NextEnabled, 10));
            Assert.Same(screen, rig.Shell.ActiveItem);
            Assert.Equal("ecoMAXX800R mod A", screen.FirmwareDisplayInfo.DeviceName);
            Assert.Equal("2.3", screen.FirmwareDisplayInfo.SwVersionDisplay);
            Assert.Equal("LPC1788", screen.FirmwareDisplayInfo.ProcNameDisplay);
            Assert.Equal(file, screen.FilePath);
            // The accepted path is saved to Settings, which is how a later run finds the
            // remembered file.
            Assert.Equal(file, Settings.Default.LastFirmware);

            rig.Shell.PreviousView();
            rig.ToFirmwareScreen(master, JobRig.FirmwareFile(0x22, 0x0200));

            Assert.True(await JobRig.Until(() => rig.Shell.Infos.ToList().Any(i => i.Type == InfoTypeEnum.Warning && i.Message == Resources.Error_DeviceIncompatible), 10));
            Assert.False(rig.Shell.NavigationModel.NextEnabled);
            // Refusal also clears the path accepted earlier, so a rejected file cannot leave the
            // previous one selected.
            Assert.Null(screen.FilePath);

            // A file for a device neither listed nor selected shows its own version, not the device's.
            rig.Shell.PreviousView();
            rig.ToFirmwareScreen(master, JobRig.FirmwareFile(0x99, 0x0305));
            Assert.True(await JobRig.Until(() => screen.FirmwareDisplayInfo?.SwVersionDisplay == "3.5", 10), screen.FirmwareDisplayInfo?.SwVersionDisplay);
        }
    }
}
