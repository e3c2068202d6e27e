using System.Collections.Specialized;
using System.IO;

namespace TelmeLin.Proxy
{
    /// <summary>
    /// Learns of videos from the traffic that goes through the caching proxy.
    /// </summary>
    public interface ICacheExtender
    {
        /// <summary>
        /// True when the answer to this request is wanted by HandleReceivedResult.
        /// </summary>
        bool HandleRequestedResult(string requestedURL, StringDictionary headers);

        /// <summary>
        /// Reads the answer (its header block and its body) to a request that was wanted.
        /// </summary>
        void HandleReceivedResult(string resultURL, StringDictionary headers, Stream resStream);

        /// <summary>
        /// The page of the video whose stream the address serves, or null.
        /// </summary>
        string GetMappedURL(string requestedURL);

        /// <summary>
        /// The title of the video watched on that page, or null.
        /// </summary>
        string GetVideoName(string videoStreamURL);
    }
}
