namespace VD.Core
{
    /// <summary>
    /// A video, or a group of videos such as a playlist, found by a search.
    /// </summary>
    public class MovieInfo
    {
        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The video's page.
        /// </summary>
        public string LinkUrl { get; set; }

        public string EmbedUrl { get; set; }

        public string ThumbnailUrl { get; set; }

        /// <summary>
        /// The site, such as youtube.com.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// True for a group; a search for its GroupID lists its videos.
        /// </summary>
        public bool IsGroup { get; set; }

        public string GroupID { get; set; }

        public bool DownloadImmediately { get; set; }

        public string PreferedConversionProfileIdentity { get; set; }
    }

    /// <summary>
    /// A video of an RSS feed.
    /// </summary>
    public class FeedItemInfo : MovieInfo
    {
        /// <summary>
        /// The folder of the feed's downloads.
        /// </summary>
        public string DefaultDownloadLocation { get; set; }
    }
}
