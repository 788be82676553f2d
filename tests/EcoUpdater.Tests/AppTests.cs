/*
 * Covers three kinds of behaviour: how 4P write errors turn into text, how enum values get
 * localized display text, and steps of the update run through the IoC container. Those steps load
 * the device list, read a configuration carried in a firmware file and cancel the restore of a
 * default configuration. Every test that uses IoC calls AppHome.Start before its first IoC.Get and
 * then takes the services from the container. The tests share the container's state, such as the
 * selected device and the configuration set on FirmwareConfigurationContainer. The culture test
 * changes the current UI culture and restores it in a finally block, so later tests still see the
 * old culture.
 */
using System.Globalization;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.Devices.Models;
using Caliburn.Micro;
using DeviceStandIn;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Helpers.Extensions;
using EcoUpdater.Model;
using EcoUpdater.StepModels;
using EcoUpdater.Tests.Helpers;
using I18nResources;
using Xunit;

namespace EcoUpdater.Tests
{
    public class AppTests
    {
        [Fact]
        public void ErrorDetails4PNamesTheDeviceErrorOrTheStatus()
        {
            // The first data byte picks the device error named in the expected text. The remaining
            // bytes, FF and 01, follow it as two-digit hex joined by ", ".
            var reply = new EcoFrame { Data = new byte[] { 0x0A, 0xFF, 0x01 } };
            Assert.Equal($"{Resources.WriteError4P_BatteryVoltageTooLow}: FF, 01", new ErrorDetails4P(reply).ToString());
            // Built from a transfer status rather than a reply, the text has nothing after the
            // colon.
            Assert.Equal($"{Resources.WriteError4P_InvalidCRC}: ", new ErrorDetails4P(Transfer4pStatus.InvalidCrc).ToString());
            Assert.Equal($"{Resources.WriteError4P_Timeout}: ", new ErrorDetails4P(Transfer4pStatus.NoResponse).ToString());
        }

        [Fact]
        public void DisplayTextComesFromTheResourcesOfTheUiCulture()
        {
            // Kept so that the finally block can restore it; otherwise the Polish or English
            // culture set below would leak into other tests on this thread.
            var previous = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("pl-PL");
                Assert.Equal("Zbyt niskie napięcie zasilania (poniżej 10 V)", ErrosCode4PEnum.BatteryVoltageTooLow.DisplayText());
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("Supply voltage too low (below 10 V)", ErrosCode4PEnum.BatteryVoltageTooLow.DisplayText());
                // no Display attribute, no member
                Assert.Equal("ACK", ErrosCode4PEnum.ACK.DisplayText());
                // A value that the enum does not define falls back to its number in decimal, so 14
                // gives "14".
                Assert.Equal("14", ((ErrosCode4PEnum)14).DisplayText());
            }
            finally
            {
                CultureInfo.CurrentUICulture = previous;
            }
        }

        [Fact]
        public async Task DeviceListFileCreatesModelsWithIdsAddressesAndWaits()
        {
            // This call sets up the container before the IoC.Get calls below.
            AppHome.Start();
            // The step is given no device; the models it creates end up in
            // DevicesContainer.AllDevices.
            await IoC.Get<LoadDevicesFromHexCrypt>().Execute(null);

            // class, name: boot id, normal-mode address, waits before/after an update, master, 4P;
            // the "DefaultDevice" entry makes none
            Assert.Equal(new[]
            {
                "DefaultEcoMax800Device ecoMAXX800R mod A: 36 45 2000/2000 True False",
                "DefaultEcoKomDevice ecoMAXX800R panel: 37 50 2000/2000 False False",
                "DefaultEcoTouch SPARK 820X panel: 56 50 2000/30000 False False",
                "EcoMax200 ecoMAX200: 02 ED 2000/5000 False False",
                "DefaultEcoMax2xxDevice ecoMAX250R: 0D ED 2000/2000 False False",
                "DefaultEcoDevice Eco device: 20 30 2000/2000 False False",
                "DefaultEcoDevice Eco device 4P: 22 32 2000/2000 False True",
                "DefaultGazModem2MixedDevice GazModem device: A5 01 2000/2000 False False",
                "DefaultGazModem2MixedDevice GazModem device 4P: A7 02 2000/2000 False True",
                "DefaultEcoDeviceLowBaud Lambda module: 28 40 2000/2000 False False",
            }, IoC.Get<DevicesContainer>().AllDevices.Select(d =>
                $"{d.GetType().Name} {d.Name}: {d.GetId(DeviceStateEnum.BootModeSingle):X2} {d.GetAddress(DeviceStateEnum.NormalModeSingle):X2} {d.ExtraTimeBeforeUpdate}/{d.ExtraTimeAfterUpdate} {d.IsMaster} {d.WorksWith4P}"));
        }

