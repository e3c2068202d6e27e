using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;

namespace VD.Core.Integration
{
    /// <summary>
    /// The YouTube account: signed in through Google's ClientLogin, it lists the account's
    /// uploads and favorites.
    /// </summary>
    public class YouTubeIntegrationOption : CommonIntegrationOption
    {
        private const string CLIENT_LOGIN_URL = "http://www.google.com/accounts/ClientLogin";
        private const string LOGIN = "Login";
        private const string TOKEN = "Token";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public YouTubeIntegrationOption()
        {
        }

        public YouTubeIntegrationOption(Dictionary<string, string> settings)
            : base(settings)
        {
        }

        public override string LogoFilePath
        {
            get { return "/img/sites/24x24/youtube.png"; }
        }

        public string Login
        {
            get { return Setting(LOGIN); }
            set { ItegrationSettings[LOGIN] = value; }
        }

        public string Token
        {
            get { return Setting(TOKEN); }
        }

        /// <summary>
        /// True while the account is signed in.
        /// </summary>
        public bool IsAuthorizable
        {
            get { return !string.IsNullOrEmpty(Token); }
        }

        /// <summary>
        /// Signs the Login in; a refused pair gives TelmeLinException.
        /// </summary>
        public void SignIn(string password)
        {
            logger.Trace(string.Format("SignIn login={0}", Login));
            ItegrationSettings.Remove(TOKEN);
            string answer = Post(CLIENT_LOGIN_URL, "accountType=GOOGLE&service=youtube&Email=" + WebUtility.UrlEncode(Login) + "&Passwd=" + WebUtility.UrlEncode(password));
            string token = answer.Split('\n').Where(line => line.StartsWith("Auth=")).Select(line => line.Substring(5).Trim()).FirstOrDefault();
            if (string.IsNullOrEmpty(token))
                throw new TelmeLinException("YouTube refused the sign-in");
            ItegrationSettings[TOKEN] = token;
        }
    }
}
