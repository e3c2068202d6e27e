namespace LorleVia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using NLog;
    using VD.Core;
    using VD.Core.Common;
    using VD.Core.ErrorManagement;
    using VD.Core.Tasks;
    using VD.Core.Video;
    using VD.Core.VideoConversion;

    /// <summary>
    /// Adds the downloads of a list of links, one link a line, and shows its progress. A link with
    /// no handler, or whose title can't be had, is logged and the rest go on.
    /// </summary>
    public partial class BatchAddProcess : Window
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public BatchAddProcess()
        {
            logger.Trace("Init BatchAddProcess");
            InitializeComponent();
        }

        /// <summary>
        /// One download per link into the folder, with the profile, each under a free name.
        /// </summary>
        public void DownloadBatchList(string links, string folder, VideoConversionProfile profile)
        {
            logger.Trace("DownloadBatchList");
            AddDownloads(links, folder, profile);
            Close();
        }

        /// <summary>
        /// Downloads the links into the folder as they are served, then joins them into the merge
        /// file in the profile's format, which a name without an extension takes.
        /// </summary>
        public void MergeBatchList(string links, string folder, string mergeFile, VideoConversionProfile profile)
        {
            logger.Trace("MergeBatchList");
            IList<Task> sources = AddDownloads(links, folder, ConversionProfileManager.Instance.Profiles[1]);
            if (sources.Count > 0)
                TaskManager.Instance.AddConversionTask(sources, Path.Combine(folder, Path.HasExtension(mergeFile) ? mergeFile : mergeFile + "." + profile.FileFormat), profile);
            Close();
        }

        private IList<Task> AddDownloads(string links, string folder, VideoConversionProfile profile)
        {
            string[] urls = (links ?? string.Empty).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(url => url.Trim()).Where(url => url.Length > 0).ToArray();
            List<Task> tasks = new List<Task>();
            progress.Maximum = urls.Length;
            TaskManager.Instance.Suspend();
            try
            {
                foreach (string url in urls)
                {
                    txtCurrent.Text = url;
                    Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                    try
                    {
                        VideoDownloadHandler handler = url.GetHandlerByURL();
                        if (handler == null)
                            throw new TelmeLinException(WPFLocalization.LocExtension.GetString("InvalidURL") + ": " + url);
                        string title = ((BaseVideoDownloader)Activator.CreateInstance(handler.Type)).GetVideoTitle(url);
                        tasks.Add(TaskManager.Instance.AddDownloadTask(url, Utils.GetFreeFileName(folder, Utils.FormatFileName(title), "." + profile.FileFormat), 2, profile));
                    }
                    catch (Exception exc)
                    {
                        logger.DebugException("AddDownloads", exc);
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem() { Type = LogItemType.Error, Description = exc.Message, Occurred = DateTime.Now, Exception = exc });
                    }
                    progress.Value++;
                }
            }
            finally
            {
                TaskManager.Instance.Resume();
            }
            return tasks;
        }
    }
}
