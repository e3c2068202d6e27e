using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NLog;

namespace VD.Core.Common
{
    /// <summary>
    /// Images of the program's resources.
    /// </summary>
    public static class ImageHelper
    {
        private const string PACK_PREFIX = "pack://application:,,,";
        private const string COMPONENT_PREFIX = "/TelmeLin;component";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The image at a pack path of the program, at that size; null when it can't be read.
        /// </summary>
        public static ImageSource GetLocalImage(string path, int width, int height)
        {
            logger.Trace(string.Format("GetLocalImage path={0}", path));
            if (string.IsNullOrEmpty(path))
                return null;
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(PACK_PREFIX + COMPONENT_PREFIX + path);
                image.DecodePixelWidth = width;
                image.DecodePixelHeight = height;
                image.EndInit();
                return image;
            }
            catch (Exception ex)
            {
                logger.DebugException("GetLocalImage", ex);
                return null;
            }
        }

        /// <summary>
        /// The name of the icon of the site that an address or a site name names.
        /// </summary>
        public static string MapProtocolToIcon(string text)
        {
            string site = (text ?? string.Empty).ToLowerInvariant();
            foreach (string name in new string[] { "youtube", "dailymotion", "google", "yahoo" })
            {
                if (site.Contains(name))
                    return name;
            }
            return "unknown";
        }
    }
}
