/*
 * WPF value converters that also act as markup extensions, so XAML can create them inline without
 * declaring a resource. SingleLineConverter flattens multi-line text into one line. LogEventIcon
 * turns a log item type into a 16x16 icon loaded through ImageHelper.GetLocalImage. Both convert
 * in one direction only, and their ConvertBack throws.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using VD.Core.Common;
using NLog;
using System.Globalization;

namespace LorleVia
{
    #region SingleLineConverter 

    [ValueConversion(typeof(string), typeof(string))]
    class SingleLineConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value passes through as null rather than as an empty string.
            if (value == null)
                return null;
            // Windows, Unix and old Mac line breaks become one space each, so "a\r\nb" becomes
            // "a b". A non-string value throws InvalidCastException.
            return ((string)value).Replace("\r\n", " ").Replace('\n',' ').Replace('\r', ' ');
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // Conversion is one-way, so a two-way binding that writes back through this converter
            // throws here.
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Returns a new instance on each call, so each XAML use gets its own converter.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new SingleLineConverter();
        }
    }
    #endregion //SingleLineConverter

    #region EventTypeConverter

    [ValueConversion(typeof(VD.Core.ErrorManagement.LogItemType), typeof(RenderTargetBitmap))]
    public class LogEventIcon : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            // The value is unboxed straight to LogItemType, so a boxed LogItemType is required.
            // Error gives "/img/gui/icons/16x16/error.png".
            return ImageHelper.GetLocalImage(string.Format("/img/gui/icons/16x16/{0}.png", MapTypeToFileName((VD.Core.ErrorManagement.LogItemType)value)), 16, 16);
        }

        private string MapTypeToFileName(VD.Core.ErrorManagement.LogItemType type)
        {
            // Every value other than Error, including Information, maps to the "information" icon.
            switch (type)
            {
                case VD.Core.ErrorManagement.LogItemType.Error:
                    return "error";
                case VD.Core.ErrorManagement.LogItemType.Information:
                    return "information";
                default:
                    return "information";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new System.NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new LogEventIcon();
        }
    }
    #endregion //EventTypeConverter
}
