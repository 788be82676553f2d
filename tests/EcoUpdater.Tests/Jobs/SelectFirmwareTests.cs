using System.Collections.Specialized;
using Belretix.Logger.Enums;
using DeviceStandIn;
using EcoUpdater.Properties;
using EcoUpdater.ViewModels;
using Caliburn.Micro;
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
            var screen = IoC.Get<SelectFirmwareViewModel>();

            var file = JobRig.FirmwareFile(0x36, 0x0203);
            Remember(master.FirmwareInfo, file);
            rig.SelectDevice.SelectedDevice = master;
            rig.Shell.NextView();

            Assert.True(await JobRig.Until(() => rig.Shell.NavigationModel.NextEnabled, 10));
            Assert.Same(screen, rig.Shell.ActiveItem);
            Assert.Equal("ecoMAXX800R mod A", screen.FirmwareDisplayInfo.DeviceName);
            Assert.Equal("2.3", screen.FirmwareDisplayInfo.SwVersionDisplay);
            Assert.Equal(file, screen.FilePath);
            Assert.Equal(file, Settings.Default.LastFirmware);

            rig.Shell.PreviousView();
            Remember(master.FirmwareInfo, JobRig.FirmwareFile(0x22, 0x0200));
            rig.SelectDevice.SelectedDevice = master;
            rig.Shell.NextView();

            Assert.True(await JobRig.Until(() => rig.Shell.Infos.ToList().Any(i => i.Type == InfoTypeEnum.Warning && i.Message == Resources.Error_DeviceIncompatible), 10));
            Assert.False(rig.Shell.NavigationModel.NextEnabled);
            Assert.Null(screen.FilePath);
        }

        /// <summary>
        /// What SaveFirmwareFilePath stores: "DevID X4|first three DevSignature bytes X2|path".
        /// </summary>
        private static void Remember(Belretix.Configuration.Models.FirmwareInfo info, string path)
        {
            var signature = string.Concat(info.DevSignature.Take(3).Select(b => b.ToString("X2")));
            Settings.Default.AllReadedFirmwares = new StringCollection { $"{info.DevID:X4}|{signature}|{path}" };
        }
    }
}
