namespace VD.Core.Video
{
    /// <summary>
    /// Turns any address of a site's video into the address of its page.
    /// </summary>
    public interface IURLNormalizer
    {
        ResourceLocation NormalizeURL(ResourceLocation location);
    }
}
