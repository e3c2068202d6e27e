namespace VD.Core.Video.Search
{
    /// <summary>
    /// What a search lists: videos matching keywords, or one of the lists of "My videos".
    /// </summary>
    public enum SearchType
    {
        Videos,
        MyVideos,
        MyUploads,
        MyFavorites,
        RssFeeds
    }

    public class SearchParameters
    {
        public string Keywords { get; set; }

        public SearchType Type { get; set; }

        /// <summary>
        /// The sites searched, such as youtube.com.
        /// </summary>
        public System.Collections.Generic.IList<string> Sites { get; set; }

        /// <summary>
        /// The 0-based offset of the first result.
        /// </summary>
        public int SearchStartIndex { get; set; }
    }
}
