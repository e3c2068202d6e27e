namespace VD.Core.Video
{
    /// <summary>
    /// What a site tells of one video: its title and its streams, from the lowest quality to the
    /// highest.
    /// </summary>
    public class VideoInfo
    {
        public string Title { get; set; }

        public ResourceLocation[] Mirrors { get; set; }
    }
}
