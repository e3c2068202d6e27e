using System.Net;
using System.Text.RegularExpressions;

namespace VD.Core.Video.Impl
{
    /// <summary>
    /// Reads a video from the Open Graph meta tags of its page (og:title, og:video).
    /// </summary>
    public class PageVideoDownloader : BaseVideoDownloader
    {
        private static string GetMeta(string page, string property)
        {
            // The pattern finds only the first tag that has property before content and both in
            // double quotes. A tag with the attributes the other way round counts as missing and
            // throws VideoServerException.
            Match match = Regex.Match(page, "<meta\\s+property=\"" + Regex.Escape(property) + "\"\\s+content=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new VideoServerException("The page shows no video");
            return WebUtility.HtmlDecode(match.Groups[1].Value);
        }

        public override string GetVideoTitle(string url)
        {
            logger.Trace(string.Format("GetVideoTitle url={0}", url));
            return GetMeta(GetPage(url), "og:title");
        }

        public override ResourceLocation GetVideoStream(string url, int quality)
        {
            logger.Trace(string.Format("GetVideoStream url={0}", url));
            return new ResourceLocation(GetMeta(GetPage(url), "og:video"));
        }
    }
}
