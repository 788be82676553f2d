/*
 * Formats a byte list as two-digit uppercase hex with a space after each byte, e.g. bytes 0x0A,
 * 0xFF give "0A FF ".
 */
using System.Collections.Generic;

namespace Belretix.Serial.Helpers
{
    public static class DevelopHelpers
    {
        public static string ToHexString(this List<byte> data)
        {
            string msg = string.Empty;
            data.ForEach(el => msg += el.ToString("X2") + " ");
            return msg;
        }
    }
}
