/*
 * Two WPF value converters that can also be written directly in XAML as markup extensions, because
 * ProvideValue returns a new instance of the converter. IconConverter turns a protocol name string
 * into a 16x16 site icon image through ImageHelper. RndTextConverter ignores its input and returns
 * a fixed test string. Both convert one way only, since ConvertBack throws
 * NotImplementedException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VD.Core.Common;

using System.Windows.Markup;
using NLog;

namespace LorleVia
{
    [ValueConversion(typeof(string), typeof(System.Windows.Media.Imaging.RenderTargetBitmap))]
    public class IconConverter:MarkupExtension,IValueConverter
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value == null ? string.Empty : value.ToString()));
            // ImageHelper.MapProtocolToIcon maps the string to an icon name, which is placed into
            // the image path. For example, a protocol mapped to "x" loads /img/sites/16x16/x.png
            // at 16 by 16 pixels. A value that is not a string reaches the mapper as null.
            return ImageHelper.GetLocalImage(string.Format("/img/sites/16x16/{0}.png", ImageHelper.MapProtocolToIcon(value as string)),16,16);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new System.NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new IconConverter();
        }
    }

    [ValueConversion(typeof(long), typeof(string))]
    class RndTextConverter : MarkupExtension, IValueConverter
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value == null ? string.Empty : value.ToString()));
            // The bound value is only logged, and the result is the same text whatever the input.
            return "!!!TEST!!!";
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new System.NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new RndTextConverter();
        }
    }

    
}
