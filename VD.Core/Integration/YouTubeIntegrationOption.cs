using System.Collections.Generic;
using System.Linq;

namespace VD.Core.Integration
{
    /// <summary>
    /// The YouTube account: signed in through Google's ClientLogin, it lists the account's
    /// uploads and favorites.
    /// </summary>
    public class YouTubeIntegrationOption : CommonIntegrationOption
    {
        private const string CLIENT_LOGIN_URL = "http://www.google.com/accounts/ClientLogin";

        public YouTubeIntegrationOption(Dictionary<string, string> settings = null)
            : base(settings, "/img/sites/24x24/youtube.png", CLIENT_LOGIN_URL, "accountType=GOOGLE&service=youtube&Email={0}&Passwd={1}",
                answer => answer.Split('\n').Where(line => line.StartsWith("Auth=")).Select(line => line.Substring(5)).FirstOrDefault())
        {
        }
    }
}
