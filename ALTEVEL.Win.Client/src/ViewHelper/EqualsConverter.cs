using System.Globalization;
using System.Windows.Data;

namespace ALTEVEL.Win.Client.ViewHelper
{
    /// <summary>
    /// True when the bound value, written as text, equals the converter parameter. The views use it
    /// to check the radio button of the current VPN type.
    /// </summary>
    public class EqualsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() == parameter?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
