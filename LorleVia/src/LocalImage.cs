/*
 * Turns a bound Pair into a BitmapImage for image bindings. Its First member is read as a local
 * file path and loaded through ImageHelper, and the conversion runs in one direction only.
 */
using System.Windows.Media.Imaging;
using System;
using System.Windows.Data;
using System.Windows.Markup;
using System.Globalization;

using System.Web.UI;
using VD.Core.Common;
using NLog;
namespace LorleVia
{
    [ValueConversion(typeof(Pair), typeof(BitmapImage))]
    public class LocalImage : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            // The value must be a Pair; if First is not a string, a null path is passed on.
            string path = ((Pair)value).First as string;
            return ImageHelper.GetLocalImage(path, 150, 60);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            // A new converter is returned, so XAML can use this class inline as a binding's
            // converter without declaring a resource.
            return new LocalImage();
        }
    }
}
