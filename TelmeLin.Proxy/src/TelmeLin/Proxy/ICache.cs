namespace TelmeLin.Proxy
{
    /// <summary>
    /// The proxy's cache, handed in by the library's caller.
    /// </summary>
    public interface ICache
    {
        /// <summary>
        /// The item one of whose locations is the address, or null.
        /// </summary>
        CacheItem GetCachedItem(string url);

        void AppendItemToCache(CacheItem item);
    }
}
