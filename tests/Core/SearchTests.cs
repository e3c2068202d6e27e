/*
 * Exercises the search, feed, integration and product-service layers against TestSetup.Server,
 * comparing its recorded requests per host before and after a call to see which sites were
 * contacted. Keyword searches page over a chosen site list, playlists expand to their videos, and
 * account lists need a signed-in YouTube option in ApplicationSettings.IntegrationOptions. New
 * feed items are handed on once, and only single video pages get a handler. Update checks contact
 * the server again only after LastUpdateCheck is cleared, and usage is sent once. Shared
 * singletons changed by a test are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SiteStandIn;
using VD.Core;
using VD.Core.ErrorManagement;
using VD.Core.Feeds;
using VD.Core.Integration;
using VD.Core.Supporting;
using VD.Core.Video;
using VD.Core.Video.Search;
using Xunit;

namespace TelmeLin.Tests.Core
{
    public class SearchTests
    {
        static readonly List<string> YouTubeAndDailymotion = new List<string> { "youtube.com", "www.dailymotion.com" };

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each test.
        /// </summary>
        public SearchTests() => TestSetup.UseStandIn();

        /// <summary>
        /// Counts recorded requests whose URL has this host right after the scheme.
        /// </summary>
        static int Asked(string host) => TestSetup.Server.Requests.Count(r => r.Contains("://" + host + "/"));

        [Fact]
        public void KeywordSearchPagesOverTheCheckedSitesOnly()
        {
            // Taken before searching, so the last assertion can show that the search never asked
            // this site, which is not in the list.
            int google = Asked("video.google.com");
            IList<MovieInfo> all = VideoSearchManager.SearchVideos(SearchType.Videos, "cats", 0, 10, YouTubeAndDailymotion);
            IList<MovieInfo> first = VideoSearchManager.SearchVideos(SearchType.Videos, "cats", 0, 2, YouTubeAndDailymotion);
            // Two pages of two must equal the first four of the full result, so start and count
            // index one merged list across both sites.
            IList<MovieInfo> second = VideoSearchManager.SearchVideos(SearchType.Videos, "cats", 2, 2, YouTubeAndDailymotion);

            Assert.Equal(5, all.Count);
            Assert.Equal(all.Take(4).Select(m => m.LinkUrl), first.Concat(second).Select(m => m.LinkUrl));
            Assert.Contains(all, m => m.Title == "Cats on a sofa" && m.Protocol == "www.dailymotion.com");
            // Exactly one result is a playlist group, and its GroupID carries the playlist id.
            MovieInfo group = Assert.Single(all, m => m.IsGroup);
            Assert.Equal("PLcats", group.GroupID);
            Assert.Equal(google, Asked("video.google.com"));
        }

        [Fact]
        public void PlaylistExpandsToItsVideos()
        {
            // Searching by the playlist id on one site returns its videos as plain watch links,
            // the same list GetPlaylistLinks gives for the playlist page.
            IList<MovieInfo> videos = VideoSearchManager.SearchVideos(SearchType.Videos, "PLcats", 0, 20, new List<string> { "youtube.com" });
            IList<string> links = VideoSearchManager.GetPlaylistLinks("http://www.youtube.com/view_play_list?p=PLcats");

            var expected = new[] { "cats01", "cats02", "cats03" }.Select(id => "http://www.youtube.com/watch?v=" + id);
            Assert.Equal(expected, videos.Select(v => v.LinkUrl));
            Assert.Equal(expected, links);
        }

        [Fact]
        public void AccountListsNeedTheYouTubeSignIn()
        {
            var options = ApplicationSettings.Instance.IntegrationOptions;
            // With no YouTube option stored, MyUploads has no account to use and must throw
            // TelmeLinException.
            options.Remove(typeof(YouTubeIntegrationOption).Name);
            Assert.Throws<TelmeLinException>(() => VideoSearchManager.SearchVideos(SearchType.MyUploads, "", 0, 20, null));

            var youtube = new YouTubeIntegrationOption { Login = "someone@example.com" };
            // An empty password makes SignIn throw; the call that follows, with a password,
            // succeeds.
            Assert.Throws<TelmeLinException>(() => youtube.SignIn(""));
            youtube.SignIn("secret");
            // The option is stored only after signing in, so searches find it already
            // authorizable.
            options.Add(typeof(YouTubeIntegrationOption).Name, youtube);

            Assert.True(youtube.IsAuthorizable);
            Assert.Equal("http://www.youtube.com/watch?v=dogs01", Assert.Single(VideoSearchManager.SearchVideos(SearchType.MyUploads, "", 0, 20, null)).LinkUrl);
            Assert.Equal(2, VideoSearchManager.SearchVideos(SearchType.MyFavorites, "", 0, 20, null).Count);
        }

        [Fact]
        public void NewFeedItemsAreHandedOnOnce()
        {
            string folder = TestSetup.NewFolder();
            var feed = new FeedDescription { Name = "Cats", Location = new ResourceLocation("http://feeds.example/cats.rss"), AutoDownload = true,
                DefaultLocation = folder, ConversionProfileIdentity = "flv", DownloadSince = new DateTime(2026, 1, 2) };
            // Registered on the shared FeedsManager and removed in finally, so other tests never
            // see this feed.
            FeedsManager.Instance.FeedDescriptions.Add(feed);
            try
            {
                var handed = new List<FeedItemInfo>();
                var updater = new FeedsUpdater();
                updater.NewItems += (s, e) => handed.AddRange(e.Items);

                // The first update hands on two items, each carrying the feed's folder, conversion
                // profile and immediate-download flag.
                updater.UpdateFeeds();
                Assert.Equal(new[] { "Funny cats compilation", "Cats and boxes" }, handed.Select(i => i.Title));
                Assert.All(handed, i => Assert.True(i.DownloadImmediately && i.DefaultDownloadLocation == folder && i.PreferedConversionProfileIdentity == "flv"));
                Assert.All(VideoSearchManager.SearchVideos(SearchType.RssFeeds, "", 0, 20, null), i => Assert.IsType<FeedItemInfo>(i));

                // A second update over the same feed hands on nothing more.
                updater.UpdateFeeds();
                Assert.Equal(2, handed.Count);
            }
            finally
            {
                FeedsManager.Instance.FeedDescriptions.Remove(feed);
            }
        }

        [Fact]
        public void ResultsPlayOnlyVideoPagesDownloadAndASignInWithoutTokenIsRefused()
        {
            // The first result from the one site searched links straight to a video page, and its
            // embed address equals its link.
            MovieInfo page = VideoSearchManager.SearchVideos(SearchType.Videos, "cats", 0, 10, new List<string> { "www.dailymotion.com" }).First();
            Assert.Equal(page.LinkUrl, page.EmbedUrl);
            Assert.NotNull(page.LinkUrl.GetHandlerByURL());
            // The site root and a playlist page get no handler, while a watch page does.
            Assert.Null("http://www.dailymotion.com/".GetHandlerByURL());
            Assert.Null("http://www.youtube.com/view_play_list?p=PLcats".GetHandlerByURL());
            Assert.NotNull("http://www.youtube.com/watch?v=cats01".GetHandlerByURL());

            // One-shot HTTP server on a free loopback port. It reads header lines up to the blank
            // line, then a body of Content-Length bytes, and answers 200 with the body "ok".
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                var reader = new StreamReader(client.GetStream());
                int length = 0;
                for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line.Substring(15));
                // The request body is read and dropped before answering.
                reader.Read(new char[length], 0, length);
                client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
            });
            // All default web requests now use this listener as proxy, so the sign-in gets a 200
            // "ok" with no token in it, which SignIn must refuse.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            try
            {
                Assert.Throws<TelmeLinException>(() => new FacebookIntegrationOption { Login = "someone@example.com" }.SignIn("secret"));
            }
            finally
            {
                // Runs even if the assertion fails, so the listener is always stopped and the
                // setup reset.
                listener.Stop();
                TestSetup.UseStandIn();
            }
        }

        [Fact]
        public void PublishedMessageReachesTheWall()
        {
            var options = ApplicationSettings.Instance.IntegrationOptions;
            // Without a stored Facebook option, publishing adds one error to the log; the call
            // itself must not throw.
            options.Remove(typeof(FacebookIntegrationOption).Name);
            int errors = LogManager.Instance.Items.Count(i => i.Type == LogItemType.Error);
            FacebookIntegrationOption.PublishMessage("http://www.youtube.com/watch?v=cats01", "Cats", "Just downloaded");
            Assert.Equal(errors + 1, LogManager.Instance.Items.Count(i => i.Type == LogItemType.Error));

            var facebook = new FacebookIntegrationOption { Login = "someone@example.com" };
            facebook.SignIn("secret");
            options.Add(typeof(FacebookIntegrationOption).Name, facebook);
            FacebookIntegrationOption.PublishMessage("http://www.youtube.com/watch?v=cats01", "Cats", "Just downloaded");

            // The last recorded request to the Facebook graph host must carry link, name and
            // message as form fields.
            Request post = TestSetup.Server.Recorded.Last(r => r.Url.Host == "graph.facebook.com");
            Assert.Equal("http://www.youtube.com/watch?v=cats01", post.Form["link"]);
            Assert.Equal("Cats", post.Form["name"]);
            Assert.Equal("Just downloaded", post.Form["message"]);
        }

        [Fact]
        public void UpdatesAreReportedOnlyWhenNewerAndUsageIsSentOnce()
        {
            ApplicationSettings settings = ApplicationSettings.Instance;
            try
            {
                Sites.ServedVersion = "2.1.0.0";
                settings.LastUpdateCheck = DateTime.MinValue;
                Assert.True(ProductServices.CheckForUpdates("2.0.0.0"));
                Assert.Contains(LogManager.Instance.Items, i => i.Description.Contains("2.1.0.0"));

                // Without clearing LastUpdateCheck, the next check returns false and sends no
                // request.
                int asked = Asked("product.example");
                Assert.False(ProductServices.CheckForUpdates("2.0.0.0"));
                Assert.Equal(asked, Asked("product.example"));

                settings.LastUpdateCheck = DateTime.MinValue;
                // The same version as served is not newer, so the result is false even on a fresh
                // check.
                Assert.False(ProductServices.CheckForUpdates("2.1.0.0"));

                settings.ProvideUsageInformation = true;
                // Called twice, yet only one /usage request is recorded, and it carries the
                // version.
                ProductServices.SendUsageInformation("2.0.0.0", "en");
                ProductServices.SendUsageInformation("2.0.0.0", "en");
                Assert.Equal("2.0.0.0", Assert.Single(TestSetup.Server.Recorded, r => r.Url.AbsolutePath == "/usage").Form["version"]);
            }
            finally
            {
                // The served version and the usage flag are put back for later tests.
                Sites.ServedVersion = "1.0.0.0";
                settings.ProvideUsageInformation = false;
            }
        }
    }
}
