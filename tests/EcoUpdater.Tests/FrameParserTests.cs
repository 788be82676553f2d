using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.GazModem;
using Belretix.TransmissionProtocols.Helpers;
using Belretix.TransmissionProtocols.Helpers.Enums;
using Xunit;

namespace EcoUpdater.Tests
{
    public class FrameParserTests
    {
        private static List<byte> EcoFrameBytes()
        {
            return EcoFrameBuilder.Build(new EcoMax200(), new byte[] { 1, 2, 3 }, RequestCodeEnum.GetHwSwVersion, DeviceStateEnum.NormalModeSingle).ToBytes();
        }

        [Fact]
        public void EcoFrameBehindGarbageIsFound()
        {
            var built = EcoFrameBytes();
            var buffer = new List<byte> { 0x00, 0x55, 0xAA };
            buffer.AddRange(built);

            // The garbage is skipped first, then the frame is parsed.
            Assert.Equal(3, FrameParser.TryParse(buffer, out IFrame frame));
            Assert.Null(frame);
            buffer.RemoveRange(0, 3);
            Assert.Equal(built.Count, FrameParser.TryParse(buffer, out frame));
            Assert.Equal(built, frame.ToBytes());
        }

        [Fact]
        public void EcoFrameWithWrongCrcYieldsNoFrame()
        {
            var buffer = EcoFrameBytes();
            buffer[8] ^= 0x01;

            // The bad frame is dropped whole.
            Assert.Equal(buffer.Count, FrameParser.TryParse(buffer, out IFrame frame));
            Assert.Null(frame);
        }

        [Fact]
        public void HalfReceivedFrameWaits()
        {
            var built = EcoFrameBytes();
            foreach (var received in new[] { 5, built.Count - 2 })
            {
                Assert.True(FrameParser.TryParse(built.Take(received).ToList(), out IFrame frame) <= 0);
                Assert.Null(frame);
            }

            // A GazModem frame's function byte is a start byte value too; part of one still waits.
            var gazModem = GazModemFrameBuilder.Build(new EcoMax200(), new byte[8], RequestCodeEnum.GetHwSwVersion, DeviceStateEnum.NormalModeSingle).ToBytes();
            Assert.Equal(-1, GazModemFrame.TryParse(gazModem.Take(12).ToList(), out IFrame partial));
            Assert.Null(partial);
        }

        [Fact]
        public void GazModemReplyIsParsedIntoIdAndData()
        {
            // start, length, source, destination, function, subfunction (4), data: network (2),
            // reserved, DevID (2), payload; CRC-16/XMODEM of the bytes after start (big-endian), end.
            var head = new byte[] { 0x68, 0x10, 0x00, 0x01, 0x00, 0x55, 0x00, 0x68, 0xC0, 0x00, 0x00, 0x00 };
            var network = new byte[] { 0xFF, 0xFF, 0x00, 0xA6, 0x01, 0x11, 0x22, 0x6B, 0x13, 0x16 };
            var local = new byte[] { 0x01, 0x00, 0x00, 0xA6, 0x01, 0x11, 0x22, 0x22, 0xBC, 0x16 };

            // In the broadcast network the DevID is two bytes, else one; the id is DevID + 1.
            foreach (var (tail, id) in new[] { (network, 0x01A7), (local, 0xA7) })
            {
                Assert.Equal(22, FrameParser.TryParse(head.Concat(tail).ToList(), out IFrame frame));
                var gazModemFrame = Assert.IsType<GazModemFrame>(frame);
                Assert.Equal(id, gazModemFrame.Id);
                Assert.Equal(tail.Take(7), gazModemFrame.Data);
            }
        }

        [Fact]
        public void EcoFrameBuilderSplitsHighIdsAndWritesLengthAndCrc()
        {
            var device = new DefaultEcoDevice { DevIDFromHexCrypt = 0x1234, AddressFromHexCrypt = 0x45 };
            var frame = EcoFrameBuilder.Build(device, new byte[] { 1, 2, 3 }, RequestCodeEnum.GetHwSwVersion, DeviceStateEnum.BootModeSingle);

            Assert.Equal(0x34, frame.Id);
            Assert.Equal(new byte[] { 0x12 }, frame.ProtocolVersion);
            // length 13, destination, source, id, protocol version, function, data, XOR of all before, end
            Assert.Equal(new byte[] { 0x68, 0x0D, 0x00, 0x45, 0xFF, 0x34, 0x12, 0x40, 1, 2, 3, 0xB9, 0x16 }, frame.ToBytes());
        }
    }
}
