namespace VD.Core
{
    /// <summary>
    /// An address of a resource and the type of the provider that reads it.
    /// </summary>
    public class ResourceLocation
    {
        public ResourceLocation()
        {
        }

        public ResourceLocation(string url)
        {
            URL = url;
        }

        public string URL { get; set; }

        /// <summary>
        /// The assembly qualified name of the type that handles this address.
        /// </summary>
        public string ProtocolProviderType { get; set; }

        public override string ToString()
        {
            return URL;
        }
    }
}
