using System.Globalization;

namespace EnergyPrices.ValueConverters;

/// <summary>
/// Shows a card's price as euro text, as the chart's tooltip does.
/// </summary>
public class DoubleToEuroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is double price ? $"€{price:0.000}" : string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
