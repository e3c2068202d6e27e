using System.Collections.Generic;

namespace TelmeLin.Proxy
{
    /// <summary>
    /// One video in the proxy's cache: the page it was watched on, its caption and every address
    /// its stream is served from.
    /// </summary>
    public class CacheItem
    {
        private List<string> itemLocations = new List<string>();

        public string Caption { get; set; }

        public string RefererURL { get; set; }

        public int ViewsCount { get; set; }

        public List<string> ItemLocations
        {
            get { return itemLocations; }
        }
    }
}
