using System;
using System.Windows.Data;
using System.Data;
using System.Globalization;

namespace KontrollZentrum.Fenster
{
    /// <summary>
    /// Binding converter that receives a whole DataRowView and shows its gueltig_bis column as
    /// day.month.year. A null or non-row value, or a column value that is not a DateTime such as
    /// DBNull, gives an empty string.
    /// </summary>
    public class DatumTextConverterLizenz : IValueConverter
    {
        public object Convert(object value,
            Type targetType, object parameter, CultureInfo culture)
        {
            DataRowView dr = value as DataRowView;

            if (dr == null)
                return "";

            object wert = dr.Row["gueltig_bis"];

            if (wert is DateTime)
                return ((DateTime)wert).ToString("dd.MM.yyyy");

            return "";
        }

        public object ConvertBack(object value,
            Type targetType, object parameter, CultureInfo culture)
        {
            // Back-conversion throws, so only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }
}
