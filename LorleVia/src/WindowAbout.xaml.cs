/*
 * Shows the about window and exposes static version strings for other code. CurrentVersion takes
 * the version number from the resource assembly's name. DetailedVersion and ShortVersion add an
 * edition label to that number and fall back to the bare number if building the label fails. The
 * constructor fills in the version line and loads the licence text from a local file, falling back
 * to GetLicenseFromServer. A mouse-up handler opens the product web page in the default browser.
 */
namespace LorleVia
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using VD.Core;
    using System.IO;
    using WPFLocalization;
    using NLog;

    /// <summary>
    /// WindowAbout
    /// </summary>
    public partial class WindowAbout : Window
    {
        private const string VERSION_FORMATSTRING = "TelmeLin {1} version {0}";
        private const string SHORT_VERSION_FORMATSTRING = "{1}-{0}";

        private const string LICENSE_URL = "http://product.example/files/EULA.txt";

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static string CurrentVersion
        {
            get
            {
                logger.Trace("CurrentVersion get");
                // The version is cut out of the resource assembly's full display name, using the
                // "Version=" marker and the comma that follows that field.
                return TextUtil.JustAfter(App.ResourceAssembly.FullName, "Version=", ",");                
            }
        }

        public static string DetailedVersion
        {
            get
            {
                logger.Trace("DetailedVersion get");
                try
                {
                    // Argument {0} is the version and {1} the edition; Free and Beta are shown in
                    // parentheses, Plus without them.
                    return string.Format(VERSION_FORMATSTRING, CurrentVersion, 
                        FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Free ? string.Format("({0})", LocExtension.GetString("Free")) : (FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Beta ? string.Format("({0})", LocExtension.GetString("Beta")) : LocExtension.GetString("Plus")));
                }
                catch
                {
                    // Any failure while resolving the edition or its localized text falls back to
                    // the bare version number.
                    return CurrentVersion;
                }
            }
        }

        public static string ShortVersion
        {
            get
            {
                logger.Trace("ShortVersion get");
                string res = null;
                try
                {
                    res = string.Format(SHORT_VERSION_FORMATSTRING, CurrentVersion, FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Free ? string.Format("({0})", LocExtension.GetString("Free")) : (FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Beta ? string.Format("({0})", LocExtension.GetString("Beta")) : LocExtension.GetString("Plus")));
                }
                catch
                {
                    // The bare version is lowercased as well, so every path through this getter
                    // returns lowercase text.
                    res = CurrentVersion;
                }
                return res.ToLower();                
            }
        }
        /// <summary>
        /// Initializes a new instance of the WindowAbout class.
        /// </summary>
        public WindowAbout()
        {
            logger.Trace("Init WindowAbout");
            InitializeComponent();
            // The localized TelmeLinVersionString gets the same version and edition arguments as
            // DetailedVersion. Unlike the static properties, this line has no try block, so a
            // failure here escapes the constructor.
            version.Text = string.Format(LocExtension.GetString("TelmeLinVersionString"), CurrentVersion, FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Free ? string.Format("({0})", LocExtension.GetString("Free")) : (FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Beta ? string.Format("({0})", LocExtension.GetString("Beta")) : LocExtension.GetString("Plus")));
            try
            {
                // The licence text is read from License.txt next to the executable; any read error
                // falls back to fetching it from the server.
                txtLicenseText.Text = File.ReadAllText(Path.Combine(System.Windows.Forms.Application.StartupPath, "License.txt"));
            }
            catch
            {
                // The fallback runs synchronously inside the constructor, so the window is not
                // built until the server request finishes or fails.
                txtLicenseText.Text = GetLicenseFromServer();
            }
        }

        private void TelmeLinURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            logger.Trace("TelmeLinURL_MouseUp");
            System.Diagnostics.Process.Start("http://product.example/");
        }

        private string GetLicenseFromServer()
        {
            logger.Trace("GetLicenseFromServer");
            string content;
            try
            {
                // The factory picks a protocol provider for the licence address, and GetData
                // returns the fetched content as a string.
                IProtocolProvider provider = ProtocolProviderFactory.GetProvider(LICENSE_URL);
                content = provider.GetData(new ResourceLocation(LICENSE_URL));
                // Both an empty response and an exception show the localized EULAFileMissing text,
                // so this method never returns null or empty.
                if (string.IsNullOrEmpty(content))
                {
                    content = LocExtension.GetString("EULAFileMissing");
                }
            }
            catch (Exception)
            {
                // Any exception from choosing the provider or fetching the data ends here, so a
                // network failure becomes the localized message rather than an error shown to the
                // user.
                content = LocExtension.GetString("EULAFileMissing");
            }

            return content;
        }

    }
}
