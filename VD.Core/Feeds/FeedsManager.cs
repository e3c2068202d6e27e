using System;
using System.IO;
using System.Runtime.Serialization;
using NLog;
using VD.Core.Common;

namespace VD.Core.Feeds
{
    /// <summary>
    /// An RSS feed whose videos the program lists, and downloads when AutoDownload is on.
    /// </summary>
    public class FeedDescription
    {
        public string Name { get; set; }

        public ResourceLocation Location { get; set; }

        /// <summary>
        /// The folder of the feed's downloads.
        /// </summary>
        public string DefaultLocation { get; set; }

        /// <summary>
        /// Items published before this date are not downloaded.
        /// </summary>
        public DateTime? DownloadSince { get; set; }

        public bool AutoDownload { get; set; }

        public string ConversionProfileIdentity { get; set; }

        /// <summary>
        /// The publication date of the newest item seen at the last reading.
        /// </summary>
        public DateTime? LastRead { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The configured feeds, kept in a file of the user's application data.
    /// </summary>
    public class FeedsManager
    {
        private const string FEEDS_FILE = "feeds.xml";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly FeedsManager instance = new FeedsManager();

        private FeedsManager()
        {
            FeedDescriptions = new SerializableList<FeedDescription>();
            if (File.Exists(FeedsFile))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(FeedsFile))
                        FeedDescriptions = (SerializableList<FeedDescription>)new DataContractSerializer(typeof(SerializableList<FeedDescription>)).ReadObject(stream);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to read the feeds", ex);
                }
            }
        }

        public static FeedsManager Instance
        {
            get { return instance; }
        }

        public SerializableList<FeedDescription> FeedDescriptions { get; private set; }

        private static string FeedsFile
        {
            get { return Path.Combine(ApplicationSettings.DataFolder, FEEDS_FILE); }
        }

        public void Save()
        {
            logger.Trace("Save");
            Directory.CreateDirectory(ApplicationSettings.DataFolder);
            lock (FeedDescriptions)
            {
                using (FileStream stream = File.Create(FeedsFile))
                    new DataContractSerializer(typeof(SerializableList<FeedDescription>)).WriteObject(stream, FeedDescriptions);
            }
        }
    }
}
