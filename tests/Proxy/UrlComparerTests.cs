/*
 * Checks UrlComparer<string>: a URL equals and hashes like itself with a trailing '&', a null
 * never equals a URL, and any other added character makes the two differ.
 */
using TelmeLin.Proxy.Utils;
using Xunit;

namespace TelmeLin.Tests.Proxy
{
    public class UrlComparerTests
    {
        [Fact]
        public void TrailingAmpersandIsIgnored()
        {
            var comparer = new UrlComparer<string>();
            const string url = "http://v1.youtube.com/videoplayback?id=abc&itag=5";

            Assert.True(comparer.Equals(url, url + "&"));
            Assert.Equal(comparer.GetHashCode(url), comparer.GetHashCode(url + "&"));
            Assert.False(comparer.Equals(url, null));
            Assert.False(comparer.Equals(url, url + "6"));
        }
    }
}
