/*
 * Returns the smaller of a fixed height, given as the converter parameter, and the bound available
 * height.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ChestnyZnakCli;

public sealed class ControlMinimumHeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Parsed with the invariant culture, so "40.5" works in any locale; a missing or
        // non-numeric parameter throws.
        var controlHeight = double.Parse(parameter.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        // A non-double, NaN or infinite value falls back to the parameter, and negative values
        // clamp to 0. With parameter 40: value 25 gives 25, NaN gives 40, -5 gives 0.
        var availableHeight = value is double height && double.IsFinite(height)
            ? Math.Max(0, height)
            : controlHeight;
        return Math.Min(controlHeight, availableHeight);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
