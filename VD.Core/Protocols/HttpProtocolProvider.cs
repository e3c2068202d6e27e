/*
 * Builds WebRequests with a 30-second timeout and the given proxy, and reads or posts text through
 * them, reading every answer whole as UTF-8. Both GetData and PostData go through CreateRequest
 * and then ReadAnswer, so the proxy and timeout rules hold for both.
 */
using System.IO;
using System.Net;
using System.Text;
using NLog;

namespace VD.Core.Protocols
{
    /// <summary>
    /// Reads and sends data through WebRequest, through the given proxy when it is used.
    /// </summary>
    public class HttpProtocolProvider : IProtocolProvider
    {
        private const int TIMEOUT_MILLISECONDS = 30000;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private HttpFtpProtocolParametersSettingsProxy settings;

        public HttpProtocolProvider(HttpFtpProtocolParametersSettingsProxy settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// A request to the address, through the proxy when it is used.
        /// </summary>
        public WebRequest CreateRequest(string url)
        {
            logger.Trace(string.Format("CreateRequest url={0}", url));
            WebRequest request = WebRequest.Create(url);
            request.Timeout = TIMEOUT_MILLISECONDS;
            // With null settings or UseProxy off, the request keeps its default proxy, which is
            // how the licence check reaches the server through the system's proxy.
            if (settings != null && settings.UseProxy)
            {
                WebProxy proxy = new WebProxy(settings.ProxyAddress, settings.ProxyPort);
                // Credentials are set only when a user name is given; a password alone is ignored.
                if (!string.IsNullOrEmpty(settings.ProxyUserName))
                    proxy.Credentials = new NetworkCredential(settings.ProxyUserName, settings.ProxyPassword);
                request.Proxy = proxy;
            }
            return request;
        }

        public string GetData(ResourceLocation location)
        {
            logger.Trace(string.Format("GetData url={0}", location.URL));
            return ReadAnswer(CreateRequest(location.URL));
        }

        public string PostData(ResourceLocation location, string form)
        {
            logger.Trace(string.Format("PostData url={0}", location.URL));
            WebRequest request = CreateRequest(location.URL);
            // Method and content type must be set before GetRequestStream, after which the headers
            // can no longer be changed. A null form posts an empty body.
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] data = Encoding.UTF8.GetBytes(form ?? string.Empty);
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            return ReadAnswer(request);
        }

        /// <summary>
        /// The text of the answer to the request.
        /// </summary>
        public static string ReadAnswer(WebRequest request)
        {
            // GetResponse throws WebException on failed requests and error statuses, which callers
            // such as the licence check turn into TelmeLinException. The response and reader are
            // disposed either way.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
