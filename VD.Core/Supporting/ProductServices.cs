using System;
using System.Net;
using VD.Core.ErrorManagement;

namespace VD.Core.Supporting
{
    /// <summary>
    /// The product site's services: the update check and the usage information.
    /// </summary>
    public static class ProductServices
    {
        private const string VERSION_URL = "http://product.example/version.txt";
        private const string USAGE_URL = "http://product.example/usage";
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static bool usageSent;

        /// <summary>
        /// When CheckForUpdates days have passed since the last check, reads the served version and
        /// logs it when it is newer than the program's; true when it did.
        /// </summary>
        public static bool CheckForUpdates(string currentVersion)
        {
            logger.Trace(string.Format("CheckForUpdates currentVersion={0}", currentVersion));
            ApplicationSettings settings = ApplicationSettings.Instance;
            if (settings.CheckForUpdates <= 0 || DateTime.Now - settings.LastUpdateCheck < TimeSpan.FromDays(settings.CheckForUpdates))
                return false;
            string served = ProtocolProviderFactory.GetProvider(VERSION_URL).GetData(new ResourceLocation(VERSION_URL)).Trim();
            settings.LastUpdateCheck = DateTime.Now;
            settings.Save();
            if (new Version(served) <= new Version(currentVersion))
                return false;
            LogManager.Instance.Add(new LogItem()
            {
                Type = LogItemType.Information,
                Description = string.Format("TelmeLin {0} is available at http://product.example/", served),
                Occurred = DateTime.Now
            });
            return true;
        }

        /// <summary>
        /// Posts the version and the language once per start, when ProvideUsageInformation is on.
        /// </summary>
        public static void SendUsageInformation(string version, string language)
        {
            logger.Trace("SendUsageInformation");
            if (!ApplicationSettings.Instance.ProvideUsageInformation || usageSent)
                return;
            ProtocolProviderFactory.GetProvider(USAGE_URL).PostData(new ResourceLocation(USAGE_URL), "version=" + WebUtility.UrlEncode(version) + "&language=" + WebUtility.UrlEncode(language));
            usageSent = true;
        }
    }
}
