// Stand-in for the video sites' content: the small catalogue of videos, playlists and account
// lists that the stand-in web serves. Its video bytes are the one small FLV file beside it.
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace SiteStandIn
{
    public record Video(string Id, string Site, string Title, string Description);

    public record Playlist(string Id, string Title, string Description, string[] VideoIds);

    public static class Catalogue
    {
        public static readonly Video[] Videos =
        {
            new("cats01", "youtube", "Cats playing piano", "A cat plays a small piano."),
            new("cats02", "youtube", "Funny cats compilation", "Cats doing funny things at home."),
            new("cats03", "youtube", "Cats and boxes", "Every cat loves a box."),
            new("dogs01", "youtube", "Dogs at the beach", "Two dogs run on the sand."),
            new("cook01", "youtube", "Cooking pasta", "How to cook pasta at home."),
            new("x2cats", "dailymotion", "Cats on a sofa", "Three cats sleep on a sofa."),
            new("g7cats", "google", "Cats in the garden", "A cat hunts leaves in the garden."),
            new("y3cats", "yahoo", "Cats at the vet", "A calm cat visits the vet."),
        };

        public static readonly Playlist[] Playlists =
        {
            new("PLcats", "Best of cats", "The finest cat videos.", new[] { "cats01", "cats02", "cats03" }),
        };

        /// <summary>The signed-in account's uploads and favorites.</summary>
        public static readonly string[] Uploads = { "dogs01" };
        public static readonly string[] Favorites = { "cats01", "cook01" };

        /// <summary>YouTube's quality formats, from low to high.</summary>
        public static readonly int[] Formats = { 5, 34, 35 };

        public static Video Find(string id) => Videos.FirstOrDefault(v => v.Id == id);

        public static byte[] VideoBytes => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "video.flv"));

        public static string StreamUrl(Video video, int format) => $"http://v1.youtube.com/videoplayback?id={video.Id}&itag={format}";

        /// <summary>YouTube's video information: status, title and fmt_url_map ("itag|address", low to high quality).</summary>
        public static string InfoString(Video video)
        {
            if (video == null || video.Site != "youtube")
                return "status=fail&reason=" + WebUtility.UrlEncode("This video does not exist.");
            string map = string.Join(",", Formats.Select(f => f + "|" + StreamUrl(video, f)));
            return "status=ok&video_id=" + video.Id + "&title=" + WebUtility.UrlEncode(video.Title) + "&fmt_url_map=" + WebUtility.UrlEncode(map);
        }
    }
}
