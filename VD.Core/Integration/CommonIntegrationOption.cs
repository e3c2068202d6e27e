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
    }
}
