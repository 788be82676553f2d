/*
 * Splits a receive buffer that may hold Eco or GazModem frames, both of which open with 0x68. The
 * result is an index into the buffer, or -1 to wait for more bytes. Bytes before the index are
 * either noise or a decoded frame, and frame is set only when a complete frame passed its
 * checksum. A candidate whose length field points at an end byte is treated as Eco; otherwise the
 * length is retried as GazModem with six bytes added.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.GazModem;
using Belretix.TransmissionProtocols.Helpers.Enums;

namespace Belretix.TransmissionProtocols.Helpers
{
    public static class FrameParser
    {
        public static int TryParse(List<byte> buffer, out IFrame frame)
        {
            var res = -1;
            frame = null;
            var startOfFrame = buffer.FindIndex(x => x == GazModemFrame.StartByteValue);

            int idx;
            // With no start byte at all, buffer.Count is returned because every byte is noise; a
            // start byte further in returns its index so the bytes before it can be dropped.
            if (startOfFrame == -1)
                idx = buffer.Count();
            else if (startOfFrame != 0)
                idx = startOfFrame;
            else
            {
                // Only a frame starting at index 0 is decoded, and fewer than 10 bytes gives -1.
                if (startOfFrame < 0 || startOfFrame + 10 > buffer.Count())
                    return res;

                var locLength = (ushort) buffer[startOfFrame + 2];
                locLength <<= 8;
                locLength |= buffer[startOfFrame + 1];
                var len = startOfFrame + locLength;

                // The length runs past the buffer. A later 0x68 is chosen only if it begins a
                // frame that is already whole and ends in 0x16; otherwise 0 is returned to keep
                // waiting.
                if (len > buffer.Count)
                {
                    var startFrom = (startOfFrame + 1) >= buffer.Count() ? startOfFrame : startOfFrame + 1;
                    var secondFrame = buffer.FindIndex(startFrom, x => x == GazModemFrame.StartByteValue);

                    var expectedEndByte = -1;

                    if (secondFrame != -1 && secondFrame + 2 < buffer.Count)
                    {
                        var secondLength = (ushort)buffer[secondFrame + 2];
                        secondLength <<= 8;
                        secondLength |= buffer[secondFrame + 1];
                        var secondLen = secondFrame + secondLength;
                        if (buffer.Count >= secondLen && buffer[secondLen - 1] == GazModemFrame.EndByteValue)
                        {
                            expectedEndByte = buffer[secondLen - 1];
                        }
                    }

                    if (secondFrame != -1 && expectedEndByte != -1)
                        idx = secondFrame;
                    else
                        idx = startOfFrame;
                    
                }
                else
                {
                    var locEOF = 0;

                    // A len of 0 or 1 points at or before the start byte, so locEOF stays 0 and
                    // the GazModem path is taken.
                    if (len - 1 > 0)
                        locEOF = buffer[len - 1];
                    else
                        Debug.WriteLine("Negative idx");

                    if (locEOF != GazModemFrame.EndByteValue)
                    {
                        // GazModem length fields count six bytes fewer than the frame, so a field
                        // of 13 means 19 bytes ending at index 18.
                        var fullFrame = len + 6 <= buffer.Count ? buffer.GetRange(startOfFrame, len + 6 - startOfFrame) : null;
                        var isGModemFrame = fullFrame != null && GazModemCrcHelper.CheckCrc(fullFrame);
                        // GazModemFrame.FromBytes returns null below 20 bytes, so frames of 12 to
                        // 19 bytes give a positive index while frame stays null.
                        if (isGModemFrame && fullFrame.Count() > 11)
                        {
                            res = len + 6;
                            frame = GazModemFrame.FromBytes(fullFrame);
                            idx = res;
                        }
                        else
                        {
                            var startFrom = (startOfFrame + 1) >= buffer.Count() ? startOfFrame : startOfFrame + 1;
                            var secondFrame = buffer.FindIndex(startFrom, x => x == GazModemFrame.StartByteValue);

                            // res is still -1 at this point, so when no later start byte exists
                            // the caller waits.
                            if (secondFrame != -1)
                                idx = secondFrame;
                            else
                                idx = res;
                        }
                    }
                    else
                    {
                        var data = buffer.GetRange(startOfFrame, len - startOfFrame);
                        var isEcoFrame = EcoCrcHelper.CheckCrc(data);
                        // A failed checksum still returns len, so the bad frame's bytes are passed
                        // over rather than waited on.
                        if (isEcoFrame && data.Count >= 10)
                        {
                            res = len;
                            frame = EcoFrame.FromBytes(data);
                            idx = res;
                        }
                        else
                            idx = len;
                    }
                }
            }

            return idx;
        }
    }
}
