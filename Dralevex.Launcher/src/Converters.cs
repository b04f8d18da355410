using System.Globalization;
using System.Windows.Data;

namespace Dralevex.Launcher;

/// <summary>A news item's kind as the label over its article: "patch" → "PATCH NOTES".</summary>
public sealed class NewsKindLabel : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "patch" => "PATCH NOTES",
        string kind when kind.Length > 0 => kind.Replace('_', ' ').ToUpperInvariant(),
        _ => "NEWS",
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A news item's date, in the reader's time zone and language.</summary>
public sealed class NewsDate : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTimeOffset d ? d.ToLocalTime().ToString("d MMMM yyyy", culture) : "";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
