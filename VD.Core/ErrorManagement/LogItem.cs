using System;

namespace VD.Core.ErrorManagement
{
    public enum LogItemType
    {
        Information,
        Warrning,
        Error
    }

    /// <summary>
    /// One entry of the program's event log.
    /// </summary>
    public class LogItem
    {
        public LogItemType Type { get; set; }

        public string Description { get; set; }

        public DateTime Occurred { get; set; }

        public Exception Exception { get; set; }
    }
}
