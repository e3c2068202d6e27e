using System.Collections.Generic;

namespace VD.Core.Integration
{
    /// <summary>
    /// An account of another site that the program works with; its settings are kept by
    /// ApplicationSettings.
    /// </summary>
    public class CommonIntegrationOption
    {
        public CommonIntegrationOption()
            : this(null)
        {
        }

        public CommonIntegrationOption(Dictionary<string, string> settings)
        {
            ItegrationSettings = settings ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// The pack path of the site's logo.
        /// </summary>
        public virtual string LogoFilePath
        {
            get { return null; }
        }

        public Dictionary<string, string> ItegrationSettings { get; private set; }

        protected string Setting(string name)
        {
            string value;
            return ItegrationSettings.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Posts the form; a site that refuses it, or can't be reached, gives TelmeLinException.
        /// </summary>
        protected static string Post(string url, string form)
        {
            try
            {
                return ProtocolProviderFactory.GetProvider(url).PostData(new ResourceLocation(url), form);
            }
            catch (System.Net.WebException ex)
            {
                throw new TelmeLinException(new System.Uri(url).Host + " refused the request: " + ex.Message, ex);
            }
        }
    }
}
