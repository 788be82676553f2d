/*
 * Gives both frame types their fixed delimiters: every frame opens with 0x68 and closes with 0x16,
 * and the parsers scan raw buffers for these constants.
 */
namespace Belretix.TransmissionProtocols
{
    public class BaseFrame
    {
        public byte StartByte
        {
            get
            {
                return StartByteValue;
            }
        }

        public byte EndByte
        {
            get
            {
                return EndByteValue;
            }
        }

        public const byte StartByteValue = 0x68;

        public const byte EndByteValue = 0x16;
    }
}
