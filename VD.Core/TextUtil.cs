using NLog;

namespace VD.Core
{
    /// <summary>
    /// Small helpers that cut a piece out of a text.
    /// </summary>
    public static class TextUtil
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The text before the first delimiter; the whole text when the delimiter is absent.
        /// </summary>
        public static string JustBefore(string text, string delimiter)
        {
            logger.Trace("JustBefore");
            if (text == null)
                return null;
            int index = text.IndexOf(delimiter);
            return index < 0 ? text : text.Substring(0, index);
        }

        /// <summary>
        /// The text after start, up to end or the end of the text; null when start is absent.
        /// </summary>
        public static string JustAfter(string text, string start, string end)
        {
            logger.Trace("JustAfter");
            if (text == null)
                return null;
            int index = text.IndexOf(start);
            if (index < 0)
                return null;
            string rest = text.Substring(index + start.Length);
            return JustBefore(rest, end);
        }
    }
}
