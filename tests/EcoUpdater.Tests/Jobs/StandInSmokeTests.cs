using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Logger;
using Belretix.Logger.Enums;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.Helpers.Enums;
using Caliburn.Micro;
using DeviceStandIn;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    /// <summary>
    /// The project's own SerialCommunication on end A reaches the stand-in on end B, and the reply
    /// comes back through FrameParser into DefaultDevice.ReadDeviceInformation.
    /// </summary>
    public class StandInSmokeTests
    {
        [Fact]
        public async Task PlainDeviceReportsItsVersionOverTheCable()
        {
            using var cable = new VirtualCable();
            using var standIn = new StandInDevice(cable.EndB, StandInKind.Plain);
            standIn.Start();
            var aggregator = new EventAggregator();
            var frames = new FrameLog();
            aggregator.Subscribe(frames);
            var serial = new SerialCommunication(aggregator, new NoLogger());
            var device = new DefaultEcoDevice { DevIDFromHexCrypt = 0x20, AddressFromHexCrypt = 0x30 };

            Assert.True(await serial.Open(cable.EndA));
            var request = EcoFrameBuilder.Build(device, null, RequestCodeEnum.GetHwSwVersion, DeviceStateEnum.NormalModeSingle);
            Assert.True(await serial.SyncWrite(request, 2, 500));
            await serial.Close();

            var reply = Assert.Single(frames.Frames, f => f.Function == (byte)ResponseCodeEnum.GetHwSwVersion);
            Assert.Equal(device.GetId(DeviceStateEnum.NormalModeSingle), reply.Id);
            device.ReadDeviceInformation(reply.Data.ToList());
            Assert.Equal(standIn.Unit.SwVersion, device.FirmwareInfo.SW_Version);
            Assert.Equal((ushort)0x20, device.FirmwareInfo.DevID);
            Assert.Equal((byte)0x30, device.FirmwareInfo.DevAddress);
        }

        private class FrameLog : IHandle<IFrame>
        {
            public List<IFrame> Frames { get; } = new List<IFrame>();

            public void Handle(IFrame message)
            {
                lock (Frames)
                    Frames.Add(message);
            }
        }

        private class NoLogger : ILogger
        {
            public void Error(Exception exception) { }
            public void Warn(string message, params object[] args) { }
            public void Warn(Exception exception) { }
            public void Info(string message, params object[] args) { }
            public void DisplayMessage(string message) { }
            public void DisplayMessage(string message, InfoTypeEnum type) { }
        }
    }
}
