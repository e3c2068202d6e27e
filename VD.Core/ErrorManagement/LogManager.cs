using System.Collections.ObjectModel;

namespace VD.Core.ErrorManagement
{
    /// <summary>
    /// The program's event log. Items may be added from any thread: each change is made under a
    /// lock on Items itself, which a view of the list takes as its synchronization lock.
    /// </summary>
    public class LogManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly LogManager instance = new LogManager();
        private readonly ObservableCollection<LogItem> items = new ObservableCollection<LogItem>();

        private LogManager()
        {
        }

        public static LogManager Instance
        {
            get { return instance; }
        }

        public ObservableCollection<LogItem> Items
        {
            get { return items; }
        }

        public void Add(LogItem item)
        {
            logger.Trace(string.Format("Add {0}: {1}", item.Type, item.Description));
            lock (items)
            {
                items.Add(item);
            }
        }
    }
}
