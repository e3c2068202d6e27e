/*
 * Signs a Facebook account in by posting an e-mail and password to the token address, and posts
 * messages about videos to the signed-in user's feed. A missing sign-in or a refused post ends up
 * in the program's event log, not in an exception to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using VD.Core.ErrorManagement;

namespace VD.Core.Integration
{
    /// <summary>
    /// The Facebook account: signed in, it publishes the user's messages about videos.
    /// </summary>
    public class FacebookIntegrationOption : CommonIntegrationOption
    {
        private const string TOKEN_URL = "http://graph.facebook.com/oauth/access_token";
        private const string FEED_URL = "http://graph.facebook.com/me/feed";
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The sign-in form fills {0} and {1} with the encoded Login and password, and
        /// TextUtil.JustAfter takes the token from the answer using access_token= and &amp; as its
        /// bounds.
        /// </summary>
        public FacebookIntegrationOption(Dictionary<string, string> settings = null)
            : base(settings, "/img/sites/24x24/facebook.png", TOKEN_URL, "email={0}&password={1}", answer => TextUtil.JustAfter(answer, "access_token=", "&"))
        {
        }

        /// <summary>
        /// Posts the message about the video on the signed-in user's wall; without a sign-in the
        /// event log says so.
        /// </summary>
        public static void PublishMessage(string url, string caption, string text)
        {
            logger.Trace(string.Format("PublishMessage url={0}", url));
            FacebookIntegrationOption facebook = ApplicationSettings.Instance.IntegrationOptions.Values.OfType<FacebookIntegrationOption>().FirstOrDefault();
            try
            {
                // A missing sign-in is thrown only to be caught below, so it reaches the user the
                // same way as a refused post.
                if (facebook == null || !facebook.IsAuthorizable)
                    throw new TelmeLinException("Sign in to Facebook in the settings first");
                Post(FEED_URL, "access_token=" + WebUtility.UrlEncode(facebook.Token) + "&link=" + WebUtility.UrlEncode(url)
                    + "&name=" + WebUtility.UrlEncode(caption) + "&message=" + WebUtility.UrlEncode(text));
            }
            catch (Exception ex)
            {
                logger.DebugException("PublishMessage", ex);
                // This LogManager is the program's event log from VD.Core.ErrorManagement, not
                // NLog's, whose logger is named in full above.
                LogManager.Instance.Add(new LogItem() { Type = LogItemType.Error, Description = ex.Message, Occurred = DateTime.Now, Exception = ex });
            }
        }
    }
}
