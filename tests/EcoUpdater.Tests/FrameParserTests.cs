using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.Helpers;
using Belretix.TransmissionProtocols.Helpers.Enums;
using Xunit;

namespace EcoUpdater.Tests
{
    public class FrameParserTests
    {
        [Fact]
        public void EcoFrameBehindGarbageIsFound()
        {
            var device = new EcoMax200();
            var built = EcoFrameBuilder.Build(device, new byte[] { 1, 2, 3 }, RequestCodeEnum.GetHwSwVersion, DeviceStateEnum.NormalModeSingle);
            var buffer = new List<byte> { 0x00, 0x55, 0xAA };
            buffer.AddRange(built.ToBytes());

            // The garbage is skipped first, then the frame is parsed.
            Assert.Equal(3, FrameParser.TryParse(buffer, out IFrame frame));
            Assert.Null(frame);
            buffer.RemoveRange(0, 3);
            Assert.Equal(built.ToBytes().Count, FrameParser.TryParse(buffer, out frame));
            Assert.Equal(built.ToBytes(), frame.ToBytes());
        }
    }
}
