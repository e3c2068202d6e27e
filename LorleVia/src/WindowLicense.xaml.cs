/*
 * Lets the user open the upgrade page or enter and register a license key. Registration may first
 * ask for confirmation when the application runs for the current user only. The pasted key is
 * normalized and validated. On success the extra conversion profiles are activated and the window
 * closes. A licensing exception is logged, shown, and leads to a modal bug-report dialog before
 * the window closes.
 */
namespace LorleVia
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using VD.Core;
    using VD.Core.ErrorManagement;
    using VD.Core.LicensingManagement;
    using VD.Core.VideoConversion;
    using WPFLocalization;
    using VD.Core.Common;
    using System.Diagnostics;
    using NLog;

    /// <summary>
    /// WindowLicense.
    /// </summary>
    public partial class WindowLicense : Window
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Initializes a new instance of the WindowLicense class.
        /// </summary>
        public WindowLicense()
        {
            logger.Trace("WindowLicense");
            this.InitializeComponent();
            this.InitControls();
        }

        private void InitControls()
        {
            logger.Trace("InitControls");

        }

        private void btnPurchase_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnPurchase_Click");
            // The page opened is chosen by the two-letter language code of the current UI culture.
            Process.Start(string.Format("http://product.example/{0}/upgrade", LocalizationManager.UICulture.TwoLetterISOLanguageName));
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnRegister_Click");
            FunctionalityManagementCore functionalityManagementCore = FunctionalityManagementCore.Instance;
            // Registration goes ahead directly when the application is not limited to the current
            // user; otherwise it goes ahead only when the user answers Yes to the
            // limited-permissions question.
            if (!functionalityManagementCore.CurrentUserOnly || (functionalityManagementCore.CurrentUserOnly && MessageBox.Show(LocExtension.GetString("LimitedPermissions"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
            {
                try
                {
                    string license = this.txtLicense.Text;
                    // Spaces, line feeds and carriage returns are removed, so a key pasted across
                    // several lines or in groups validates as one string; an empty box becomes an
                    // empty string.
                    license = !string.IsNullOrEmpty(license) ? license.Replace(" ", string.Empty).Replace("\n", string.Empty).Replace("\r", "") : string.Empty;
                    bool res = functionalityManagementCore.ValidateLicense(license);
                    // A false result shows nothing and keeps the window open; only a
                    // TelmeLinException produces an error message.
                    if (res)
                    {
                        MessageBox.Show(LocExtension.GetString("RegistrationComplete"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem { Type = LogItemType.Information, Description = LocExtension.GetString("RegistrationComplete"), Occurred = DateTime.Now });
                        //refresh dataset
                        ConversionProfileManager.Instance.ActivateExtraProfiles();
                        this.Close();
                    }
                }
                catch (TelmeLinException exc)
                {
                    logger.TraceException("btnRegister_Click", exc);
                    VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = exc.Message, Occurred = DateTime.Now, Exception = exc });
                    MessageBox.Show(exc.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    ReportABug window = new ReportABug(LocExtension.GetString("LicenseActivationProblem"), exc.Message, LocExtension.GetString("LicensingProblem"));
                    window.Owner = this;
                    window.ShowDialog();
                    // The window closes after the bug-report dialog; exceptions of any other type
                    // are not caught here and leave this method.
                    this.Close();
                }
            }
        }
    }
}
