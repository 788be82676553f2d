/*
 * Checks that a mixed GazModem device gets a GazModem frame in normal mode and an Eco frame in
 * boot mode, with its id and address set as if read from the device list file.
 */
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.GazModem;
using Belretix.TransmissionProtocols.Helpers.Enums;
using EcoUpdater.Helpers;
using Xunit;

namespace EcoUpdater.Tests
{
    public class DeviceFrameBuilderTests
    {
        [Fact]
        public void MixedDeviceTalksGazModemInNormalModeAndEcoInBootMode()
        {
            var device = new DefaultGazModem2MixedDevice { DevIDFromHexCrypt = 0xA5, AddressFromHexCrypt = 0x01 };

            Assert.IsType<GazModemFrame>(DeviceFrameBuilder.Build(device, null, RequestCodeEnum.GetHwSwVersion, DeviceStateEnum.NormalModeSingle));
            // The same device object gives a different frame type once the state argument changes
            // to boot mode.
            Assert.IsType<EcoFrame>(DeviceFrameBuilder.Build(device, null, RequestCodeEnum.EnterLoaderMode, DeviceStateEnum.BootModeSingle));
        }
    }
}
