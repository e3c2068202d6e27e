// Stand-in for the web sites, the licence server and Facebook that the product calls: the routes
// of each host, computed from the request and the catalogue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace SiteStandIn
{
    public class Sites
    {
        private readonly StandInServer server;

        public Sites(StandInServer server) => this.server = server;

        /// <summary>The version number that product.example/version.txt serves.</summary>
        public static string ServedVersion = "1.0.0.0";

        private readonly HashSet<string> tokens = new HashSet<string>();

        /// <summary>A sign-in stand-in: a token for any non-empty pair.</summary>
        private Response SignIn(Request request, string userField, string passwordField, string answerFormat)
        {
            var form = request.Form;
            if (request.Method != "POST" || string.IsNullOrEmpty(form.GetValueOrDefault(userField)) || string.IsNullOrEmpty(form.GetValueOrDefault(passwordField)))
                return Response.Text("Error=BadAuthentication", status: 403);
            string token = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(form[userField] + "\n" + form[passwordField])));
            lock (tokens)
                tokens.Add(token);
            return Response.Text(string.Format(answerFormat, token));
        }

        private bool Authorized(string token)
        {
            lock (tokens)
                return token != null && tokens.Contains(token);
        }

        public Response Answer(Request request)
        {
            string host = request.Url.Host.ToLowerInvariant();
            string path = request.Url.AbsolutePath;
            if (host == "product.example")
                return Product(request, path);
            if (host.EndsWith("youtube.com"))
                return YouTube(request, host, path);
            if (OtherSites.TryGetValue(host, out string site))
                return path == "/rss/search" ? Response.Text(Feeds.Rss(host, Feeds.Page(Feeds.Search(site, request.Query.GetValueOrDefault("q", "")).Cast<Video>(), request.Query, "start", 0, "max")), "application/rss+xml")
                    : OtherSite(host, site, path);
            if (host == "www.google.com" && path == "/accounts/ClientLogin")
                return SignIn(request, "Email", "Passwd", "SID=none\nAuth={0}\n");
            if (host == "feeds.example" && path.EndsWith(".rss"))
            {
                string name = path.Trim('/')[..^4];
                return Response.Text(Feeds.Rss(name, Catalogue.Videos.Where(v => v.Site == "youtube" && v.Title.Contains(name, StringComparison.OrdinalIgnoreCase))), "application/rss+xml");
            }
            if (host == "graph.facebook.com")
                return Facebook(request, path);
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

        /// <summary>YouTube's data API: the search, the signed-in account's lists and the playlists.</summary>
        private Response GData(Request request, string path)
        {
            IEnumerable<object> entries;
            if (path == "/feeds/api/videos")
                entries = Feeds.Search("youtube", request.Query.GetValueOrDefault("q", ""));
            else if (path.StartsWith("/feeds/api/playlists/"))
            {
                Playlist playlist = Catalogue.Playlists.FirstOrDefault(p => p.Id == path.Split('/')[^1]);
                if (playlist == null)
                    return NotFound();
                entries = playlist.VideoIds.Select(Catalogue.Find);
            }
            else if (path == "/feeds/api/users/default/uploads" || path == "/feeds/api/users/default/favorites")
            {
                string auth = request.Headers.GetValueOrDefault("Authorization", "");
                if (!auth.StartsWith("GoogleLogin auth=") || !Authorized(auth["GoogleLogin auth=".Length..]))
                    return Response.Text("Token invalid", status: 401);
                entries = (path.EndsWith("uploads") ? Catalogue.Uploads : Catalogue.Favorites).Select(Catalogue.Find);
            }
            else
                return NotFound();
            return Response.Text(Feeds.Atom(Feeds.Page(entries, request.Query, "start-index", 1, "max-results")), "application/atom+xml");
        }

        /// <summary>Facebook: a sign-in token, and a wall that records posts and lists them.</summary>
        private Response Facebook(Request request, string path)
        {
            if (path == "/oauth/access_token")
                return SignIn(request, "email", "password", "access_token={0}");
            if (path != "/me/feed")
                return NotFound();
            if (request.Method == "POST")
                return Authorized(request.Form.GetValueOrDefault("access_token")) ? Record(request) : Response.Text("{\"error\":\"invalid token\"}", status: 400);
            if (!Authorized(request.Query.GetValueOrDefault("access_token")))
                return Response.Text("{\"error\":\"invalid token\"}", status: 400);
            // The wall lists every post recorded for graph.facebook.com, whichever token posted
            // it, unlike Facebook, where /me/feed gives the signed-in user's own feed.
            lock (server.Recorded)
                return Response.Text("{\"data\":[" + string.Join(",", server.Recorded.Where(r => r.Url.Host == "graph.facebook.com")
                    .Select(r => System.Text.Json.JsonSerializer.Serialize(new { link = r.Form.GetValueOrDefault("link"), name = r.Form.GetValueOrDefault("name"), message = r.Form.GetValueOrDefault("message") }))) + "]}", "application/json");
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
            if (host == "gdata.youtube.com")
                return GData(request, path);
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
