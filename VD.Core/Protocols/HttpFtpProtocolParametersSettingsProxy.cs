namespace VD.Core.Protocols
{
    /// <summary>
    /// The proxy that HTTP and FTP requests go through.
    /// </summary>
    public class HttpFtpProtocolParametersSettingsProxy
    {
        public bool UseProxy { get; set; }

        public string ProxyAddress { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUserName { get; set; }

        public string ProxyPassword { get; set; }

        /// <summary>
        /// The proxy of the application's settings, used only while the licence allows it.
        /// </summary>
        public static HttpFtpProtocolParametersSettingsProxy FromSettings()
        {
            ApplicationSettings settings = ApplicationSettings.Instance;
            int port;
            int.TryParse(settings.HttpPort, out port);
            return new HttpFtpProtocolParametersSettingsProxy()
            {
                UseProxy = settings.HttpProxyUse && FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.Proxy, false),
                ProxyAddress = settings.HttpProxy,
                ProxyPort = port,
                ProxyUserName = settings.ProxyUser,
                ProxyPassword = settings.ProxyPassword
            };
        }
    }
}
