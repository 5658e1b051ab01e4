using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace ZalbeTra.Server.App;

/// <summary>bool → độ rộng cột: true = số điểm ảnh trong ConverterParameter ("80"), false = 0 (ẩn cột).</summary>
public sealed class BoolToColWidthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
            ? new GridLength(w) : new GridLength(0);
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Số phần tử → true khi bằng 0 (hiện trạng thái trống).</summary>
public sealed class CountToEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is int n && n == 0;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
