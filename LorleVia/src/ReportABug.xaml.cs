/*
 * Shows a bug report prefilled with a title and a message. On Send it posts them as a URL-encoded
 * form, with the user's details, the category and the short version. The window closes only when
 * the post succeeds.
 */
namespace LorleVia
{
    using System;
    using System.Net;
    using System.Windows;
    using NLog;
    using VD.Core;
    using WPFLocalization;

    /// <summary>
    /// A report of a problem: the user adds the details, and Send posts it to the product site.
    /// </summary>
    public partial class ReportABug : Window
    {
        private const string BUG_REPORT_URL = "http://product.example/bugreport";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly string category;

        public ReportABug(string title, string message, string category)
        {
            logger.Trace("Init ReportABug");
            InitializeComponent();
            txtTitle.Text = title;
            txtMessage.Text = message;
            this.category = category;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnSend_Click");
            try
            {
                // Each value is URL-encoded, so an & or = in the user's text cannot split the form
                // into extra fields.
                string form = string.Format("title={0}&message={1}&category={2}&details={3}&version={4}", WebUtility.UrlEncode(txtTitle.Text),
                    WebUtility.UrlEncode(txtMessage.Text), WebUtility.UrlEncode(category), WebUtility.UrlEncode(txtDetails.Text), WebUtility.UrlEncode(WindowAbout.ShortVersion));
                ProtocolProviderFactory.GetProvider(BUG_REPORT_URL).PostData(new ResourceLocation(BUG_REPORT_URL), form);
                Close();
            }
            catch (Exception exc)
            {
                // On failure the window stays open with its text, so the user can read the message
                // and send again.
                logger.DebugException("btnSend_Click", exc);
                MessageBox.Show(exc.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
