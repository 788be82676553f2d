/*
 * Covers how PortNamesHelper orders port names and trims them to the bare port name.
 */
using Belretix.Serial.Helpers;
using Xunit;

namespace EcoUpdater.Tests
{
    public class PortNamesHelperTests
    {
        [Fact]
        public void PortNamesSortByNumber()
        {
            // An ordinal sort would put COM10 before COM2 and COM9, so this order shows the
            // comparer sorts by port number and ignores any trailing description.
            var names = new List<string> { "COM10", "COM9", "COM2: USB Serial", "COM1" };
            names.Sort(PortNamesHelper.Comparer);
            Assert.Equal(new[] { "COM1", "COM2: USB Serial", "COM9", "COM10" }, names);
        }

        [Fact]
        public void DefaultPortNameDropsTheDescription()
        {
            Assert.Equal("COM3", PortNamesHelper.GetPortDefaultName("COM3: USB Device"));
            // A name with no colon description passes through unchanged.
            Assert.Equal("/dev/ttyS0", PortNamesHelper.GetPortDefaultName("/dev/ttyS0"));
        }
    }
}
