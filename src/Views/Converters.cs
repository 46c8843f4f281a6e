using System.Windows.Data;

namespace BBTT.Views;

/// <summary>Compares the bound nav id with the converter parameter; writes the parameter back when checked.</summary>
public sealed class NavConverter : IValueConverter
{
    /// <summary>
    /// True only when both sides are strings with equal text; a null or non-string value on either
    /// side gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Equals(value as string, parameter as string);
    /// <summary>
    /// Unchecking writes nothing back, so the nav id changes only when another option becomes
    /// checked.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true ? parameter : Binding.DoNothing;
}

/// <summary>Pass-through converter.</summary>
public sealed class IdentityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
}

/// <summary>Shows a time stored in UTC in local time.</summary>
public sealed class LocalTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is DateTime t ? t.ToLocalTime() : value;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
