using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Dallavel.App.ViewModels;

/// <summary>True when the bound int equals the converter parameter read as an int.</summary>
public sealed class IntEqualsConverter : IValueConverter
{
    public static readonly IntEqualsConverter Instance = new();

    /// <summary>
    /// A null or non-numeric parameter, or a value that is not an int, gives false rather than an
    /// error.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int actual && int.TryParse(parameter?.ToString(), out var expected) && actual == expected;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
