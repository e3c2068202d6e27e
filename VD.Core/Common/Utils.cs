using System.IO;
using System.Linq;
using NLog;

namespace VD.Core.Common
{
    public static class Utils
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly char[] forbiddenChars = Path.GetInvalidFileNameChars()
            .Concat(new char[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

        /// <summary>
        /// The title made safe as a file name: every character that Windows forbids in a file
        /// name becomes '_', and trailing dots and spaces are dropped.
        /// </summary>
        public static string FormatFileName(string title)
        {
            logger.Trace(string.Format("FormatFileName title={0}", title));
            if (string.IsNullOrEmpty(title))
                return "video";
            char[] name = title.Select(c => forbiddenChars.Contains(c) || c < ' ' ? '_' : c).ToArray();
            string result = new string(name).Trim().TrimEnd('.', ' ');
            return result.Length > 0 ? result : "video";
        }
    }
}
