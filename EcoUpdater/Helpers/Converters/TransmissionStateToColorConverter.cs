/*
 * WPF binding converter that maps a transmission state to a brush. Red means Tsw is set and green
 * means it is not. Full opacity means Ras is set and a quarter opacity means it is not. Any other
 * value gives gray, and converting back throws.
 */
using EcoUpdater.Common.Enums;

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EcoUpdater.Helpers.Converters
{
    /// <summary>
    /// Konwerter wartości stanie do koloru.
    /// </summary>
    public class TransmissionStateToColorConverter : IValueConverter
    {
        ///<inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is matched through its text, so an enum member, its name or its number all
            // parse. If parsing fails, status holds the enum's zero value.
            Enum.TryParse(value.ToString(), out TransmissionStatesEnum status);
            switch (status)
            {
                case TransmissionStatesEnum.TswSet_RasSet:       return new SolidColorBrush(Colors.Red);
                case TransmissionStatesEnum.TswSet_RasNotSet:    return new SolidColorBrush(Colors.Red) { Opacity = 0.25 };
                case TransmissionStatesEnum.TswNotSet_RasSet:    return new SolidColorBrush(Colors.Green);
                case TransmissionStatesEnum.TswNotSet_RasNotSet: return new SolidColorBrush(Colors.Green) { Opacity = 0.25 };
                default: return new SolidColorBrush(Colors.Gray);
            }
           
        }
        ///<inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
