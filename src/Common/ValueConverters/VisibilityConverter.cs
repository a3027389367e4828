using System;
using System.Windows;
using System.Windows.Data;

namespace Common.ValueConverters
{
    /// <summary>
    /// Maps a bool to Visibility for XAML bindings; any non-empty converter parameter inverts the
    /// mapping.
    /// </summary>
    public class VisibilityConverter : IValueConverter
    {
        /// <summary>
        ///     Converts a bool to a visibility value, if the parameter is passed then the logic is reversed
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A boxed bool matches bool?, so plain bool properties are accepted; null or any other
            // type throws.
            if (value is bool?)
            {
                // The parameter must be a string or null; other parameter types make this cast
                // throw.
                if (String.IsNullOrEmpty((string)parameter))
                {
                    return (value as bool?).Value ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    return (value as bool?).Value ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// This method is not used for this implementation of the IValueConverter
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
