using System;
using System.Collections.Generic;
using System.Net;
using NLog;

namespace VD.Core.Integration
{
    /// <summary>
    /// An account of another site that the program works with; its settings are kept by
    /// ApplicationSettings.
    /// </summary>
    public class CommonIntegrationOption
    {
        private const string LOGIN = "Login";
        private const string TOKEN = "Token";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly string logoFilePath;
        private readonly string signInUrl;
        private readonly string signInForm;
        private readonly Func<string, string> readToken;

        public CommonIntegrationOption()
            : this(null)
        {
        }

        public CommonIntegrationOption(Dictionary<string, string> settings)
            : this(settings, null, null, null, null)
        {
        }

        /// <summary>
        /// The account of a site with its logo: signing in posts the form (the Login and the
        /// password in place of {0} and {1}) to the address, and the answer gives the token.
        /// </summary>
        protected CommonIntegrationOption(Dictionary<string, string> settings, string logoFilePath, string signInUrl, string signInForm, Func<string, string> readToken)
        {
            IntegrationSettings = settings ?? new Dictionary<string, string>();
            this.logoFilePath = logoFilePath;
            this.signInUrl = signInUrl;
            this.signInForm = signInForm;
            this.readToken = readToken;
        }

        /// <summary>
        /// The pack path of the site's logo.
        /// </summary>
        public string LogoFilePath
        {
            get { return logoFilePath; }
        }

        public Dictionary<string, string> IntegrationSettings { get; private set; }

        public string Login
        {
            get { return Setting(LOGIN); }
            set { IntegrationSettings[LOGIN] = value; }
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
        /// Signs the Login in; a refused pair, or an answer without a token, gives
        /// TelmeLinException.
        /// </summary>
        public void SignIn(string password)
        {
            logger.Trace(string.Format("SignIn login={0}", Login));
            IntegrationSettings.Remove(TOKEN);
            string token = readToken(Post(signInUrl, string.Format(signInForm, WebUtility.UrlEncode(Login), WebUtility.UrlEncode(password))));
            if (string.IsNullOrWhiteSpace(token))
                throw new TelmeLinException(new Uri(signInUrl).Host + " refused the sign-in");
            IntegrationSettings[TOKEN] = token.Trim();
        }

        protected string Setting(string name)
        {
            string value;
            return IntegrationSettings.TryGetValue(name, out value) ? value : null;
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
