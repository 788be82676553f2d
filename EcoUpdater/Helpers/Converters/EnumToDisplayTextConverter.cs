using EcoUpdater.Helpers.Extensions;

using System;
using System.Globalization;
using System.Windows.Data;

namespace EcoUpdater.Helpers.Converters
{
    /// <summary>
    /// Shows an enum value by its translated Display name (see DisplayTextExtension).
    /// </summary>
    public class EnumToDisplayTextConverter : IValueConverter
    {
        ///<inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as Enum).DisplayText();
        }

        ///<inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way binding only; converting back throws.
            throw new NotImplementedException();
        }
    }
}
