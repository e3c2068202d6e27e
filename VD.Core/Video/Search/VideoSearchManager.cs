/*
 * Answers the product's searches by reading feeds. Keyword searches ask each chosen site's search
 * feed from its first result and page the joined list here. The account's uploads and favorites
 * come from YouTube with the signed-in token and are paged by the server. The configured RSS feeds
 * are read whole and then paged here. Data is fetched through ProtocolProviderFactory and parsed
 * by FeedReader, and ToMovieInfo maps the entries to MovieInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;
using VD.Core.Feeds;
using VD.Core.Integration;
using VD.Core.Protocols;
using VD.Core.Supporting;

namespace VD.Core.Video.Search
{
    /// <summary>
    /// Searches the sites' feeds, the signed-in YouTube account's lists and the configured RSS
    /// feeds.
    /// </summary>
    public static class VideoSearchManager
    {
        private const string YOUTUBE_SITE = "youtube.com";
        private const string YOUTUBE_SEARCH_URL = "http://gdata.youtube.com/feeds/api/videos?q={0}&start-index={1}&max-results={2}";
        private const string YOUTUBE_LIST_URL = "http://gdata.youtube.com/feeds/api/users/default/{0}?start-index={1}&max-results={2}";
        private const string YOUTUBE_PLAYLIST_URL = "http://gdata.youtube.com/feeds/api/playlists/{0}?max-results=200";
        private const string SITE_SEARCH_URL = "http://{0}/rss/search?q={1}&start={2}&max={3}";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// At most pageSize results from the 0-based offset start.
        /// </summary>
        public static IList<MovieInfo> SearchVideos(SearchType type, string keywords, int start, int pageSize, IList<string> sites)
        {
            logger.Trace(string.Format("SearchVideos type={0} keywords={1} start={2}", type, keywords, start));
            switch (type)
            {
                case SearchType.Videos:
                    List<MovieInfo> found = new List<MovieInfo>();
                    // Each site is asked for start + pageSize results, and the lists are joined
                    // site after site before skipping. With two sites, start 10 and pageSize 10,
                    // each site is asked for 20 and the page is items 10 to 19 of the joined list.
                    // A null sites list gives an empty page.
                    foreach (string site in sites ?? new List<string>())
                        found.AddRange(SearchSite(site, keywords, start + pageSize));
                    return found.Skip(start).Take(pageSize).ToList();
                case SearchType.MyUploads:
                    return ReadAccountList("uploads", start, pageSize);
                case SearchType.MyFavorites:
                    return ReadAccountList("favorites", start, pageSize);
                case SearchType.RssFeeds:
                    return ReadFeeds().Skip(start).Take(pageSize).ToList<MovieInfo>();
            }
            // MyVideos, or any other value, ends here.
            throw new TelmeLinException("Choose one of your lists");
        }

        /// <summary>
        /// The watch pages of a YouTube playlist's videos.
        /// </summary>
        public static IList<string> GetPlaylistLinks(string playlistURL)
        {
            logger.Trace(string.Format("GetPlaylistLinks playlistURL={0}", playlistURL));
            string query = TextUtil.JustAfter(playlistURL, "?", "#") ?? string.Empty;
            // Splits the query on & and takes the value of the first pair that starts with p= or
            // list=; an address with no such pair throws below.
            string id = query.Split('&').Where(pair => pair.StartsWith("p=") || pair.StartsWith("list=")).Select(pair => TextUtil.JustAfter(pair, "=", "&")).FirstOrDefault();
            if (string.IsNullOrEmpty(id))
                throw new TelmeLinException("The address names no playlist: " + playlistURL);
            // The id is escaped into the playlist feed address, which asks for up to 200 entries;
            // only each entry's link is kept.
            return Read(string.Format(YOUTUBE_PLAYLIST_URL, Uri.EscapeDataString(id))).Select(entry => entry.Link).ToList();
        }

        private static IList<FeedEntry> Read(string url)
        {
            return FeedReader.Read(ProtocolProviderFactory.GetProvider(url).GetData(new ResourceLocation(url)));
        }

        private static IEnumerable<MovieInfo> SearchSite(string site, string keywords, int count)
        {
            string query = Uri.EscapeDataString(keywords ?? string.Empty);
            string url = site == YOUTUBE_SITE ? string.Format(YOUTUBE_SEARCH_URL, query, 1, count) : string.Format(SITE_SEARCH_URL, site, query, 0, count);
            return Read(url).Select(entry => ToMovieInfo(entry, site, new MovieInfo()));
        }

        /// <summary>
        /// Fills and returns the instance it is given, so ReadFeed can pass a FeedItemInfo with its
        /// own fields set and cast the result back.
        /// </summary>
        private static MovieInfo ToMovieInfo(FeedEntry entry, string site, MovieInfo info)
        {
            info.Title = entry.Title;
            info.Description = entry.Description;
            info.LinkUrl = entry.Link;
            info.EmbedUrl = entry.EmbedUrl ?? entry.Link;
            info.ThumbnailUrl = entry.Thumbnail;
            info.Protocol = site;
            info.IsGroup = entry.PlaylistId != null;
            info.GroupID = entry.PlaylistId;
            return info;
        }

        private static IList<MovieInfo> ReadAccountList(string list, int start, int pageSize)
        {
            YouTubeIntegrationOption youtube = ApplicationSettings.Instance.IntegrationOptions.Values.OfType<YouTubeIntegrationOption>().FirstOrDefault();
            // Only the first YouTube integration option counts; without one, or when it is not
            // authorizable, no request is made.
            if (youtube == null || !youtube.IsAuthorizable)
                throw new TelmeLinException("Sign in to YouTube in the settings first");
            // YouTube's start-index is 1-based, so start 0 and pageSize 10 ask for start-index 1
            // and max-results 10.
            string url = string.Format(YOUTUBE_LIST_URL, list, start + 1, pageSize);
            // The provider is cast to reach CreateRequest and add the GoogleLogin header; a
            // provider of another type throws InvalidCastException.
            WebRequest request = ((HttpProtocolProvider)ProtocolProviderFactory.GetProvider(url)).CreateRequest(url);
            request.Headers["Authorization"] = "GoogleLogin auth=" + youtube.Token;
            return FeedReader.Read(HttpProtocolProvider.ReadAnswer(request)).Select(entry => ToMovieInfo(entry, YOUTUBE_SITE, new MovieInfo())).ToList();
        }

        /// <summary>
        /// The items of every configured feed.
        /// </summary>
        internal static List<FeedItemInfo> ReadFeeds()
        {
            List<FeedItemInfo> items = new List<FeedItemInfo>();
            // Feeds without a location or URL are skipped, and the dates that ReadFeed pairs with
            // the items are dropped.
            foreach (FeedDescription feed in FeedsManager.Instance.FeedDescriptions.Where(f => f.Location != null && !string.IsNullOrEmpty(f.Location.URL)))
                items.AddRange(ReadFeed(feed).Select(pair => pair.Key));
            return items;
        }

        /// <summary>
        /// The feed's items with their publication dates.
        /// </summary>
        internal static IEnumerable<KeyValuePair<FeedItemInfo, DateTime?>> ReadFeed(FeedDescription feed)
        {
            // The host of the entry's link becomes Protocol, so a link that is not an absolute
            // address makes new Uri throw. ToList reads the feed during the call, not later when
            // the result is enumerated.
            return Read(feed.Location.URL).Select(entry => new KeyValuePair<FeedItemInfo, DateTime?>((FeedItemInfo)ToMovieInfo(entry, new Uri(entry.Link).Host, new FeedItemInfo()
            {
                DefaultDownloadLocation = feed.DefaultLocation,
                PreferedConversionProfileIdentity = feed.ConversionProfileIdentity
            }), entry.Published)).ToList();
        }
    }
}
