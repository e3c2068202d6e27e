namespace VD.Core.Video.Impl
{
    /// <summary>
    /// Reads a YouTube video through get_video_info.
    /// </summary>
    public class YouTubeVideoDownloader : BaseVideoDownloader
    {
        private const string INFO_URL_FORMAT = "http://www.youtube.com/get_video_info?video_id={0}";

        private VideoInfo GetVideoInfo(string url)
        {
            logger.Trace(string.Format("GetVideoInfo url={0}", url));
            string id = YouTubeURLNormalizer.GetVideoId(new YouTubeURLNormalizer().NormalizeURL(new ResourceLocation(url)).URL);
            // Every call fetches get_video_info again, so getting both the title and the stream
            // costs two requests.
            return new YouTubeVideoInfoAnalyzer().ParseVideoInfo(GetPage(string.Format(INFO_URL_FORMAT, id)));
        }

        public override string GetVideoTitle(string url)
        {
            logger.Trace(string.Format("GetVideoTitle url={0}", url));
            return GetVideoInfo(url).Title;
        }

        public override ResourceLocation GetVideoStream(string url, int quality)
        {
            logger.Trace(string.Format("GetVideoStream url={0} quality={1}", url, quality));
            ResourceLocation[] mirrors = GetVideoInfo(url).Mirrors;
            if (mirrors.Length == 0)
                throw new VideoServerException("The video has no stream");
            // The quality is clamped to 0..2 and spread over the mirrors, which run from lowest to
            // highest. With 5 mirrors, 0, 1 and 2 give indexes 0, 2 and 4. With 2 mirrors, 1 gives
            // 0 because of integer division.
            int index = System.Math.Max(0, System.Math.Min(quality, 2)) * (mirrors.Length - 1) / 2;
            return mirrors[index];
        }
    }
}
