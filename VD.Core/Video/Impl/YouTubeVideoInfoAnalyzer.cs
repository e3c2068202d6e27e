using System.Collections.Generic;
using System.Net;
using NLog;

namespace VD.Core.Video.Impl
{
    /// <summary>
    /// Reads YouTube's video information: a form-encoded text with status, title (or reason when
    /// the status is "fail") and fmt_url_map, a comma separated list of "itag|stream address"
    /// from the lowest quality to the highest.
    /// </summary>
    public class YouTubeVideoInfoAnalyzer : IVideoInfoAnalyzer
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public VideoInfo ParseVideoInfo(string text)
        {
            logger.Trace("ParseVideoInfo");
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Null text parses as no fields, so the status check below throws.
            foreach (string pair in (text ?? string.Empty).Trim().Split('&'))
            {
                int index = pair.IndexOf('=');
                // Pairs without '=' or with an empty name are dropped. A repeated name keeps its
                // last value.
                if (index > 0)
                    fields[pair.Substring(0, index)] = WebUtility.UrlDecode(pair.Substring(index + 1));
            }

            string status;
            fields.TryGetValue("status", out status);
            // Any status other than "ok" throws, including a missing one. The site's reason is
            // used when it gives one.
            if (status != "ok")
            {
                string reason;
                fields.TryGetValue("reason", out reason);
                throw new VideoServerException(string.IsNullOrEmpty(reason) ? "The video information is not available" : reason);
            }

            List<ResourceLocation> mirrors = new List<ResourceLocation>();
            string map;
            if (fields.TryGetValue("fmt_url_map", out map))
            {
                foreach (string format in map.Split(','))
                {
                    int index = format.IndexOf('|');
                    // Entries with no '|' or nothing after it are skipped. The itag is dropped, so
                    // the list order is all that tells the qualities apart.
                    if (index >= 0 && index < format.Length - 1)
                        mirrors.Add(new ResourceLocation(format.Substring(index + 1)));
                }
            }

            string title;
            // The title stays null when the text has none.
            fields.TryGetValue("title", out title);
            return new VideoInfo() { Title = title, Mirrors = mirrors.ToArray() };
        }
    }
}
