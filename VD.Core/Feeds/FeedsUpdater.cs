/*
 * Polls on a one-minute timer and, once the interval chosen in the settings has passed, reads
 * every AutoDownload feed, raises NewItems with the items dated after the feed's last read, and
 * saves the feeds. Start begins the ticks and Stop disposes the timer. lastUpdate is shared
 * between ticks, and each feed's LastRead carries the newest date seen from one read to the next,
 * so an item is handed on once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using VD.Core.Video.Search;

namespace VD.Core.Feeds
{
    public class FeedItemsEventArgs : EventArgs
    {
        public IList<FeedItemInfo> Items { get; set; }
    }

    /// <summary>
    /// Reads every feed at the interval of the settings' FeedsUpdateRegularity, and hands the new
    /// items of the AutoDownload feeds to its listeners, each item once.
    /// </summary>
    public class FeedsUpdater
    {
        /// <summary>
        /// The tags of the settings window's choices.
        /// </summary>
        public enum IntervalTypes
        {
            Undefined = 0,
            Hourly = 1,
            Daily = 2,
            Weekly = 3
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private Timer timer;
        private DateTime lastUpdate = DateTime.MinValue;

        public event EventHandler<FeedItemsEventArgs> NewItems;

        public void Start()
        {
            logger.Trace("Start");
            // The first tick comes at once and finds lastUpdate at MinValue, so the first read
            // happens right after Start.
            timer = new Timer(state => UpdateIfDue(), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        public void Stop()
        {
            logger.Trace("Stop");
            if (timer != null)
                timer.Dispose();
            timer = null;
        }

        private static TimeSpan Interval
        {
            get
            {
                switch ((IntervalTypes)ApplicationSettings.Instance.FeedsUpdateRegularity)
                {
                    case IntervalTypes.Hourly: return TimeSpan.FromHours(1);
                    case IntervalTypes.Weekly: return TimeSpan.FromDays(7);
                    // Undefined, Daily and any other stored value fall back to one day.
                    default: return TimeSpan.FromDays(1);
                }
            }
        }

        private void UpdateIfDue()
        {
            if (DateTime.Now - lastUpdate < Interval)
                return;
            // This is set before the read, so a tick that comes while a long read is still running
            // finds the interval not yet passed. With Hourly and a read at 10:00, the ticks up to
            // 10:59 return and the one at 11:00 reads.
            lastUpdate = DateTime.Now;
            UpdateFeeds();
        }

        /// <summary>
        /// Reads every feed now.
        /// </summary>
        public void UpdateFeeds()
        {
            logger.Trace("UpdateFeeds");
            foreach (FeedDescription feed in FeedsManager.Instance.FeedDescriptions.ToList())
            {
                if (!feed.AutoDownload || feed.Location == null || string.IsNullOrEmpty(feed.Location.URL))
                    continue;
                try
                {
                    // An item is new only when its date is after both DownloadSince and LastRead.
                    // With since at 10:00 and items dated 9:00, 11:00 and 12:00, the last two are
                    // handed on and LastRead becomes 12:00. Undated items are never new.
                    DateTime since = new DateTime(Math.Max((feed.DownloadSince ?? DateTime.MinValue).ToUniversalTime().Ticks, (feed.LastRead ?? DateTime.MinValue).Ticks), DateTimeKind.Utc);
                    var items = VideoSearchManager.ReadFeed(feed).ToList();
                    List<FeedItemInfo> newItems = items.Where(item => item.Value.HasValue && item.Value.Value > since).Select(item => item.Key).ToList();
                    if (items.Any(item => item.Value.HasValue))
                        feed.LastRead = new DateTime(Math.Max(since.Ticks, items.Max(item => item.Value ?? DateTime.MinValue).Ticks), DateTimeKind.Utc);
                    newItems.ForEach(item => item.DownloadImmediately = true);
                    if (newItems.Count > 0 && NewItems != null)
                        NewItems(this, new FeedItemsEventArgs() { Items = newItems });
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to read the feed " + feed.Name, ex);
                }
            }
            FeedsManager.Instance.Save();
        }
    }
}
