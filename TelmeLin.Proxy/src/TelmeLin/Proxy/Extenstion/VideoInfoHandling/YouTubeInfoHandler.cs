/*
 * Fits YouTube into InfoSitesHandler. It gives the base class its patterns for watch pages and
 * get_video_info requests, plus VD.Core's YouTube analyzer, URL normalizer and comparer.
 * ParsePageData takes the flashvars attribute from a watch page, HTML-decodes it and has the
 * analyzer read it. It then stores the title under the page address, maps each mirror address back
 * to that page and passes the mirrors to SetCacheItem.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using TelmeLin.Proxy.Utils;
using VD.Core.Video.Impl;

namespace TelmeLin.Proxy.Extenstion.VideoInfoHandling
{
    /// <summary>
    /// Learns YouTube's videos from their watch pages (the video information sits in the player's
    /// flashvars) and from get_video_info answers.
    /// </summary>
    public class YouTubeInfoHandler : InfoSitesHandler
    {
        private static readonly Regex referrerRegex = new Regex(@"^http://www\.youtube\.com/watch\?", RegexOptions.IgnoreCase);
        private static readonly Regex infoRegex = new Regex(@"^http://www\.youtube\.com/get_video_info\?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Captures the attribute value up to its first double quote; that value is still
        /// HTML-encoded.
        /// </summary>
        private static readonly Regex flashvarsRegex = new Regex("flashvars=\"([^\"]*)\"", RegexOptions.IgnoreCase);

        private VD.Core.Video.IVideoInfoAnalyzer infoAnalyzer = new YouTubeVideoInfoAnalyzer();
        private VD.Core.Video.IURLNormalizer urlNormalizer = new YouTubeURLNormalizer();
        private IEqualityComparer<string> urlComparer = new UrlComparer<string>();

        public YouTubeInfoHandler(ICache cacheManager) : base(cacheManager)
        {
        }

        protected override Regex ReferrerRegex
        {
            get { return referrerRegex; }
        }

        protected override Regex InfoRegex
        {
            get { return infoRegex; }
        }

        protected override VD.Core.Video.IVideoInfoAnalyzer InfoAnalyzer
        {
            get { return infoAnalyzer; }
        }

        protected override VD.Core.Video.IURLNormalizer URLNormalizer
        {
            get { return urlNormalizer; }
        }

        protected override IEqualityComparer<string> URLComparer
        {
            get { return urlComparer; }
        }

        protected override string VideoIdentityParam
        {
            get { return "video_id="; }
        }

        protected override bool CheckRefererForInfoURL
        {
            get { return true; }
        }

        protected override string ComposeRefererFromInfoURL(string infoURL)
        {
            logger.Trace(string.Format("ComposeRefererFromInfoURL infoURL={0}", infoURL));
            // The referer is the info address as YouTubeURLNormalizer rewrites it.
            return URLNormalizer.NormalizeURL(new VD.Core.ResourceLocation(infoURL)).URL;
        }

        protected override void ParsePageData(string pageData, string requestedURL)
        {
            logger.Trace(string.Format("ParsePageData requestedURL={0}", requestedURL));
            // Only the first flashvars attribute on the page is read; a page without one is
            // ignored.
            Match flashvars = flashvarsRegex.Match(pageData);
            if (!flashvars.Success)
                return;
            // Analyzer failures are only logged. Entries written before the exception, such as the
            // title, remain.
            try
            {
                VD.Core.Video.VideoInfo info = InfoAnalyzer.ParseVideoInfo(WebUtility.HtmlDecode(flashvars.Groups[1].Value));
                // A repeat visit to the same page overwrites its title.
                videoInfo[requestedURL] = info.Title;
                foreach (VD.Core.ResourceLocation loc in info.Mirrors)
                    videoURLMap[loc.URL] = requestedURL;
                SetCacheItem(info.Mirrors, requestedURL, info.Title);
            }
            catch (Exception ex)
            {
                logger.DebugException("ParsePageData", ex);
            }
        }
    }
}
