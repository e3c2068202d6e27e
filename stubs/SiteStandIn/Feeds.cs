// Stand-in for the video sites' search feeds, the account lists, the sign-in services and the
// RSS feeds that the product reads: Atom for YouTube's data API, RSS 2.0 for the other sites and
// the feeds, all computed from the catalogue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;

namespace SiteStandIn
{
    public static class Feeds
    {
        static string X(string text) => SecurityElement.Escape(text);

        /// <summary>A fixed publication date for each video: the n-th video of the catalogue, n days into 2026.</summary>
        public static DateTime Published(Video video) => new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddDays(Array.IndexOf(Catalogue.Videos, video));

        public static string WatchUrl(Video video) => video.Site == "youtube"
            ? "http://www.youtube.com/watch?v=" + video.Id
            : $"http://{Sites.OtherSites.First(s => s.Value == video.Site).Key}/video/{video.Id}";

        static bool Matches(string keywords, params string[] texts) =>
            keywords.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word => texts.Any(t => t.Contains(word, StringComparison.OrdinalIgnoreCase)));

        /// <summary>The videos of a site, and for YouTube its playlists, that match the keywords; a playlist's id lists its videos.</summary>
        public static List<object> Search(string site, string keywords)
        {
            // Keywords equal to a playlist id give that playlist's videos in its order, which
            // YouTube's keyword search does not do.
            Playlist playlist = Catalogue.Playlists.FirstOrDefault(p => p.Id == keywords);
            if (site == "youtube" && playlist != null)
                return playlist.VideoIds.Select(id => (object)Catalogue.Find(id)).ToList();
            var found = Catalogue.Videos.Where(v => v.Site == site && Matches(keywords, v.Title, v.Description)).Cast<object>().ToList();
            if (site == "youtube")
                found.AddRange(Catalogue.Playlists.Where(p => Matches(keywords, p.Title, p.Description)));
            return found;
        }

        public static string Atom(IEnumerable<object> entries)
        {
            var feed = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<feed xmlns=\"http://www.w3.org/2005/Atom\" "
                + "xmlns:media=\"http://search.yahoo.com/mrss/\" xmlns:yt=\"http://gdata.youtube.com/schemas/2007\"><title>YouTube</title>\n");
            foreach (object entry in entries)
            {
                if (entry is Video v)
                    feed.Append($"<entry><title>{X(v.Title)}</title><content>{X(v.Description)}</content><published>{Published(v):yyyy-MM-ddTHH:mm:ssZ}</published>"
                        + $"<link rel=\"alternate\" href=\"{X(WatchUrl(v))}\"/><media:group><media:player url=\"http://www.youtube.com/v/{v.Id}\"/>"
                        + $"<media:thumbnail url=\"http://i.ytimg.com/vi/{v.Id}/default.jpg\"/></media:group></entry>\n");
                else if (entry is Playlist p)
                    feed.Append($"<entry><title>{X(p.Title)}</title><content>{X(p.Description)}</content>"
                        + $"<link rel=\"alternate\" href=\"http://www.youtube.com/view_play_list?p={p.Id}\"/><yt:playlistId>{p.Id}</yt:playlistId></entry>\n");
            }
            return feed.Append("</feed>").ToString();
        }

        public static string Rss(string title, IEnumerable<Video> videos)
        {
            var rss = new StringBuilder($"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<rss version=\"2.0\" xmlns:media=\"http://search.yahoo.com/mrss/\"><channel><title>{X(title)}</title>\n");
            foreach (Video v in videos)
                rss.Append($"<item><title>{X(v.Title)}</title><link>{X(WatchUrl(v))}</link><description>{X(v.Description)}</description>"
                    + $"<pubDate>{Published(v).ToString("r")}</pubDate></item>\n");
            return rss.Append("</channel></rss>").ToString();
        }

        public static IEnumerable<T> Page<T>(IEnumerable<T> items, Dictionary<string, string> query, string startName, int firstIndex, string countName)
        {
            int start = int.TryParse(query.GetValueOrDefault(startName), out int s) ? s - firstIndex : 0;
            int count = int.TryParse(query.GetValueOrDefault(countName), out int c) ? c : 25;
            return items.Skip(Math.Max(0, start)).Take(count);
        }
    }
}
