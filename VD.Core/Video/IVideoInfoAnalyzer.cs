namespace VD.Core.Video
{
    /// <summary>
    /// Reads a site's video information answer.
    /// </summary>
    public interface IVideoInfoAnalyzer
    {
        VideoInfo ParseVideoInfo(string text);
    }
}
