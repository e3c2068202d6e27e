using System;
using NLog;

namespace VD.Core.Video.Impl
{
    /// <summary>
    /// Gives the watch page of a YouTube video from any of its addresses that name it by
    /// "v=" or "video_id=".
    /// </summary>
    public class YouTubeURLNormalizer : IURLNormalizer
    {
        public const string WatchPageFormat = "http://www.youtube.com/watch?v={0}";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public ResourceLocation NormalizeURL(ResourceLocation location)
        {
            logger.Trace(string.Format("NormalizeURL url={0}", location.URL));
            string id = GetVideoId(location.URL);
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("The address names no YouTube video", "location");
            return new ResourceLocation(string.Format(WatchPageFormat, id));
        }

        /// <summary>
        /// The video's identity in the address's query, or null.
        /// </summary>
        public static string GetVideoId(string url)
        {
            logger.Trace("GetVideoId");
            string query = TextUtil.JustAfter(url, "?", "#");
            if (query == null)
                return null;
            foreach (string pair in query.Split('&'))
            {
                if (pair.StartsWith("v=") || pair.StartsWith("video_id="))
                    return TextUtil.JustAfter(pair, "=", "&");
            }
            return null;
        }
    }
}
