using Belretix.Configuration.Models;
using Belretix.Logger.Enums;
using Caliburn.Micro;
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
    }
}
