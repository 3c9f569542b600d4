/*
 * Maps an enum value to true when its text equals the converter parameter, and maps true back to
 * the parameter parsed as the target enum type.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BatchAlignmentProfileTools.Core
{
    public sealed class EnumToBooleanConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is null || parameter is null)
                return false;

            return value.ToString() == parameter.ToString();
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // On false, a non-bool or a missing parameter, the source is left unchanged, so only a
            // checked option writes back.
            if (value is not bool b || !b || parameter is null)
                return Binding.DoNothing;

            return Enum.Parse(targetType, parameter.ToString()!);
        }
    }
}
