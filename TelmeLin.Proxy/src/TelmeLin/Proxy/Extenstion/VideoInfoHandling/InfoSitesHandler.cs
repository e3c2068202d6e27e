/*
 * Shared logic for site handlers that tie a video's info response to the page the video was
 * watched from. HandleRequestedResult selects URLs worth reading: pages matching ReferrerRegex,
 * and info URLs matching InfoRegex for which a page URL can be found, stored in infoResources.
 * When the response arrives, ParseReceivedResult either gives page text to the subclass or parses
 * the info. It records the title, maps each mirror URL to the page and updates the cache.
 * GetMappedURL later resolves a video URL back to that page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using TelmeLin.Proxy;
using TelmeLin.Proxy.Extension;
using TelmeLin.Proxy.Utils;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.IO;

namespace TelmeLin.Proxy.Extenstion.VideoInfoHandling
{
    public abstract class InfoSitesHandler : VideoInfoHandler
    {
        /// <summary>
        /// Mirror video URL to page URL, keyed with the subclass comparer.
        /// </summary>
        protected Dictionary<string, string> videoURLMap;      
        /// <summary>
        /// Info URL to page URL, compared as exact strings; the shown code never removes entries.
        /// </summary>
        protected Dictionary<string, string> infoResources = new Dictionary<string, string>();

        public InfoSitesHandler(ICache cacheManager) : base(cacheManager) 
        {
            // URLComparer is an abstract member called from this constructor, so a subclass's
            // override runs before that subclass's constructor body and must not depend on
            // anything that body sets.
            videoURLMap = new Dictionary<string, string>(URLComparer);
        }

        protected abstract Regex ReferrerRegex { get; }
        protected abstract Regex InfoRegex { get; }
        protected abstract VD.Core.Video.IVideoInfoAnalyzer InfoAnalyzer { get; }
        protected abstract VD.Core.Video.IURLNormalizer URLNormalizer { get; }
        protected abstract IEqualityComparer<string> URLComparer { get; }     
        protected abstract string VideoIdentityParam { get; }
        protected abstract bool CheckRefererForInfoURL { get; }
        protected abstract string ComposeRefererFromInfoURL(string infoURL);
        protected abstract void ParsePageData(string pageData, string requestedURL);
        
        /// <summary>
        /// Page URLs always return true. An info URL returns true only the first time it is seen
        /// and only when a page URL can be found for it. The header referer is tried first if it
        /// matches ReferrerRegex, then a normalized form of the info URL if it contains
        /// VideoIdentityParam, then a composed page URL when CheckRefererForInfoURL is false.
        /// </summary>
        public override bool HandleRequestedResult(string requestedURL, StringDictionary headers)
        {
            logger.Trace(string.Format("HandleRequestedResult requestedURL={0}", requestedURL));
            
            if (!string.IsNullOrEmpty(requestedURL) && ReferrerRegex.IsMatch(requestedURL))
            {
                return true;
            }

            // StringDictionary keys are case-insensitive, so a "Referer" header is found as well.
            string currentReferer = headers["referer"];
                                                         
            if (!string.IsNullOrEmpty(requestedURL) && InfoRegex.IsMatch(requestedURL))
            {
                string referer = null;
                if (!string.IsNullOrEmpty(currentReferer) && ReferrerRegex.IsMatch(currentReferer))
                {
                    referer = currentReferer;
                }
                else if (requestedURL.ToLower().Contains(VideoIdentityParam))
                {
                    referer = URLNormalizer.NormalizeURL(new VD.Core.ResourceLocation(requestedURL)).URL;
                }
                else if (!CheckRefererForInfoURL)
                {
                    referer = ComposeRefererFromInfoURL(requestedURL);
                }
                if (!string.IsNullOrEmpty(referer) && !infoResources.ContainsKey(requestedURL))
                {
                    infoResources.Add(requestedURL, referer);                              
                    return true;
                }
                else 
                    return false;
            }
            
            return false;
        }

        /// <summary>
        /// Reads the whole decoded body as text, then handles it by URL type. Page URLs are checked
        /// first, and info URLs are handled only if HandleRequestedResult recorded them.
        /// </summary>
        protected override void ParseReceivedResult(string requestedURL, StringDictionary headers, Stream resStream)
        {            
            logger.Trace(string.Format("ParseReceivedResult requestedURL={0}", requestedURL));
            
            Stream dataStream = ParseReceivedStream(resStream);
            StreamReader reader = new StreamReader(dataStream);
            string pageData = reader.ReadToEnd();

            if (ReferrerRegex.IsMatch(requestedURL)) 
            {
                logger.Trace(string.Format("ParseReceivedResult handle way #2 requestedURL={0}", requestedURL));
                ParsePageData(pageData, requestedURL);
            }
            else if (infoResources.ContainsKey(requestedURL))
            {
                logger.Trace(string.Format("ParseReceivedResult handle way #1 requestedURL={0}", requestedURL));
                try
                {
                    VD.Core.Video.VideoInfo videoInfo = InfoAnalyzer.ParseVideoInfo(pageData);
                    
                    // The first title stored for a page is kept, and later ones are ignored.
                    if (!this.videoInfo.ContainsKey(infoResources[requestedURL]))
                        this.videoInfo.Add(infoResources[requestedURL], videoInfo.Title);

                    foreach (VD.Core.ResourceLocation loc in videoInfo.Mirrors)
                    {
                        // A mirror already mapped keeps its first page.
                        if (!videoURLMap.ContainsKey(loc.URL))
                            videoURLMap.Add(loc.URL, infoResources[requestedURL]);
                    }                   
                    SetCacheItem(videoInfo.Mirrors, infoResources[requestedURL], videoInfo.Title);
                }
                catch (Exception ex)
                {
                    // Analyzer and cache errors are logged and swallowed, so state added before
                    // the failure, such as the title, stays.
                    logger.DebugException("ParseReceivedResult", ex);
                }
            }
        }

        public override string GetMappedURL(string requestedURL)
        {
            // A single trailing '&' is removed before the lookup, and the map's comparer may treat
            // further URLs as equal.
            string videoURLKey = UrlComparer<String>.RemoveInvalidCharacters(requestedURL);
            if (videoURLMap.ContainsKey(videoURLKey))
            {
                logger.Trace(string.Format("GetMappedURL requestedURL={0} mapped to {1}", requestedURL, videoURLMap[videoURLKey]));
                return videoURLMap[videoURLKey];
            }
            logger.Trace(string.Format("GetMappedURL requestedURL={0} is not mapped", requestedURL));
            return null;
        }       
    }
}