        /// <summary>
        /// The update reads the configuration carried in the file (UpdateDeviceViewModel.InitSteps):
        /// non-editable values given twice over are the second ones, and values that name another
        /// device are refused.
        /// </summary>
        [Fact]
        public async Task ConfigurationFromTheFileTakesTheLastValuesAndRefusesAnotherDevices()
        {
            AppHome.Start();
            // 0x36 and 0x45 are the boot id and normal-mode address that the device list gives
            // ecoMAXX800R mod A, the device selected below.
            var unit = new StandInUnit("Eco", 0x36, 0x45, 0xED);
            var device = new EcoMaxx800R_modA();
            IoC.Get<DevicesContainer>().SelectedDevice = device;
            // Each load starts from a new BelretixConfiguration so that no section of the previous
            // load carries over. Both Prepend calls put the schema first: records [R] become
            // [Pfc3, R] and then [Pfc2, Pfc3, R].
            void Load(params byte[][] records)
            {
                IoC.Get<FirmwareConfigurationContainer>().Configuration = new BelretixConfiguration();
                IoC.Get<FirmwareConfigurationContainer>().Configuration.LoadFile(PfiWriter.Save(records.Prepend(PfiWriter.Pfc(3, 0x36, 1, unit.ViewData)).Prepend(PfiWriter.Pfc(2, 0x36, 1, unit.Schema)).ToArray()));
            }

            // 1-, 2- and 4-byte values, then all three again
            Load(PfiWriter.Pfc(4, 0x36, 1, PfiWriter.Items(0x36, 1, (0x14, new byte[] { 7, 0x34, 0x12, 1, 0, 0, 0, 8, 0x78, 0x56, 2, 0, 0, 0 }))));
            await IoC.Get<ReadConfigurationFromFile>().Execute(device);
            // The bytes hold the triple 7, 0x1234 (34 12, low byte first), 1 and then the triple
            // 8, 0x5678, 2. Only the second triple is kept.
            Assert.Equal(new[] { 8, 0x5678, 2 }, device.ConfigurationFromFile.NonEditableParameters.Select(p => p.Value));

            // same parameters version, another device id
            Load(PfiWriter.Pfc(5, 0x36, 1, PfiWriter.Items(0x37, 1, (0x70, new byte[] { 5, 0, 1, 2, 3, 4, 5 }))));
            // The step throws a plain Exception whose message is the resource text; ThrowsAsync
            // needs the exact type.
            Assert.Equal(Resources.Error_ValuesReferToAnotherConfiguration, (await Assert.ThrowsAsync<Exception>(() => IoC.Get<ReadConfigurationFromFile>().Execute(device))).Message);
        }

        /// <summary>
        /// Cancel while the kept default configuration is written back ends the step, even though
        /// the EEPROM erase that closes it never reports Done.
        /// </summary>
        [Fact]
        public async Task CancelledRestoreOfTheDefaultConfigurationEnds()
        {
            AppHome.Start();
            var unit = new StandInUnit("Eco", 0x36, 0x45, 0xED);
            // Both configurations come from the same schema, so the restore has a full description
            // to write back.
            var device = new EcoMaxx800R_modA
            {
                DeviceState = DeviceStateEnum.NormalModeSingle,
                ConfigurationBeforeUpdate = new ReadedConfigDescription(unit.Schema),
                ConfigurationAfterUpdate = new ReadedConfigDescription(unit.Schema)
            };
            IoC.Get<DevicesContainer>().SelectedDevice = device;
            var step = IoC.Get<RestoreDefaultConfiguration>();

            // The token is cancelled before the step even starts.
            var run = step.Execute(device, new CancellationToken(true));

            // If the step hangs, the 30-second delay wins the race and Assert.Same fails, instead
            // of the test waiting forever.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.Equal(StepStatusEnum.Canceled, step.Status);
        }
    }
}
