/*
 * A one-way WPF converter that turns a bool into one of two vector path strings: true gives the
 * folder path and false gives the file path.
 */
using System.Globalization;
using System.Windows.Data;

namespace SOLRETOR.SLC.Client.UI.Converters
{
    /// <summary>
    /// Dosya/klasör türüne göre vektör path döndürür.
    /// bool => Klasör (true) / Dosya (false)
    /// </summary>
    public class FileIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isDir)
            {
                return isDir
                    ? "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0,0,0,4,20H20A2,2 0,0,0,22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"
                    : "M14,2H6A2,2 0,0,0,4,4V20A2,2 0,0,0,6,22H20A2,2 0,0,0,22,20V8L14,2M20,20H6V4H13V9H20V20Z";
            }
            // Values that are not bool, null included, are returned unchanged to the binding.
            return value;
        }

        /// <summary>
        /// Conversion back is not supported, so bindings using this converter must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
