using System;
using System.IO;
using System.Linq;
using NLog;
using VD.Core.Tasks;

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

        /// <summary>
        /// A file of the folder that neither a file nor a task's target holds: name.ext, then
        /// name(0).ext, name(1).ext and so on, as the download panel picks.
        /// </summary>
        public static string GetFreeFileName(string folder, string name, string extension)
        {
            logger.Trace(string.Format("GetFreeFileName name={0}", name));
            string file = Path.Combine(folder, name + extension);
            for (int counter = 0; File.Exists(file) || TaskManager.Instance.Tasks.Any(task => string.Equals(task.SpecifiedTargetFile, file, StringComparison.OrdinalIgnoreCase)); counter++)
                file = Path.Combine(folder, string.Format("{0}({1}){2}", name, counter, extension));
            return file;
        }
    }
}
