using System;
using System.Globalization;
using System.Windows.Controls;

namespace LorleVia
{
    /// <summary>
    /// A time of day, typed as HH:mm.
    /// </summary>
    public class TimePicker : TextBox
    {
        private const string FORMAT = "HH:mm";
        private DateTime value;

        /// <summary>
        /// The time typed; text that is no time keeps the last value.
        /// </summary>
        public DateTime Value
        {
            get
            {
                DateTime typed;
                if (DateTime.TryParseExact(Text, FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out typed))
                    value = value.Date + typed.TimeOfDay;
                return value;
            }
            set
            {
                this.value = value;
                Text = value.ToString(FORMAT, CultureInfo.InvariantCulture);
            }
        }
    }
}
