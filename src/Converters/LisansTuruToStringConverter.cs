/*
 * A one-way converter that maps the two LisansTuru values to "Süreli" and "Süresiz", the exact
 * texts LicenseTypeBadge matches on. Other values use ToString, and null becomes an empty string.
 */
using System.Globalization;
using System.Windows.Data;

namespace SOLRETOR.SLC.Client.UI.Converters
{
    public class LisansTuruToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value switch
            {
                SOLRETOR.SLC.Client.Shared.Protos.LisansTuru.Sureli  => "Süreli",
                SOLRETOR.SLC.Client.Shared.Protos.LisansTuru.Suresiz => "Süresiz",
                _ => value?.ToString() ?? ""
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
