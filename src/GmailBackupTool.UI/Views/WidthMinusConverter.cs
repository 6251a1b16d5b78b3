/*
 * Subtracts a numeric binding parameter from a bound width for one-way bindings, never returning
 * less than zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GmailBackupTool.UI.Views
{
    public class WidthMinusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double width = value is double d ? d : 0.0;
            double subtract = 0;

            // A non-numeric parameter leaves subtract at 0; for example, width 300 with "20" gives
            // 280.
            if (parameter != null)
                double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out subtract);

            // safe guard negative
            return Math.Max(0, width - subtract);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
