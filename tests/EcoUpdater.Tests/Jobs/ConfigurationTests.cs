using System.Text;
using DeviceStandIn;
using EcoUpdater.Tests.Helpers;
using EcoUpdater.ViewModels;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    public class ConfigurationTests
    {
        [Fact]
        public async Task KeptConfigurationIsBackAfterTheUpdate()
        {
            using var rig = new JobRig(StandInKind.Master);
            var unit = rig.Device.Unit;
            var factory = Stored(unit).Select(a => a.ToArray()).ToArray();
            // Values other than the factory ones, as a user would have set them.
            foreach (var values in Stored(unit))
                values[1]++;
            var before = Stored(unit).Select(a => a.ToArray()).ToArray();
            await rig.ReadDevices();
            var firmwareScreen = await ToFirmwareScreen(rig, JobRig.FirmwareFile(0x36, 0x0200));

            Assert.True(firmwareScreen.KeepConfigurationVisible);
            firmwareScreen.KeepCurrentConfiguration = true;
            firmwareScreen.KeepDefaultConfiguration = true;
            rig.Shell.NextView();
            // The new firmware starts from the factory configuration.
            Assert.True(await JobRig.Until(() => unit.InBootMode));
            foreach (var (values, i) in Stored(unit).Select((a, i) => (a, i)))
                factory[i].CopyTo(values, 0);

            Assert.True(await JobRig.Until(() => rig.Shell.ActiveItem is FirmwareUpdatedViewModel));
            Assert.True(rig.Firmware.FirmwareWrittenSuccessfully);
            Assert.Equal(0x0200u, unit.SwVersion);
            Assert.Equal(before, Stored(unit));
        }

        [Fact]
        public async Task ConfigurationInTheFileIsWrittenToTheDevice()
        {
            using var rig = new JobRig(StandInKind.Master);
            var unit = rig.Device.Unit;
            byte[] common = { 61, 6, 21 }, ranges = { 31, 91, 1, 11, 1, 51 }, fixedValues = { 8, 0x35, 0x12, 0x79, 0x56, 0x34, 0x12 };
            byte[] names = Encoding.UTF8.GetBytes("Menu|Day|Night|").Concat(new byte[17]).ToArray(), current = { 70, 50, 62, 7, 22 };
            byte[][] profiles = { new byte[] { 56, 46, 41, 81, 21, 61, 0, 0, 1, 0 }, new byte[] { 66, 51, 41, 81, 21, 61, 0, 0, 2, 0 } };
            byte[] Pfc(int subtype, byte[] body) => PfiWriter.Pfc(subtype, 0x36, 0x0200, body);
            // General data and view data as the device's own schema; then the default items and
            // the current values, each the payload of its Set request, behind an item the
            // program does not use.
            var file = JobRig.FirmwareFile(0x36, 0x0200, Pfc(2, unit.Schema), Pfc(3, unit.ViewData),
                Pfc(4, PfiWriter.Items(0x36, 1, (0x11, common), (0x12, ranges), (0x13, names[..15]), (0x14, fixedValues),
                    (0x15, profiles[0].Prepend((byte)0).ToArray()), (0x15, profiles[1].Prepend((byte)1).ToArray()))),
                Pfc(5, PfiWriter.Items(0x36, 1, (0x71, new byte[] { 2, 0, 9, 9 }), (0x70, new byte[] { 5, 0 }.Concat(current).ToArray()))));
            await rig.ReadDevices();
            await ToFirmwareScreen(rig, file);

            rig.Shell.NextView();

            Assert.True(await JobRig.Until(() => rig.Shell.ActiveItem is FirmwareUpdatedViewModel));
            Assert.True(rig.Firmware.FirmwareWrittenSuccessfully);
            Assert.Equal(0x0200u, unit.SwVersion);
            Assert.Equal(new[] { common, ranges, names, fixedValues, profiles[0], profiles[1], current }, Stored(unit));
        }

        private static byte[][] Stored(StandInUnit unit) => new[]
        {
            unit.CommonValues, unit.CommonRanges, unit.ProfileNames, unit.NonEditableValues, unit.Profiles[0], unit.Profiles[1], unit.CurrentValues
        };

        /// <summary>
        /// Selects the first device read with the file remembered for it and waits until the
        /// firmware screen has loaded it.
        /// </summary>
        private static async Task<SelectFirmwareViewModel> ToFirmwareScreen(JobRig rig, string file)
        {
            var screen = rig.ToFirmwareScreen(rig.SelectDevice.DevicesOnLine[0], file);
            Assert.True(await JobRig.Until(() => screen.FilePath == file, 10));
            return screen;
        }
    }
}
