using System.Collections.Specialized;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Caliburn.Micro;
using DeviceStandIn;
using EcoUpdater.Properties;
using EcoUpdater.Tests.Helpers;
using EcoUpdater.ViewModels;

namespace EcoUpdater.Tests.Jobs
{
    /// <summary>
    /// The program as its start joins it, its shell activated as the window would, and one device
    /// stand-in on the other end of a virtual cable. Only the WPF view is replaced: tests set what
    /// a control would set and call what a button would call.
    /// </summary>
    public sealed class JobRig : IDisposable
    {
        public JobRig(StandInKind kind)
        {
            AppHome.Start();
            Cable = new VirtualCable();
            Device = new StandInDevice(Cable.EndB, kind);
            Device.Start();
            Shell = IoC.Get<ShellViewModel>();
            ((IActivate)Shell).Activate();
            SelectDevice.SelectedPortName = Cable.EndA;
        }

        public VirtualCable Cable { get; }

        public StandInDevice Device { get; }

        public ShellViewModel Shell { get; }

        public SelectDeviceViewModel SelectDevice => IoC.Get<SelectDeviceViewModel>();

        public DevicesContainer Devices => IoC.Get<DevicesContainer>();

        public FirmwareConfigurationContainer Firmware => IoC.Get<FirmwareConfigurationContainer>();

        /// <summary>
        /// The Read button: reads the devices on the port and lists them.
        /// </summary>
        public Task ReadDevices()
        {
            return SelectDevice.ReadDevicesTask(CancellationToken.None);
        }

        /// <summary>
        /// Remembers the file for the device as SaveFirmwareFilePath stores it ("DevID X4|first
        /// three DevSignature bytes X2|path"), selects the device and presses Next: the firmware
        /// screen then loads the file.
        /// </summary>
        public SelectFirmwareViewModel ToFirmwareScreen(DefaultDevice device, string file)
        {
            var signature = string.Concat(device.FirmwareInfo.DevSignature.Take(3).Select(b => b.ToString("X2")));
            Settings.Default.AllReadedFirmwares = new StringCollection { $"{device.FirmwareInfo.DevID:X4}|{signature}|{file}" };
            SelectDevice.SelectedDevice = device;
            Shell.NextView();
            return IoC.Get<SelectFirmwareViewModel>();
        }

        /// <summary>
        /// A .pfi v3 for the stand-in unit with that boot id: three sections, the middle one at
        /// 0x100 opening with the version block the stand-in reports (SW_Version, date, min, max),
        /// and CRC_16 verification over all of them. Extra records (e.g. .pfc) follow it.
        /// </summary>
        public static string FirmwareFile(ushort target, uint sw, params byte[][] extraRecords)
        {
            return FirmwareFile(target, sw, false, extraRecords);
        }

        /// <summary>
        /// As above; with onePage the same bytes come as a single section at 0.
        /// </summary>
        public static string FirmwareFile(ushort target, uint sw, bool onePage, params byte[][] extraRecords)
        {
            var date = new DateTime(2026, 1, 2);
            var random = new Random(target + (int)sw);
            byte[] Bytes(int count) { var bytes = new byte[count]; random.NextBytes(bytes); return bytes; }
            var versionBlock = BitConverter.GetBytes(sw).Concat(BitConverter.GetBytes(date.ToBinary()))
                .Concat(BitConverter.GetBytes((ushort)0)).Concat(BitConverter.GetBytes((ushort)0xFFFF));
            var sections = new[] { (0x000u, Bytes(256)), (0x100u, versionBlock.Concat(Bytes(240)).ToArray()), (0x200u, Bytes(256)) };
            if (onePage)
                sections = new[] { (0x000u, sections.SelectMany(s => s.Item2).ToArray()) };
            var pfi = PfiWriter.Pfi(3, target, sections, new byte[] { 0x28, 0x1D, 0x3F, 0x47 }, 0x21, sw, date, (0, 0x2FF), 0, 0xFFFF);
            return PfiWriter.Save(new[] { pfi }.Concat(extraRecords).ToArray());
        }

        /// <summary>
        /// Polls until the condition holds; false when the time runs out.
        /// </summary>
        public static async Task<bool> Until(Func<bool> condition, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                await Task.Delay(50);
            }
            return true;
        }

        public void Dispose()
        {
            IoC.Get<SerialCommunication>().Close().Wait();
            Device.Dispose();
            Cable.Dispose();
        }
    }
}
