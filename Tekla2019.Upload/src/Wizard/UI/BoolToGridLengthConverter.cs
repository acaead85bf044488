/*
 * Turns a Visibility value into a grid row or column size taken from the converter parameter.
 * Anything other than Visible collapses the size to zero, and only one-way binding is supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Tekla2019.Upload.Wizard.UI
{
    public class BoolToGridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a Visibility, a value that is not Visible, or a parameter that
            // is not a string gives a size of 0.
            if (!(value is Visibility) || (Visibility)value != Visibility.Visible || !(parameter is string))
            {
                return new GridLength(0);
            }

            string str = parameter as string;
            if (str != null)
            {
                switch (str)
                {
                    case "Auto":
                        return new GridLength(0, GridUnitType.Auto);
                    case "*":
                        return new GridLength(1, GridUnitType.Star);
                    default:
                        // "2*" becomes a star weight of 2 and "150" becomes 150 pixels.
                        // double.Parse uses the current culture and throws on any other text.
                        if (str.EndsWith("*"))
                        {
                            return new GridLength(double.Parse(str.Substring(0, str.Length - 1)), GridUnitType.Star);
                        }
                        break;
                }
                return new GridLength(double.Parse(str));
            }
            else
            {
                return "Auto";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Back-conversion is unsupported and throws.
            throw new NotSupportedException();
        }
    }
}
