/*
 * Checks a proxy by fetching a fixed page through it and reporting whether that worked.
 */
using System;
using NLog;

namespace VD.Core.Protocols
{
    /// <summary>
    /// Tells whether a known address can be reached through the given proxy.
    /// </summary>
    public class HttpTestProtocolProvider : HttpProtocolProvider
    {
        private const string TEST_URL = "http://product.example/";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public HttpTestProtocolProvider(HttpFtpProtocolParametersSettingsProxy settings)
            : base(settings)
        {
        }

        public bool TestProxy()
        {
            logger.Trace("TestProxy");
            // The page's text is thrown away. Any exception, a timeout included, counts as failure
            // and is logged only at debug level.
            try
            {
                GetData(new ResourceLocation(TEST_URL));
                return true;
            }
            catch (Exception ex)
            {
                logger.DebugException("TestProxy", ex);
                return false;
            }
        }
    }
}
