using DeviceStandIn;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    public class ReadDevicesTests
    {
        [Fact]
        public async Task MasterAndItsPanelAreListed()
        {
            using var rig = new JobRig(StandInKind.Master);

            await rig.ReadDevices();

            Assert.Equal(new[] { "ecoMAXX800R mod A", "ecoMAXX800R panel" }, rig.SelectDevice.DevicesOnLine.Select(d => d.Name));
            Assert.Equal(rig.Device.Unit.SwVersion, rig.SelectDevice.DevicesOnLine[0].FirmwareInfo.SW_Version);
        }
    }
}
