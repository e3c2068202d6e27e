/*
 * Hosts the download, browser and search panels and routes their download requests into the
 * download panel, switching to the browser tab for play and browse requests. Other sources feed
 * downloads too: the feeds updater when the RSS function is available, a one-second clipboard
 * poll, and a history catcher that UpdateHistoryCatcher starts or stops as the settings change. A
 * background thread checks for updates once at start. Closing follows the close setting or the
 * user's answer: minimising cancels the close, while exiting stops the background work and the
 * tray icon.
 */
namespace LorleVia
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Threading;
    using Microsoft.Win32;
    using NLog;
    using TelmeLin.Proxy.Extension;
    using VD.Core;
    using VD.Core.Feeds;
    using VD.Core.Supporting;
    using VD.Core.Tasks;
    using VD.Core.Video;
    using VD.Core.VideoConversion;
    using WPFLocalization;

    /// <summary>
    /// The program's window: the download, browser and search panels in tabs, the menu and the
    /// event log.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Per-user registry key whose values Windows runs at logon; the settings menu writes or
        /// deletes the program's value under it.
        /// </summary>
        private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly FeedsUpdater feedsUpdater = new FeedsUpdater();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, which reading the clipboard requires.
        /// </summary>
        private readonly DispatcherTimer clipboardTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
        private HistoryCatcher historyCatcher;
        private System.Windows.Forms.NotifyIcon trayIcon;
        /// <summary>
        /// The last clipboard text seen, so text copied once is handled once however many ticks see
        /// it.
        /// </summary>
        private string lastClipboardText;
        /// <summary>
        /// Set only by the Exit menu item, so that Window_Closing exits instead of applying the
        /// close setting.
        /// </summary>
        private bool exiting;

        public MainWindow()
        {
            logger.Trace("Init MainWindow");
            InitializeComponent();

            // The log takes items from any thread under a lock on itself.
            BindingOperations.EnableCollectionSynchronization(VD.Core.ErrorManagement.LogManager.Instance.Items, VD.Core.ErrorManagement.LogManager.Instance.Items);
            eventLog.ItemsSource = VD.Core.ErrorManagement.LogManager.Instance.Items;

            // Requests from the download panel itself always show the file dialog and use the
            // usual folder and DefaultProfile.
            downloadPanel.Download += (sender, e) => downloadPanel.AddDownloadTask(e.Url, true, null, DefaultProfile, null);
            downloadPanel.AddToDVD += (sender, e) => TaskManager.Instance.AddBurningTask(e.FileName);
            browserPanel.Download += Panel_Download;
            searchPanel.Download += Panel_Download;
            searchPanel.Play += Panel_Browse;
            searchPanel.Browse += Panel_Browse;
            downloadPanel.ActivityChange += Panel_ActivityChange;
            browserPanel.ActivityChange += Panel_ActivityChange;
            searchPanel.ActivityChange += Panel_ActivityChange;

            // Without the RSS function the updater is neither hooked nor started.
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssDownload, false))
            {
                feedsUpdater.NewItems += FeedsUpdater_NewItems;
                feedsUpdater.Start();
            }
            UpdateHistoryCatcher();

            clipboardTimer.Tick += ClipboardTimer_Tick;
            clipboardTimer.Start();

            // The product site is contacted on a background thread so that a slow answer does not
            // hold up the window; IsBackground lets the process exit while it still runs.
            new Thread(CheckProductSite) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The profile of downloads that name none, as BatchDownload takes it.
        /// </summary>
        private static VideoConversionProfile DefaultProfile
        {
            // Chosen by position in the manager's list, so a change to that list's order changes
            // the default of every download here.
            get { return ConversionProfileManager.Instance.Profiles[1]; }
        }

        private void Panel_Download(object sender, DownloadEventArgs e)
        {
            logger.Trace("Panel_Download");
            // A silent request skips the file dialog; a null folder means the usual folder, a null
            // profile falls back to DefaultProfile, and the sender's notification is passed on.
            downloadPanel.AddDownloadTask(e.Url, !e.SilentDownload, e.DefaultFolder, e.ConversionProfile ?? DefaultProfile, e.DownloadStartNotification);
        }

        private void Panel_Browse(object sender, UrlEventArgs e)
        {
            logger.Trace("Panel_Browse");
            tabs.SelectedItem = tabBrowser;
            browserPanel.NavigateBrowser(e.Url);
        }

        /// <summary>
        /// A busy panel's tab header is shown in bold; the download panel tells it from worker
        /// threads.
        /// </summary>
        private void Panel_ActivityChange(object sender, EventArgs e)
        {
            logger.Trace("Panel_ActivityChange");
            // BeginInvoke moves the work to the UI thread without blocking the caller; all three
            // headers are recomputed together, so it does not matter which panel raised the event.
            Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                hdrDownload.FontWeight = downloadPanel.IsActive ? FontWeights.Bold : FontWeights.Normal;
                hdrBrowser.FontWeight = browserPanel.IsActive ? FontWeights.Bold : FontWeights.Normal;
                hdrSearch.FontWeight = searchPanel.IsActive ? FontWeights.Bold : FontWeights.Normal;
            });
        }

        private void tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, so the browser is
            // activated only when the event comes from the tab control itself.
            if (e.OriginalSource == tabs && tabs.SelectedItem == tabBrowser)
                browserPanel.Activate();
        }

        /// <summary>
        /// Each new item of an automatically downloaded feed goes to its folder, with its profile.
        /// </summary>
        private void FeedsUpdater_NewItems(object sender, FeedItemsEventArgs e)
        {
            logger.Trace("FeedsUpdater_NewItems");
            // Dispatched to the UI thread because the loop adds tasks to the download panel.
            Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                foreach (FeedItemInfo item in e.Items)
                {
                    // An item whose saved profile identity matches no profile falls back to
                    // DefaultProfile; feed downloads never show the file dialog.
                    VideoConversionProfile profile = ConversionProfileManager.Instance.Profiles.FirstOrDefault(p => p.Identity == item.PreferedConversionProfileIdentity) ?? DefaultProfile;
                    downloadPanel.AddDownloadTask(item.LinkUrl, false, item.DefaultDownloadLocation, profile, null);
                }
            });
        }

        /// <summary>
        /// Runs the history catcher while its setting is on and the function is available.
        /// </summary>
        private void UpdateHistoryCatcher()
        {
            logger.Trace("UpdateHistoryCatcher");
            // Recomputed on each call, so a repeat call starts one catcher, stops and drops the
            // running one, or does nothing.
            bool wanted = ApplicationSettings.Instance.EnableHistoryCatcher && FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.HistoryCatcher, false);
            if (wanted && historyCatcher == null)
            {
                historyCatcher = new HistoryCatcher();
                historyCatcher.Start();
            }
            else if (!wanted && historyCatcher != null)
            {
                historyCatcher.Stop();
                historyCatcher = null;
            }
        }

        /// <summary>
        /// A video address copied to the clipboard goes into the download panel, and is downloaded
        /// at once with DownloadURLImmediately.
        /// </summary>
        private void ClipboardTimer_Tick(object sender, EventArgs e)
        {
            if (!ApplicationSettings.Instance.MonitorClipboard)
                return;
            string text;
            // Reading the clipboard throws when another process holds it open; that tick is then
            // skipped and the next one tries again.
            try
            {
                text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : null;
            }
            catch (Exception ex)
            {
                logger.DebugException("Clipboard", ex);
                return;
            }
            // Example: copying a link sets lastClipboardText, and the next ticks see the same text
            // and return here, so it is not added twice. The text is remembered before the handler
            // check, so non-video text is also checked only once.
            if (string.IsNullOrEmpty(text) || text == lastClipboardText)
                return;
            lastClipboardText = text;
            if (text.GetHandlerByURL() == null)
                return;
            // Without DownloadURLImmediately the link only fills the panel's address box, and the
            // user starts the download.
            downloadPanel.Url = text;
            if (ApplicationSettings.Instance.DownloadURLImmediately)
                downloadPanel.AddDownloadTask(text, true, null, DefaultProfile, null);
        }

        private static void CheckProductSite()
        {
            try
            {
                // A failure of either call is only logged at debug level; an update check that
                // throws also skips sending the usage information.
                ProductServices.CheckForUpdates(WindowAbout.CurrentVersion);
                ProductServices.SendUsageInformation(WindowAbout.CurrentVersion, LocalizationManager.UICulture.Name);
            }
            catch (Exception ex)
            {
                logger.DebugException("CheckProductSite", ex);
            }
        }

        private void mnuBatchDownload_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("mnuBatchDownload_Click");
            // The dialog's callback passes the URL, whether to show the file dialog and the
            // folder; each batch item gets DefaultProfile.
            new BatchDownload((url, showFileDialog, path) => downloadPanel.AddDownloadTask(url, showFileDialog, path, DefaultProfile, null)) { Owner = this }.ShowDialog();
        }

        private void mnuSettings_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("mnuSettings_Click");
            WindowSettings settings = new WindowSettings() { Owner = this };
            settings.HistoryCatcherSettingsChanged += (s, args) => UpdateHistoryCatcher();
            settings.ShowDialog();
            try
            {
                // The Run value is rewritten after every visit to the settings; the path is quoted
                // so that a path with spaces still starts, and DeleteValue with false does not
                // throw when the value is absent.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    if (ApplicationSettings.Instance.RunOnLoad)
                        run.SetValue("TelmeLin", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                    else
                        run.DeleteValue("TelmeLin", false);
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("RunOnLoad", ex);
            }
        }

        private void mnuRegister_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("mnuRegister_Click");
            new WindowLicense() { Owner = this }.ShowDialog();
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("mnuAbout_Click");
            new WindowAbout() { Owner = this }.ShowDialog();
        }

        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("mnuExit_Click");
            exiting = true;
            Close();
        }

        /// <summary>
        /// The close button asks, minimises to the tray or exits, as DefaultCloseAction says; Exit
        /// of the menu always exits.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            logger.Trace("Window_Closing");
            // Exit from the menu overrides the setting.
            ApplicationSettings.CloseActions action = exiting ? ApplicationSettings.CloseActions.Exit : ApplicationSettings.Instance.DefaultCloseAction;
            if (action == ApplicationSettings.CloseActions.Ask)
            {
                MessageBoxResult answer = MessageBox.Show(this, LocExtension.GetString("MinimizeToTrayQuestion"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                // Yes becomes MinimizeToTray and No becomes Exit; Cancel has already returned.
                action = answer == MessageBoxResult.Yes ? ApplicationSettings.CloseActions.MinimizeToTray : ApplicationSettings.CloseActions.Exit;
            }
            if (action == ApplicationSettings.CloseActions.MinimizeToTray)
            {
                // Cancelling keeps the window, its timer and its background work alive, and the
                // tray icon is the way back.
                e.Cancel = true;
                MinimizeToTray();
                return;
            }
            // Only a real exit stops the background work and disposes the tray icon, which would
            // otherwise stay in the notification area.
            clipboardTimer.Stop();
            feedsUpdater.Stop();
            if (historyCatcher != null)
                historyCatcher.Stop();
            if (trayIcon != null)
                trayIcon.Dispose();
        }

        private void MinimizeToTray()
        {
            // The icon is created once and reused: double-clicking restores the window and hides
            // the icon, and the next minimise shows it again.
            if (trayIcon == null)
            {
                trayIcon = new System.Windows.Forms.NotifyIcon() { Icon = System.Drawing.SystemIcons.Application, Text = LocExtension.GetString("ApplicationName") };
                trayIcon.DoubleClick += (sender, e) =>
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                    trayIcon.Visible = false;
                };
            }
            trayIcon.Visible = true;
            Hide();
        }
    }
}
