using System;
using System.IO;
using System.Net;
using System.Threading;
using VD.Core.Video;
using VD.Core.VideoCaching;
using VD.Core.VideoConversion;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Downloads a video page's video into the cache, then converts it into the target file per
    /// the profile.
    /// </summary>
    public class DownloadTask : Task
    {
        private const int BUFFER_SIZE = 65536;
        private readonly int retries;

        public DownloadTask(string videoPageURL, string targetFile, int retries, VideoConversionProfile profile)
            : base(Path.GetFileNameWithoutExtension(targetFile), targetFile)
        {
            VideoPageURL = videoPageURL;
            Profile = profile;
            this.retries = retries;
        }

        public string VideoPageURL { get; private set; }

        public VideoConversionProfile Profile { get; private set; }

        public override bool CanDownload
        {
            get { return true; }
        }

        internal override TaskStatus WorkingStatus
        {
            get { return TaskStatus.Downloading; }
        }

        internal override void Run(CancellationToken token)
        {
            logger.Trace(string.Format("Run {0}", VideoPageURL));
            string cached = null;
            // Attempt 0 is the first try, so retries = 2 allows up to three fetches; zero or a
            // negative value allows one. The tries follow each other without delay.
            for (int attempt = 0; cached == null; attempt++)
            {
                try
                {
                    cached = Fetch(token);
                }
                catch (Exception ex)
                {
                    // Cancellation and VideoServerException end the task at once. Other failures
                    // are retried until the count runs out.
                    if (token.IsCancellationRequested || attempt >= retries || ex is VideoServerException)
                        throw;
                    logger.DebugException("Download failed, trying again", ex);
                }
            }

            // The slot is taken only once the video is in the cache. The call sits outside try
            // because a cancelled wait counts no slot, so none is released.
            TaskManager.Instance.WaitForConversionSlot(this, token);
            try
            {
                VideoConverter.Convert(cached, SpecifiedTargetFile, Profile, token);
            }
            finally
            {
                TaskManager.Instance.ReleaseConversionSlot();
            }
            ResultFile = SpecifiedTargetFile;
        }

        /// <summary>
        /// The video's file in the cache; a video already there is not fetched again. Each task
        /// fetches into its own part file, so two tasks can fetch one video at once.
        /// </summary>
        private string Fetch(CancellationToken token)
        {
            VideoDownloadHandler handler = VideoPageURL.GetHandlerByURL();
            if (handler == null)
                throw new TelmeLinException("No site serves " + VideoPageURL);
            BaseVideoDownloader downloader = (BaseVideoDownloader)Activator.CreateInstance(handler.Type);
            // Without a profile, quality 1 is asked for.
            ResourceLocation stream = downloader.GetVideoStream(VideoPageURL, Profile == null ? 1 : Profile.PreferedQuality);
            string cached = VideoCache.Instance.GetCacheFile(stream.URL, downloader.DefaultVideoExtension);
            if (File.Exists(cached))
                return cached;

            // The GUID keeps this task's part file apart from other tasks fetching the same cache
            // file.
            string part = cached + "." + Guid.NewGuid().ToString("N") + ".part";
            WebRequest request = ((Protocols.HttpProtocolProvider)ProtocolProviderFactory.GetProvider(stream.URL)).CreateRequest(stream.URL);
            // Cancelling aborts the request, which ends a GetResponse or Read blocked on the
            // network.
            using (token.Register(request.Abort))
            using (WebResponse response = request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = File.Create(part))
            {
                byte[] buffer = new byte[BUFFER_SIZE];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    target.Write(buffer, 0, read);
                }
            }
            try
            {
                // File.Move fails with an IOException when the cache file already exists. The
                // filter lets any other failure through.
                File.Move(part, cached);
            }
            catch (IOException) when (File.Exists(cached))
            {
                // Another task fetched the same video meanwhile.
                File.Delete(part);
            }
            VideoCache.Instance.Trim(cached);
            return cached;
        }
    }
}
