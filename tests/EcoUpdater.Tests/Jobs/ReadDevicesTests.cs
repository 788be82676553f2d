/*
 * Checks device detection end to end through JobRig. Each test builds a rig around one kind of
 * device, runs ReadDevices, then inspects the DevicesOnLine list of the select-device screen. The
 * master kind must show up together with its panel. The other kinds are listed only by the search
 * that pings every known device.
 */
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
            // The listed firmware version must be the one the rig's unit reports, so the entry
            // carries what was read back from the device.
            Assert.Equal(rig.Device.Unit.SwVersion, rig.SelectDevice.DevicesOnLine[0].FirmwareInfo.SW_Version);
        }

        /// <summary>
        /// Neither device broadcasts, so detection hears nothing and the search that pings every
        /// known device lists it.
        /// </summary>
        [Theory]
        [InlineData(StandInKind.Plain)]
        [InlineData(StandInKind.GazModem)]
        public async Task SearchListsADeviceThatDoesNotBroadcast(StandInKind kind)
        {
            using var rig = new JobRig(kind);

            await rig.ReadDevices();

            var device = Assert.Single(rig.SelectDevice.DevicesOnLine);
            Assert.Equal(rig.Device.Unit.Name, device.Name);
            Assert.Equal(rig.Device.Unit.SwVersion, device.FirmwareInfo.SW_Version);
        }
    }
}
