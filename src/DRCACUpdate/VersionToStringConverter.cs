/*
 * Formats a Version for display as "Version major.minor.build.revision" and returns an empty
 * string for null or non-Version input; ConvertBack returns UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DRCACUpdate
{
    public class VersionToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Version v = value as Version;
            if(v != null)
            {         
                return "Version " + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString() + "." + v.Revision.ToString();
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.DependencyProperty.UnsetValue;
        }

    }
}
