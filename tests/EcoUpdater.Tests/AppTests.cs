using System.Globalization;
using Belretix.Configuration.Enums;
using EcoUpdater.Helpers.Extensions;
using Xunit;

namespace EcoUpdater.Tests
{
    public class AppTests
    {
        [Fact]
        public void DisplayTextComesFromTheResourcesOfTheUiCulture()
        {
            var previous = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("pl-PL");
                Assert.Equal("Zbyt niskie napięcie zasilania (poniżej 10 V)", ErrosCode4PEnum.BatteryVoltageTooLow.DisplayText());
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("Supply voltage too low (below 10 V)", ErrosCode4PEnum.BatteryVoltageTooLow.DisplayText());
                // no Display attribute, no member
                Assert.Equal("ACK", ErrosCode4PEnum.ACK.DisplayText());
                Assert.Equal("14", ((ErrosCode4PEnum)14).DisplayText());
            }
            finally
            {
                CultureInfo.CurrentUICulture = previous;
            }
        }
    }
}
