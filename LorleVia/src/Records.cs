/*
 * Holds FavoriteRecord, a DirectoryRecord subtype that adds no members of its own. It also holds a
 * one-way converter that picks a 24x24 site icon for a MovieInfo from its link URL, loaded through
 * ImageHelper.GetLocalImage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using VD.Core;
using VD.Core.ErrorManagement;
using System.Windows.Markup;
using VD.Core.Common;
using NLog;
using System.Globalization;

namespace LorleVia
{
    class FavoriteRecord : DirectoryRecord
    {
    }

    #region MovieInfoIconConverter

    [ValueConversion(typeof(MovieInfo), typeof(RenderTargetBitmap))]
    class MovieInfoIconConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("Convert");
            // A null or non-MovieInfo value gives null, so the bound image stays empty.
            if (value == null || !(value is MovieInfo))
                return null;

            MovieInfo info = (MovieInfo)value;
            string path;
            if (!String.IsNullOrEmpty(info.LinkUrl))
            {
                // The URL is lowercased before ImageHelper.MapProtocolToIcon is called, and its
                // result is used as the png file name.
                path = String.Format("/img/sites/24x24/{0}.png", ImageHelper.MapProtocolToIcon(info.LinkUrl.ToLower()));
            }
            else
            {
                // A null or empty LinkUrl falls back to the youtube icon.
                path = "/img/sites/24x24/youtube.png";
            }
            return ImageHelper.GetLocalImage(path, 24, 24);
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new System.NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new MovieInfoIconConverter();
        }

    }
    #endregion
}
