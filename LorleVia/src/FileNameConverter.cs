using System;
using System.Windows.Data;
using System.Windows.Markup;
using System.IO;
using System.Globalization;
using System.Windows;
using NLog;

namespace LorleVia
{
    /// <summary>
    /// Converti le chemin d'un fichier en le Nom du fichier 
    /// </summary>
    [ValueConversion(typeof(String), typeof(String))]
    public class FileNameConverter : MarkupExtension, IValueConverter
    {
        #region members
        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region  IValueConverter Members
        /// <summary>
        /// Convertion simple
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(String.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            // A null value shows as an empty string.
            if (value == null)
                return string.Empty;
            // For example, "C:\videos\clip.flv" gives "clip", and "a.b.mp4" gives "a.b"; only the
            // last extension is removed.
            return Path.GetFileNameWithoutExtension(value.ToString());
        }

        /// <summary>
        /// Convertion arrière
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // One-way only; a two-way binding that writes back would throw here.
            throw new System.NotImplementedException();
        }
        #endregion

        #region Converter access
        /// <summary>
        /// Getter
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <returns></returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            // Each use in XAML gets its own instance, and the converter holds no state.
            return new FileNameConverter();
        }
        #endregion
    }
}
