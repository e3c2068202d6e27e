namespace LorleVia
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Controls;

    /// <summary>
    /// Class WidthConverter
    /// </summary>
    public class WidthConverter : IValueConverter
    {
        /// <summary>
        /// Converts the width of listview.
        /// </summary>
        /// <param name="value">The value which is the element are already sized</param>
        /// <param name="type">The type</param>
        /// <param name="parameter">The parameter</param>
        /// <param name="culture">The culture</param>
        /// <returns>the value, converted to width</returns>
        public object Convert(object value, Type type, object parameter, CultureInfo culture)
        {
            // A null ListView yields null. A non-ListView value, or a view that is not a GridView,
            // fails with a null reference below.
            if (value == null)
            {
                return null;
            }

            ListView lv = value as ListView;
            GridView gv = lv.View as GridView;

            int defaultWidth = 0;
            // A parameter that does not parse as an int is treated as a percentage, such as
            // "0.5%"; an integer parameter is the minimum width for the last column.
            bool isPercentageWidth = (parameter != null) && (!int.TryParse(parameter.ToString(), out defaultWidth));

            if (isPercentageWidth)
            {
                string percentWidth = parameter.ToString();
                // The number is parsed without its last character and used directly as a factor:
                // "0.5%" on a 400-wide list gives 200, while "50%" would give 20000. The parameter
                // is XAML text, so it is read with the invariant culture whatever the user's one.
                double percentage = double.Parse(percentWidth.Substring(0, percentWidth.Length - 1), CultureInfo.InvariantCulture);
                return lv.ActualWidth * percentage;
            }
            else
            {
                double actualWidth = 0;
                // Sums every column except the last, so the last column can take the remaining
                // space.
                for (int i = 0; i < gv.Columns.Count - 1; i++)
                {
                    actualWidth += gv.Columns[i].ActualWidth;
                }

                double lastColumnWidth = lv.ActualWidth - actualWidth;

                if (lastColumnWidth > defaultWidth)   //widthincrease
                {
                    // Subtracts 3 per column as a margin, for example 4 columns on a 500-wide list
                    // with 300 used gives 200 - 12 = 188.
                    return lastColumnWidth - 3 * gv.Columns.Count;
                }
                else
                {
                    return defaultWidth;
                }
            }
        }

        /// <summary>
        /// Converts the back.
        /// </summary>
        /// <param name="o">The value</param>
        /// <param name="type">The type</param>
        /// <param name="parameter">The parameter</param>
        /// <param name="culture">The culture</param>
        /// <returns>Nothing</returns>
        public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
