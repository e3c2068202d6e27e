using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace VD.Core.VideoCaching
{
    /// <summary>
    /// The folder where downloads land before they are converted or copied, kept under the
    /// settings' MaxCacheFolderSizeBytes by deleting the oldest files first.
    /// </summary>
    public class VideoCache
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly VideoCache instance = new VideoCache();
        private readonly object sync = new object();

        private VideoCache()
        {
        }

        public static VideoCache Instance
        {
            get { return instance; }
        }

        public string CacheFolder
        {
            get { return Path.Combine(ApplicationSettings.DataFolder, "cache"); }
        }

        /// <summary>
        /// The cache's file of the stream at the address; it exists when the stream is cached.
        /// </summary>
        public string GetCacheFile(string streamURL, string extension)
        {
            logger.Trace(string.Format("GetCacheFile streamURL={0}", streamURL));
            Directory.CreateDirectory(CacheFolder);
            using (SHA1 sha = SHA1.Create())
            {
                string name = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(streamURL)).Select(b => b.ToString("x2")).ToArray());
                return Path.Combine(CacheFolder, name + extension);
            }
        }

        /// <summary>
        /// Deletes the oldest files until the folder is under its size, keeping the file just
        /// added.
        /// </summary>
        public void Trim(string keep)
        {
            logger.Trace("Trim");
            lock (sync)
            {
                FileInfo[] files = new DirectoryInfo(CacheFolder).GetFiles().OrderBy(file => file.LastWriteTimeUtc).ToArray();
                long size = files.Sum(file => file.Length);
                foreach (FileInfo file in files)
                {
                    if (size <= ApplicationSettings.Instance.MaxCacheFolderSizeBytes)
                        break;
                    if (string.Equals(file.FullName, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        file.Delete();
                        size -= file.Length;
                    }
                    catch (IOException ex)
                    {
                        logger.DebugException("Trim", ex);
                    }
                }
            }
        }

        public void ClearCache()
        {
            logger.Trace("ClearCache");
            lock (sync)
            {
                if (!Directory.Exists(CacheFolder))
                    return;
                foreach (string file in Directory.GetFiles(CacheFolder))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException ex)
                    {
                        logger.DebugException("ClearCache", ex);
                    }
                }
            }
        }
    }
}
