// Stand-in for the web sites, the licence server and Facebook that the product calls: the routes
// of each host, computed from the request and the catalogue.
using System.Collections.Generic;
using System.Net;

namespace SiteStandIn
{
    public class Sites
    {
        private readonly StandInServer server;

        public Sites(StandInServer server) => this.server = server;

        /// <summary>The version number that product.example/version.txt serves.</summary>
        public static string ServedVersion = "1.0.0.0";

        public Response Answer(Request request)
        {
            string host = request.Url.Host.ToLowerInvariant();
            string path = request.Url.AbsolutePath;
            if (host == "product.example")
                return Product(request, path);
            if (host.EndsWith("youtube.com"))
                return YouTube(request, host, path);
            if (OtherSites.TryGetValue(host, out string site))
                return OtherSite(host, site, path);
            if (path == "/" && request.Method == "GET")
                return Response.Text("Site stand-in");
            return NotFound();
        }

        private static Response NotFound() => Response.Text("Not found", status: 404);

        private Response Record(Request request)
        {
            lock (server.Recorded)
                server.Recorded.Add(request);
            return Response.Text("ok");
        }

        private Response Product(Request request, string path)
        {
            switch (path)
            {
                case "/license/validate":
                    // The licence server stand-in refuses every key.
                    return Response.Text("refused");
                case "/files/EULA.txt":
                    return Response.Text("END USER LICENSE AGREEMENT\r\nThis is the stand-in's licence agreement text.\r\n");
                case "/version.txt":
                    return Response.Text(ServedVersion);
                case "/usage":
                case "/bugreport":
                    return request.Method == "POST" ? Record(request) : NotFound();
                case "/":
                    return Response.Text("Site stand-in");
            }
            return NotFound();
        }

        /// <summary>The three other video sites, by host.</summary>
        public static readonly Dictionary<string, string> OtherSites = new()
        {
            { "www.dailymotion.com", "dailymotion" }, { "video.google.com", "google" }, { "video.yahoo.com", "yahoo" }
        };

        /// <summary>A video page (/video/ID) with og:title and og:video, and the video (/media/ID.flv).</summary>
        private static Response OtherSite(string host, string site, string path)
        {
            Video video = Catalogue.Find(path.Split('/')[^1].Replace(".flv", ""));
            if (video == null || video.Site != site)
                return NotFound();
            if (path.StartsWith("/media/"))
                return new Response { ContentType = "video/x-flv", Body = Catalogue.VideoBytes };
            if (!path.StartsWith("/video/"))
                return NotFound();
            return Response.Text($"<html><head><title>{WebUtility.HtmlEncode(video.Title)}</title>"
                + $"<meta property=\"og:title\" content=\"{WebUtility.HtmlEncode(video.Title)}\"/>"
                + $"<meta property=\"og:video\" content=\"http://{host}/media/{video.Id}.flv\"/></head><body></body></html>", "text/html; charset=utf-8");
        }

        private Response YouTube(Request request, string host, string path)
        {
            var query = request.Query;
            if (path == "/videoplayback")
            {
                Video video = Catalogue.Find(query.GetValueOrDefault("id"));
                return video == null ? NotFound() : new Response { ContentType = "video/x-flv", Body = Catalogue.VideoBytes };
            }
            if (host != "www.youtube.com")
                return NotFound();
            switch (path)
            {
                case "/watch":
                    Video video = Catalogue.Find(query.GetValueOrDefault("v"));
                    if (video == null || video.Site != "youtube")
                        return NotFound();
                    return Response.Text($"<html><head><title>{WebUtility.HtmlEncode(video.Title)} - YouTube</title></head><body>"
                        + $"<embed src=\"http://www.youtube.com/player.swf\" flashvars=\"{WebUtility.HtmlEncode(Catalogue.InfoString(video))}\"/></body></html>", "text/html; charset=utf-8");
                case "/get_video_info":
                    return Response.Text(Catalogue.InfoString(Catalogue.Find(query.GetValueOrDefault("video_id"))), "application/x-www-form-urlencoded");
                case "/":
                    return Response.Text("Site stand-in");
            }
            return NotFound();
        }
    }
}
