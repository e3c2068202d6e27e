using System.Net;
using NLog;
using VD.Core.Protocols;

namespace VD.Core.LicensingManagement
{
    /// <summary>
    /// Asks the licence server whether it accepts a licence key. Until it does, the edition is Free,
    /// so the server is reached through the system's proxy, never the settings' one.
    /// </summary>
    public class LicenseServerClient
    {
        private const string VALIDATION_URL = "http://product.example/license/validate";
        private const string ACCEPTED = "accepted";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True only when the server accepts the key; a server that can't be reached gives
        /// TelmeLinException.
        /// </summary>
        public bool Validate(string key)
        {
            logger.Trace("Validate");
            string answer;
            try
            {
                answer = new HttpProtocolProvider(null).PostData(new ResourceLocation(VALIDATION_URL), "key=" + WebUtility.UrlEncode(key ?? string.Empty));
            }
            catch (WebException ex)
            {
                throw new TelmeLinException("The licence server can't be reached: " + ex.Message, ex);
            }
            return answer != null && answer.Trim() == ACCEPTED;
        }
    }
}
