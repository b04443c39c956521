/*
 * Chooses the TextBox mask character: a bullet when the bound value is true, otherwise '\0', which
 * leaves the text visible. The conversion is one-way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace NorvaNo.Walkthrough.ViewModels;

// Maps the step's boolean "secret" flag to the TextBox PasswordChar.
public sealed class SecretCharConverter : IValueConverter
{
  /// <summary>
  /// A shared instance for XAML bindings, since the converter holds no state.
  /// </summary>
  public static readonly SecretCharConverter Instance = new();

  public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
  {
    // Null or non-bool input gives '\0'.
    return value is bool isSecret && isSecret ? '•' : '\0';
  }

  public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
    throw new NotSupportedException();
}
