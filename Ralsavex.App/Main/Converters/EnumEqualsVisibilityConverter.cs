/*
 * Maps a bound value to Visible or Collapsed by comparing its text with the converter parameter,
 * so one converter can show only the panel that matches the selected tab.
 */
using System.Windows;
using System.Windows.Data;

namespace Ralsavex.App.Main.Converters;

/// <summary>Visible when the bound value stringifies to the converter parameter — a one-line <c>x:Static</c> tab switch.</summary>
public sealed class EnumEqualsVisibilityConverter : IValueConverter
{
    /// <summary>
    /// A null value or a non-string parameter collapses. The match ignores case, so an enum value
    /// Settings with parameter "settings" is Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is not null && parameter is string wanted
            && string.Equals(value.ToString(), wanted, StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
