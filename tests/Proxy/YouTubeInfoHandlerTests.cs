/*
 * Checks YouTubeInfoHandler against an in-memory ICache. A video-info answer, plain or gzip, adds
 * one cache item holding the stream addresses from fmt_url_map. The later watch page fills in that
 * item's referer and caption instead of adding a second item, after which the handler maps stream
 * addresses back to the watch page and gives the title. HandleRequestedResult decides which
 * requests are watched: watch pages, and each info address the first time it is seen.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using TelmeLin.Proxy;
using TelmeLin.Proxy.Extenstion.VideoInfoHandling;
using Xunit;

namespace TelmeLin.Tests.Proxy
{
    public class YouTubeInfoHandlerTests
    {
        /// <summary>
        /// Finds an item when the url is exactly one of its locations, so a lookup by stream
        /// address finds the item.
        /// </summary>
        class MemoryCache : ICache
        {
            public List<CacheItem> Items = new List<CacheItem>();
            public CacheItem GetCachedItem(string url) => Items.FirstOrDefault(i => i.ItemLocations.Contains(url));
            public void AppendItemToCache(CacheItem item) => Items.Add(item);
        }

        const string Watch = "http://www.youtube.com/watch?v=abc";
        const string Info = "http://www.youtube.com/get_video_info?video_id=abc";
        static readonly string[] Streams = { "http://v1.youtube.com/videoplayback?id=abc&itag=5", "http://v1.youtube.com/videoplayback?id=abc&itag=34" };
        /// <summary>
        /// The title is URL-encoded so its '&amp;' is not read as a field separator; fmt_url_map
        /// lists itag|address pairs separated by commas and is encoded as one value.
        /// </summary>
        static readonly string InfoText = "status=ok&title=" + WebUtility.UrlEncode("Cats & dogs") + "&fmt_url_map="
            + WebUtility.UrlEncode("5|" + Streams[0] + ",34|" + Streams[1]);

        /// <summary>
        /// Raw HTTP answer: status line, headers, a blank line, then the body, gzip-compressed with
        /// a Content-Encoding header when asked.
        /// </summary>
        static Stream Response(string body, bool gzip)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            if (gzip)
            {
                var packed = new MemoryStream();
                // The GZipStream is disposed before ToArray so its final block is flushed into
                // packed.
                using (var zip = new GZipStream(packed, CompressionMode.Compress))
                    zip.Write(data, 0, data.Length);
                data = packed.ToArray();
            }
            string header = "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\n" + (gzip ? "Content-Encoding: gzip\r\n" : "") + "\r\n";
            return new MemoryStream(Encoding.ASCII.GetBytes(header).Concat(data).ToArray());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WatchPageAndInfoAnswerMakeOneCacheItem(bool gzip)
        {
            var cache = new MemoryCache();
            var handler = new YouTubeInfoHandler(cache);
            var none = new StringDictionary();

            Assert.True(handler.HandleRequestedResult(Info, none));
            handler.HandleReceivedResult(Info, none, Response(InfoText, gzip));
            // The info answer alone already gives one item with both stream addresses, in map
            // order.
            Assert.Equal(Streams, Assert.Single(cache.Items).ItemLocations);
            Assert.True(handler.HandleRequestedResult(Watch, none));
            // The page carries the same info text HTML-encoded in flashvars, and a title with an
            // &amp; entity and a " - YouTube" suffix; the caption must come out decoded and
            // without the suffix.
            string page = "<html><head><title>Cats &amp; dogs - YouTube</title></head><body><embed flashvars=\""
                + WebUtility.HtmlEncode(InfoText) + "\"/></body></html>";
            handler.HandleReceivedResult(Watch, none, Response(page, false));

            // Still a single item, so the page completed the existing one.
            CacheItem item = Assert.Single(cache.Items);
            Assert.Equal(Watch, item.RefererURL);
            Assert.Equal("Cats & dogs", item.Caption);
            Assert.Equal(Streams, item.ItemLocations);
            Assert.Equal(Watch, handler.GetMappedURL(Streams[1]));
            // A trailing '&' on the stream address does not stop the lookup.
            Assert.Equal(Watch, handler.GetMappedURL(Streams[0] + "&"));
            Assert.Equal("Cats & dogs", handler.GetVideoName(Watch));
        }

        /// <summary>An answer that has no blank line after a header block is read whole.</summary>
        [Fact]
        public void InfoAnswerWithoutHeaderBlockIsReadWhole()
        {
            var cache = new MemoryCache();
            var handler = new YouTubeInfoHandler(cache);
            var none = new StringDictionary();

            Assert.True(handler.HandleRequestedResult(Info, none));
            handler.HandleReceivedResult(Info, none, new MemoryStream(Encoding.ASCII.GetBytes(InfoText + "\r\n")));
            Assert.Equal(Streams, Assert.Single(cache.Items).ItemLocations);
        }

        [Fact]
        public void RequestsAreTakenOnlyForWatchPagesAndNewInfoAddresses()
        {
            var handler = new YouTubeInfoHandler(new MemoryCache());
            var referer = new StringDictionary { { "Referer", Watch } };

            // An info address is taken the first time and refused when it comes again.
            Assert.True(handler.HandleRequestedResult("http://www.youtube.com/get_video_info?el=embedded", referer));
            Assert.False(handler.HandleRequestedResult("http://www.youtube.com/get_video_info?el=embedded", referer));
            // The same path with a different query and no Referer header is refused.
            Assert.False(handler.HandleRequestedResult("http://www.youtube.com/get_video_info?el=detail", new StringDictionary()));
            Assert.False(handler.HandleRequestedResult("http://www.example.com/", referer));
            // No answer has been received, so no stream address maps yet.
            Assert.Null(handler.GetMappedURL(Streams[0]));
        }
    }
}
