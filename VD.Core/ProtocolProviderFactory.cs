using NLog;
using VD.Core.Protocols;

namespace VD.Core
{
    public static class ProtocolProviderFactory
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The provider of an address, with the proxy of the settings.
        /// </summary>
        public static IProtocolProvider GetProvider(string url)
        {
            logger.Trace(string.Format("GetProvider url={0}", url));
            return new HttpProtocolProvider(HttpFtpProtocolParametersSettingsProxy.FromSettings());
        }
    }
}
