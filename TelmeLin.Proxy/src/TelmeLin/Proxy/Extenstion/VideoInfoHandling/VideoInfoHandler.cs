/*
 * Base for handlers that learn video titles and page URLs from HTTP responses passing through the
 * proxy. HandleReceivedResult checks the stream and calls the subclass's ParseReceivedResult.
 * ParseReceivedStream splits a raw response into headers and body, and DecodeReceivedStream
 * decompresses the body. The SetCacheItem overloads merge a video's mirror URLs into one cache
 * item, and the videoInfo map keyed by page URL feeds GetVideoName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Proxy;
using TelmeLin.Proxy;
using TelmeLin.Proxy.Extension;
using TelmeLin.Proxy.Utils;
using System.IO;
using NLog;
using System.IO.Compression;
using System.Collections.Specialized;

namespace TelmeLin.Proxy.Extenstion.VideoInfoHandling
{
    public abstract class VideoInfoHandler : ICacheExtender
    {
        private const string HEADER_CONTENT_ENCODING = "Content-Encoding";
        private const string HEADER_CONTENT_ENCODING1 = "content-encoding";
        private const string HEADER_CONTENT_GZIP = "gzip";
        private const string HEADER_CONTENT_DEFLATE = "deflate";

        protected ICache cacheManager;
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        public abstract bool HandleRequestedResult(string requestedURL, StringDictionary headers);
        protected abstract void ParseReceivedResult(string resultURL, StringDictionary headers, Stream resStream);
        public abstract string GetMappedURL(string requestedURL);
        /// <summary>
        /// Page URL to video title.
        /// </summary>
        protected Dictionary<string, string> videoInfo = new Dictionary<string, string>();

        public VideoInfoHandler(ICache cacheManager) 
        {
            if (cacheManager == null)
                throw new ArgumentNullException("cacheManager");
            this.cacheManager = cacheManager;
        }

        /// <summary>
        /// A null or unreadable stream is ignored without error.
        /// </summary>
        public void HandleReceivedResult(string resultURL, StringDictionary headers, Stream resStream)
        {            
            logger.Trace("HandleReceivedResult");

            if (resStream != null && resStream.CanRead)
            {
                ParseReceivedResult(resultURL, headers, resStream);
            }
        }

        /// <summary>
        /// Exact key match; returns null when the page has no recorded title.
        /// </summary>
        public string GetVideoName(string videoStreamURL)
        {
            logger.Trace(string.Format("GetVideoName videoStreamURL={0}", videoStreamURL));
            if (videoInfo.Keys.Contains(videoStreamURL))
                return videoInfo[videoStreamURL];
            return null;
        }

        protected void SetCacheItem(string mirrorURL, string refererURL, string caption)
        {
            SetCacheItem(new string[] { mirrorURL }, refererURL, caption);
        }

        /// <summary>
        /// Finds an existing cache item through the first mirror URL that is already cached. If one
        /// is found, it takes the new page URL and caption and gains any missing mirrors. Otherwise
        /// a new item with zero views and all the mirrors is added. For mirrors A and B where only
        /// B is cached, B's item gains A.
        /// </summary>
        protected void SetCacheItem(string[] mirrorURLs, string refererURL, string caption)
        {
            logger.Trace(string.Format("SetCacheItem Caption={0}", caption));

            CacheItem citem = null;
            for (int i = 0; i < mirrorURLs.Length && citem == null; i++)
            {
                citem = cacheManager.GetCachedItem(mirrorURLs[i]);
            }

            if (citem != null)
            {
                citem.RefererURL = refererURL;
                citem.Caption = caption;

                foreach (string mirrorURL in mirrorURLs)
                {
                    if (!citem.ItemLocations.Contains(mirrorURL))
                        citem.ItemLocations.Add(mirrorURL);
                }
            }
            else
            {
                citem = new CacheItem();
                citem.ViewsCount = 0;
                citem.Caption = caption;
                citem.RefererURL = refererURL;
                foreach (string mirrorURL in mirrorURLs)
                    citem.ItemLocations.Add(mirrorURL);
                cacheManager.AppendItemToCache(citem);
            }
        }

        /// <summary>
        /// Same merge as the string overload, using each location's URL.
        /// </summary>
        protected void SetCacheItem(VD.Core.ResourceLocation[] mirrorURLs, string refererURL, string caption)
        {
            logger.Trace(string.Format("SetCacheItem Caption={0}", caption));

            CacheItem citem = null;
            for (int i = 0; i < mirrorURLs.Length && citem == null; i++)
            {
                citem = cacheManager.GetCachedItem(mirrorURLs[i].URL);
            }

            if (citem != null)
            {
                citem.RefererURL = refererURL;
                citem.Caption = caption;

                foreach (VD.Core.ResourceLocation mirrorURL in mirrorURLs)
                {
                    if (!citem.ItemLocations.Contains(mirrorURL.URL))
                        citem.ItemLocations.Add(mirrorURL.URL);
                }
            }
            else
            {
                citem = new CacheItem();
                citem.ViewsCount = 0;
                citem.Caption = caption;
                citem.RefererURL = refererURL;
                foreach (VD.Core.ResourceLocation mirrorURL in mirrorURLs)
                    citem.ItemLocations.Add(mirrorURL.URL);
                cacheManager.AppendItemToCache(citem);
            }
        }

        /// <summary>
        /// Reads the whole stream from position 0 into one buffer, so the stream must support
        /// Length and seeking. Only the bytes returned by the single Read call are treated as data.
        /// </summary>
        internal Stream ParseReceivedStream(Stream resStream)
        {
            logger.Trace("ParseReceivedStream");
            byte[] receivedData = new byte[resStream.Length];            
            resStream.Position = 0;
            int numOfBytesToRead = (int)resStream.Length;
            int numOfBytesRead = resStream.Read(receivedData, 0, numOfBytesToRead);
            int index = 0;
            char[] dataEndDelimiterArray = "\r\n\r\n".ToCharArray();            
            // Byte and char compare by numeric value, so this searches the raw bytes for CR LF CR
            // LF.
            while (index + dataEndDelimiterArray.Length <= numOfBytesRead)
            {
                if (receivedData[index] == dataEndDelimiterArray[0] &&
                   receivedData[index + 1] == dataEndDelimiterArray[1] &&
                   receivedData[index + 2] == dataEndDelimiterArray[2] &&
                   receivedData[index + 3] == dataEndDelimiterArray[3])
                    break;
                index++;
            }
            // A separator found after the start makes the body begin after it; for a separator at
            // 150 the body starts at 154. If none is found, or it is at 0, the whole buffer is
            // body and there are no headers.
            index = index > 0 && index + dataEndDelimiterArray.Length <= numOfBytesRead ? index + dataEndDelimiterArray.Length : 0;
            string receivedHeaders = Encoding.ASCII.GetString(receivedData, 0, index);
            StringDictionary headers = new StringDictionary();
            // Lines without a colon after the first character, such as the status line, are
            // skipped, and a repeated header name keeps its last value.
            foreach (string header in receivedHeaders.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = header.IndexOf(':');
                if (colon > 0)
                    headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
            }
            return DecodeReceivedStream(new MemoryStream(receivedData, index, numOfBytesRead - index), headers);
        }

        /// <summary>
        /// Chooses decompression from Content-Encoding by substring, checking gzip before deflate.
        /// A missing or other encoding returns the source stream unchanged.
        /// </summary>
        internal Stream DecodeReceivedStream(Stream srcStream, StringDictionary receivedHeaders)
        {
            logger.Trace("DecodeReceivedStream");
            string contentEncoding = string.Empty;
            if (receivedHeaders.ContainsKey(HEADER_CONTENT_ENCODING))
                contentEncoding = receivedHeaders[HEADER_CONTENT_ENCODING];
            else if (receivedHeaders.ContainsKey(HEADER_CONTENT_ENCODING1))
                contentEncoding = receivedHeaders[HEADER_CONTENT_ENCODING1];                            
                        
            if (contentEncoding.ToLower().Contains(HEADER_CONTENT_GZIP))
            {
                return new GZipStream(srcStream, CompressionMode.Decompress);
            }
            else if (contentEncoding.ToLower().Contains(HEADER_CONTENT_DEFLATE))
            {
                return new DeflateStream(srcStream, CompressionMode.Decompress);
            }
            return srcStream;
        }
    }
}
