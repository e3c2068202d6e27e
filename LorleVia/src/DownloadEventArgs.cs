using System;
using VD.Core;

namespace LorleVia
{
    /// <summary>
    /// Called once the download is started, or has failed to start.
    /// </summary>
    public delegate void DownloadStartNotification(bool successful, Exception e);

    /// <summary>
    /// A request to download the video of a page.
    /// </summary>
    public class DownloadEventArgs : UrlEventArgs
    {
        /// <summary>
        /// Called once the download is started or has failed.
        /// </summary>
        public DownloadStartNotification DownloadStartNotification { get; set; }

        /// <summary>
        /// The folder of the download, or null for the usual one.
        /// </summary>
        public string DefaultFolder { get; set; }

        /// <summary>
        /// The profile of the download, or null for the default one.
        /// </summary>
        public VideoConversionProfile ConversionProfile { get; set; }

        /// <summary>
        /// True when the download starts without asking for a file name.
        /// </summary>
        public bool SilentDownload { get; set; }
    }

    public class FileEventArgs : EventArgs
    {
        public string FileName { get; set; }
    }

    public class VideoItemGroupEventArgs : EventArgs
    {
        /// <summary>
        /// The group's keyword, which lists its videos.
        /// </summary>
        public string GroupID { get; set; }
    }

    /// <summary>
    /// A folder of the user's.
    /// </summary>
    class DirectoryRecord
    {
    }
}
