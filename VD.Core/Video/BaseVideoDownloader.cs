using NLog;

namespace VD.Core.Video
{
    /// <summary>
    /// Reads a site's video: its title, and the address of its stream.
    /// </summary>
    public abstract class BaseVideoDownloader
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The extension (with its dot) of the files that the site serves.
        /// </summary>
        public virtual string DefaultVideoExtension
        {
            get { return ".flv"; }
        }

        public abstract string GetVideoTitle(string url);

        /// <summary>
        /// The address of the video's stream nearest to the quality (0 low, 1 medium, 2 high).
        /// </summary>
        public abstract ResourceLocation GetVideoStream(string url, int quality);

        protected static string GetPage(string url)
        {
            return ProtocolProviderFactory.GetProvider(url).GetData(new ResourceLocation(url));
        }
    }
}
