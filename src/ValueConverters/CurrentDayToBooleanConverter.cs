using System.Globalization;
using EnergyPrices.Models;

namespace EnergyPrices.ValueConverters;

/// <summary>
/// True while today is shown, false while tomorrow is shown.
/// </summary>
public class CurrentDayToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not PageData.e_current.tomorrow;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
