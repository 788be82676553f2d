/*
 * Opens SerialCommunication on one end of a VirtualCable and writes raw bytes into the other end
 * from a SerialPort. Three frames built by EcoFrameBuilder arrive in one write. Each must be
 * published to IHandle<IFrame> subscribers, yet a later SyncWrite must not take any of them as its
 * reply.
 */
using System.IO.Ports;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Logger;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.Helpers.Enums;
using Caliburn.Micro;
using EcoUpdater.Tests.Jobs;
using Xunit;

namespace EcoUpdater.Tests
{
    public class SerialCommunicationTests
    {
        [Fact]
        public async Task EveryWholeFrameOfOneReadIsPublishedButAnswersNoOtherRequest()
        {
            using var cable = new VirtualCable();
            var aggregator = new EventAggregator();
            var frames = new Frames();
            aggregator.Subscribe(frames);
            var serial = new SerialCommunication(aggregator, new Logger(null, aggregator));
            Assert.True(await serial.Open(cable.EndA));

            var device = new EcoMax200();
            var bytes = new List<byte>();
            // The frames are appended back to back into one buffer and sent in a single write, so
            // the receiver has to find every frame boundary in it.
            foreach (var code in new[] { RequestCodeEnum.GetHwSwVersion, RequestCodeEnum.EnterLoaderMode, RequestCodeEnum.VerifyFirmware })
                bytes.AddRange(EcoFrameBuilder.Build(device, new byte[] { 1, 2 }, code, DeviceStateEnum.NormalModeSingle).ToBytes());
            using (var other = new SerialPort(cable.EndB))
            {
                other.Open();
                other.Write(bytes.ToArray(), 0, bytes.Count);
                // Waiting for exactly three proves that no frame is lost or merged when they share
                // one buffer.
                Assert.True(await JobRig.Until(() => frames.Count == 3, 5));
                // Those frames are stored, but none answers this request, which gets no reply.
                Assert.False(await serial.SyncWrite(EcoFrameBuilder.Build(device, null, RequestCodeEnum.GetHwSwVersion, DeviceStateEnum.NormalModeSingle), 2, 100));
            }
            // Closing at the end releases the cable end for the next test.
            await serial.Close();
        }

        private class Frames : IHandle<IFrame>
        {
            /// <summary>
            /// Count is updated with Interlocked because Handle may run on a thread other than the
            /// one polling it in Until.
            /// </summary>
            public int Count;

            public void Handle(IFrame message) => Interlocked.Increment(ref Count);
        }
    }
}
