/*
 * Starts the application through AppHome.Start, activates the shell from the IoC container, and
 * checks that it opens on device selection with the example device list loaded.
 */
using Belretix.Configuration.Models;
using Caliburn.Micro;
using EcoUpdater.Tests.Helpers;
using EcoUpdater.ViewModels;
using Xunit;

namespace EcoUpdater.Tests
{
    public class StartTests
    {
        [Fact]
        public void ShellOpensOnDeviceSelectionWithTheExampleDeviceList()
        {
            AppHome.Start();
            var shell = IoC.Get<ShellViewModel>();

            ((IActivate)shell).Activate();

            var selectDevice = Assert.IsType<SelectDeviceViewModel>(shell.ActiveItem);
            Assert.True(selectDevice.IsActive);
            // The active screen must be the container's instance, so screens resolved elsewhere
            // share its state.
            Assert.Same(selectDevice, IoC.Get<SelectDeviceViewModel>());
            var devices = IoC.Get<DevicesContainer>().AllDevices;
            // The count and the master entry pin down the example list, so changing that
            // configuration breaks this test.
            Assert.Equal(10, devices.Count);
            Assert.Contains(devices, d => d.Name == "ecoMAXX800R mod A" && d.IsMaster && d.GetAddress(Belretix.Configuration.Enums.DeviceStateEnum.NormalModeSingle) == 0x45);
        }
    }
}
