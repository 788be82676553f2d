/*
 * Turns display entries such as "COM3: Device" back into plain port names, and orders port names
 * by their COM number.
 */
using System;

namespace Belretix.Serial.Helpers
{
    public static class PortNamesHelper
    {
        public static string GetPortDefaultName(string fullName)
        {
            // Everything from the first ':' onward is cut off; a name without a colon is returned
            // unchanged.
            int offset = fullName.IndexOf(":");
            if (offset < 0) return fullName;
            else return fullName.Remove(offset);
        }

        public static int Comparer(string current, string next)
        {
            var currentNum = GetPortDefaultName(current).Replace("COM", "");
            var nextNum = GetPortDefaultName(next).Replace("COM", "");
            int currentResult;
            int nextResult;
            // A number that does not parse stays 0, so "COM10" follows "COM9" and names without a
            // COM number sort before COM1.
            int.TryParse(currentNum, out currentResult);
            int.TryParse(nextNum, out nextResult);
            if (currentResult < nextResult) return -1;
            else if (currentResult > nextResult) return 1;
            else return 0;
        }
    }

}
