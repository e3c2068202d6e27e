using System;
using System.Collections.Generic;
using VD.Core.Video.Impl;

namespace VD.Core.Video
{
    /// <summary>
    /// The downloader type of a site.
    /// </summary>
    public class VideoDownloadHandler
    {
        public VideoDownloadHandler(Type type)
        {
            Type = type;
        }

        /// <summary>
        /// A BaseVideoDownloader with a constructor without parameters.
        /// </summary>
        public Type Type { get; private set; }
    }

    public static class VideoDownloadExtension
    {
        private static readonly Dictionary<string, Type> handlers = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "www.youtube.com", typeof(YouTubeVideoDownloader) },
            { "youtube.com", typeof(YouTubeVideoDownloader) },
            { "www.dailymotion.com", typeof(PageVideoDownloader) },
            { "video.google.com", typeof(PageVideoDownloader) },
            { "video.yahoo.com", typeof(PageVideoDownloader) }
        };

        /// <summary>
        /// The handler of the site at the address; null for an address that is not a video page of a
        /// known site (YouTube's watch?v=, the other sites' /video/ID).
        /// </summary>
        public static VideoDownloadHandler GetHandlerByURL(this string url)
        {
            Uri uri;
            Type type;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && handlers.TryGetValue(uri.Host, out type)
                && (type == typeof(YouTubeVideoDownloader) ? uri.AbsolutePath == "/watch" && !string.IsNullOrEmpty(YouTubeURLNormalizer.GetVideoId(url)) : uri.AbsolutePath.StartsWith("/video/")))
                return new VideoDownloadHandler(type);
            return null;
        }
    }
}
