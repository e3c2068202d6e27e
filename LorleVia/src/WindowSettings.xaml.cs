/*
 * Loads application settings, conversion profiles and feed descriptions into a WPF settings
 * dialog, lets the user edit them and writes them back when OK is pressed. The constructor calls
 * FillSettingsUI, which fills the general, update, proxy, schedule and integration controls, adds
 * one options panel per target device to stackCodec, and wraps profiles and feeds in
 * BindingListView lists bound to the list boxes. The profile and feed editors share those lists:
 * selection handlers copy the selected item into the editor fields, SaveSelectedProfile and
 * SaveFeed copy the fields back, and CheckProfileSaved and CheckFeedSaved compare the two to spot
 * unsaved edits when the selection changes or the window closes. btnOK_Click assigns every
 * setting, then saves settings, profiles and feeds and closes the window. TelmeLinException
 * carries messages meant for the user, and several features are gated by
 * FunctionalityManagementCore availability checks.
 */
namespace LorleVia
{
    using System;
    using NLog;
    using System.Linq;
    using System.Web.UI;
    using System.Windows;
    using System.Globalization;
    using System.ComponentModel;
    using VD.Core;
    using VD.Core.Feeds;
    using System.Windows.Controls;
    using VD.Core.Tasks;
    using VD.Core.Integration;
    using System.Collections.Generic;
    using VD.Core.Protocols;
    using VD.Core.VideoCaching;
    using WPFLocalization;
    using Windows = System.Windows;
    using VD.Core.VideoConversion;
    using Microsoft.Windows.Controls;
    using System.Text.RegularExpressions;

    public partial class WindowSettings : Window
    {
        /// <summary>
        /// Inclusive range for the concurrent conversions field, enforced in btnOK_Click: "1" to
        /// "5" are accepted, while "0" or "6" raise a TelmeLinException that names this range.
        /// </summary>
        private const int MIN_CONCURENT_CONVERSIONS = 1;
        private const int MAX_CONCURENT_CONVERSIONS = 5;
        /// <summary>
        /// Shown when the stored value is zero or negative, and used when the field is left empty
        /// on save.
        /// </summary>
        private const int DEFAULT_CONCURENT_CONVERSIONS = 1;
        /// <summary>
        /// SaveFeed applies this with Regex.IsMatch, which has no anchors, so a match anywhere in
        /// the text passes. Text holding an http, https, ftp or file scheme followed by two slashes
        /// or two backslashes is accepted even with other words around it. Text with no such scheme
        /// fails.
        /// </summary>
        private const string URL_EXP = @"((https?|ftp|file):((//)|(\\\\))+[\w\d:#@%/;$()~_?\+-=\\\.&]*)";
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Working copy of the conversion profiles. Adds, removes and edits change only this list
        /// until btnOK_Click hands it to ConversionProfileManager. It is also the item source of
        /// cbFeedOutputFormat, so the feed format choices follow profiles added or removed here.
        /// </summary>
        private BindingListView<VideoConversionProfile> profiles;
        /// <summary>
        /// Unlike profiles, no new list is built for this one: it wraps
        /// FeedsManager.Instance.FeedDescriptions as given, and feed changes are written by
        /// FeedsManager.Instance.Save.
        /// </summary>
        private BindingListView<FeedDescription> feeds;

        /// <summary>
        /// Raised from btnOK_Click only when the stored EnableHistoryCatcher value differs after
        /// saving.
        /// </summary>
        public event EventHandler HistoryCatcherSettingsChanged;

        public WindowSettings(): this(null)
        { }

        /// <summary>
        /// tabName is compared with each TabItem's Name. A null, empty or unmatched name leaves the
        /// tab selection from the XAML. FillSettingsUI runs after InitializeComponent because it
        /// writes to the controls created there.
        /// </summary>
        public WindowSettings(string tabName)
        {
            logger.Trace("Init WindowSettings");
            InitializeComponent();

            FillSettingsUI();
            if (!string.IsNullOrEmpty(tabName))
            {
                foreach (TabItem tab in settingsTabs.Items)
                {
                    if (tab.Name == tabName)
                    {
                        // Setting SelectedItem raises settingsTabs_SelectionChanged, so a gated
                        // tab can be refused and the selection moved back.
                        settingsTabs.SelectedItem = tab;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Any exception aborts the remaining steps and shows one message. A failure while loading
        /// profiles, for example, leaves the proxy, schedule and integration fields unfilled.
        /// </summary>
        private void FillSettingsUI()
        {
            logger.Trace("FillSettingsUI");
            try
            {
                // Runs before the settings local is taken. It reads ApplicationSettings.Instance
                // itself.
                FillCheckForUpdatesSettings();
                var settings = VD.Core.ApplicationSettings.Instance;

                chkMonitorClipboard.IsChecked = settings.MonitorClipboard;
                txtDefaultDir.Text = settings.DefaultDirectory;
                txtAutoDir.Text = settings.AutomaticDirectory;
                cbLanguage.SelectedValue = settings.Language;
                // A stored value of zero or less shows an empty box, and btnOK_Click turns an
                // empty box back into 0.
                txtConcurentDownloads.Text = settings.MaxConcurentDownloads > 0 ? settings.MaxConcurentDownloads.ToString() : null;
                txtConcurentConversions.Text = settings.MaxConcurentConversions > 0 ? settings.MaxConcurentConversions.ToString() : DEFAULT_CONCURENT_CONVERSIONS.ToString();
                // Converts bytes to whole megabytes with integer division: 524288000 shows as 500,
                // while 1572864 shows as 1 and is saved back as 1048576 unless edited.
                txtCacheFolderSize.Text = (settings.MaxCacheFolderSizeBytes / 1024 / 1024).ToString();
                chkDownloadURLImmediately.IsChecked = settings.DownloadURLImmediately;
                chkShowSaveConfirmation.IsChecked = settings.ShowSaveConfirmation;
                // The combo index is the numeric value of CloseActions, and btnOK_Click casts it
                // back, so the combo items must stay in enum order.
                cbCloseButtonSettings.SelectedIndex = (int)settings.DefaultCloseAction;
                chkMonitorActivity.IsChecked = settings.ProvideUsageInformation;
                chkHistoryCatcher.IsChecked = settings.EnableHistoryCatcher;
                // When HistoryCatcher is unavailable the box is disabled, and btnOK_Click also
                // leaves the setting untouched.
                chkHistoryCatcher.IsEnabled = FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.HistoryCatcher, false);
                chkRunOnLoad.IsChecked = VD.Core.ApplicationSettings.Instance.RunOnLoad;
                // The device panels must exist before the profile list is bound: selecting the
                // first profile runs lbProfiles_SelectionChanged, which finds the panel by name
                // through GetConverter. The call order fixes the order of items in
                // cbTargetDevices.
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptions());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsPC());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsTV());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptions3GP());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsNokia());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsIPod());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsIPad());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsPSP());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsWii());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsZune());
                AddNewConverter(new VD.Core.VideoConversion.ConverterOptionsXBox360());

                // The query builds a new List from the manager's profiles, so the manager's
                // collection stays unchanged until OK.
                profiles = new BindingListView<VideoConversionProfile>(new List<VideoConversionProfile>(
                    from VideoConversionProfile item in ConversionProfileManager.Instance.Profiles
                    select item));
                lbProfiles.ItemsSource = profiles;
                // Selecting the first item raises lbProfiles_SelectionChanged, which fills the
                // profile editor.
                if (lbProfiles.Items.Count > 0) lbProfiles.SelectedIndex = 0;

                feeds = new BindingListView<FeedDescription>(FeedsManager.Instance.FeedDescriptions);
                cbFeedOutputFormat.ItemsSource = profiles;
                lbFeeds.ItemsSource = feeds;
                // When the regularity is Undefined, the combo keeps its XAML selection.
                // btnOK_Click parses SelectedValue as a string, so the values are compared as text
                // here.
                if (settings.FeedsUpdateRegularity != (int)FeedsUpdater.IntervalTypes.Undefined)
                {
                    cboFeedsUpdateRegularity.SelectedValue = settings.FeedsUpdateRegularity.ToString();
                }

                FillProxySettings();
                FillScheduleSettings();
                FillIntegrationOptions();
            }
            catch (Exception ex)
            {
                logger.DebugException("Problems with restoring settings", ex);
                MessageBox.Show(LocExtension.GetString("UnableToRestoreSettings"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary> 
        /// Integration option.  Key: Path to logo file; Value: Class Name
        /// </summary>
        private IList<Pair> AvailableIntegrationOptions
        {
            // Each read creates new option instances and a new list. Each Pair holds the logo file
            // path first and the type's full name second, in the fixed order YouTube then
            // Facebook.
            get
            {
                {
                    IList<Pair> integrationOptions = new List<Pair>();
                    CommonIntegrationOption opt;
                    opt = new YouTubeIntegrationOption();
                    integrationOptions.Add(new Pair(opt.LogoFilePath, opt.GetType().FullName));

                    opt = new FacebookIntegrationOption();
                    integrationOptions.Add(new Pair(opt.LogoFilePath, opt.GetType().FullName));

                    return integrationOptions;
                }
            }
        }

        /// <summary>
        /// Copies the scheduler flags and time window from the settings singleton into the schedule
        /// tab. btnOK_Click writes them back.
        /// </summary>
        private void FillScheduleSettings()
        {
            logger.Trace("FillScheduleSettings");
            chkScheduleEnable.IsChecked = VD.Core.ApplicationSettings.Instance.SchedulerEnabled;
            chkScheduleWeekDays.IsChecked = VD.Core.ApplicationSettings.Instance.WeekdaysDownloads;
            chkScheduleWeekEnds.IsChecked = VD.Core.ApplicationSettings.Instance.WeekendsDownloads;
            tpSchedulerFrom.Value = VD.Core.ApplicationSettings.Instance.ScheduledDownloadsFrom;
            tpSchedulerTo.Value = VD.Core.ApplicationSettings.Instance.ScheduledDownloadsTo;
            chkScheduleEnableTimeLimits.IsChecked = VD.Core.ApplicationSettings.Instance.ScheduleEnableTimeLimits;
        }

        /// <summary>
        /// A positive stored value ticks the box and maps the DAILY, WEEKLY, WEEKLY2 and MONTHLY
        /// intervals to combo indexes 0 to 3. A positive value matching none of them leaves the
        /// combo as it was. Zero or less unticks the box, and btnOK_Click stores -1 for that state.
        /// </summary>
        private void FillCheckForUpdatesSettings()
        {
            logger.Trace("FillCheckForUpdatesSettings");
            if (VD.Core.ApplicationSettings.Instance.CheckForUpdates > 0)
            {
                chkUpdates.IsChecked = true;
                if (VD.Core.ApplicationSettings.Instance.CheckForUpdates == (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.DAILY)
                {
                    cbUpdatesStyle.SelectedIndex = 0;
                }
                else if (VD.Core.ApplicationSettings.Instance.CheckForUpdates == (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.WEEKLY)
                {
                    cbUpdatesStyle.SelectedIndex = 1;
                }
                else if (VD.Core.ApplicationSettings.Instance.CheckForUpdates == (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.WEEKLY2)
                {
                    cbUpdatesStyle.SelectedIndex = 2;
                }
                else if (VD.Core.ApplicationSettings.Instance.CheckForUpdates == (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.MONTHLY)
                {
                    cbUpdatesStyle.SelectedIndex = 3;
                }
            }
            else
            {
                chkUpdates.IsChecked = false;
            }
        }

        /// <summary>
        /// The four proxy fields are disabled only when the proxy is off. When it is on they keep
        /// their XAML state. The text is filled either way, so ticking the box later reveals the
        /// stored values.
        /// </summary>
        private void FillProxySettings()
        {
            logger.Trace("FillProxySettings");
            if (VD.Core.ApplicationSettings.Instance.HttpProxyUse)
                chkUseProxy.IsChecked = true;
            else
            {
                chkUseProxy.IsChecked = false;
                txtHttpProxy.IsEnabled = txtPort.IsEnabled = txtProxyUser.IsEnabled = txtPassword.IsEnabled = false;
            }

            txtHttpProxy.Text = VD.Core.ApplicationSettings.Instance.HttpProxy;
            txtPort.Text = VD.Core.ApplicationSettings.Instance.HttpPort;
            txtProxyUser.Text = VD.Core.ApplicationSettings.Instance.ProxyUser;
            txtPassword.Text = VD.Core.ApplicationSettings.Instance.ProxyPassword;
        }

        /// <summary>
        /// Settings are assigned one by one on the shared singleton. If a later step throws, the
        /// earlier assignments stay on the in-memory instance, but Save is not reached and the
        /// window stays open.
        /// </summary>
        private void btnOK_Click(object sender, Windows.RoutedEventArgs e)
        {
            logger.Trace("btnOK_Click");
            try
            {
                // Saving the editor into the selected profile comes first, so its edits are in
                // profiles before that list is copied to ConversionProfileManager below.
                if (lbProfiles.SelectedIndex > -1)
                {
                    SaveSelectedProfile();
                }

                VD.Core.ApplicationSettings settings = VD.Core.ApplicationSettings.Instance;
                settings.MonitorClipboard = Convert.ToBoolean(chkMonitorClipboard.IsChecked);

                // With the box ticked but no combo index from 0 to 3, CheckForUpdates keeps its
                // previous value.
                if (Convert.ToBoolean(chkUpdates.IsChecked))
                {
                    if (cbUpdatesStyle.SelectedIndex == 0)
                    {
                        settings.CheckForUpdates = (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.DAILY;
                    }
                    else if (cbUpdatesStyle.SelectedIndex == 1)
                    {
                        settings.CheckForUpdates = (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.WEEKLY;
                    }
                    else if (cbUpdatesStyle.SelectedIndex == 2)
                    {
                        settings.CheckForUpdates = (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.WEEKLY2;
                    }
                    else if (cbUpdatesStyle.SelectedIndex == 3)
                    {
                        settings.CheckForUpdates = (int)VD.Core.ApplicationSettings.CheckForUpdatesIntervals.MONTHLY;
                    }
                }
                else
                {
                    // -1 means never check. FillCheckForUpdatesSettings treats any value of zero
                    // or less as unticked.
                    settings.CheckForUpdates = - 1;
                }

                // Each directory check throws for a non-empty path that does not exist, so a bad
                // path stops the save before it is stored.
                CheckDirectory(txtDefaultDir.Text);
                settings.DefaultDirectory = txtDefaultDir.Text;

                CheckDirectory(txtAutoDir.Text);
                settings.AutomaticDirectory = txtAutoDir.Text;

                int port;
                // The proxy values are rewritten only when a field or the checkbox differs from
                // the stored values. The nullable IsChecked equals the stored bool only when it
                // holds that same value.
                if (txtHttpProxy.Text != settings.HttpProxy || txtPort.Text != settings.HttpPort || txtProxyUser.Text != settings.ProxyUser || txtPassword.Text != settings.ProxyPassword
                    || chkUseProxy.IsChecked != settings.HttpProxyUse)
                {
                    // The port is stored as text: "8080" is kept as it is, while "80a" or an empty
                    // box stores null.
                    if (int.TryParse(txtPort.Text, out port))
                    {
                        settings.HttpPort = txtPort.Text;
                    }
                    else
                    {
                        settings.HttpPort = null;
                    }
                    settings.HttpProxyUse = Convert.ToBoolean(chkUseProxy.IsChecked);
                    settings.HttpProxy = txtHttpProxy.Text;
                    settings.ProxyUser = txtProxyUser.Text;
                    settings.ProxyPassword = txtPassword.Text;
                }

                settings.Language = cbLanguage.SelectedValue as string;

                // A null or non-numeric SelectedValue makes int.Parse throw, which falls into the
                // general catch and shows UnableToSaveSettings.
                settings.FeedsUpdateRegularity = int.Parse((string)cboFeedsUpdateRegularity.SelectedValue);

                settings.RunOnLoad = chkRunOnLoad.IsChecked.HasValue && chkRunOnLoad.IsChecked.Value;
                // Replaces the manager's profile list with a SerializableList built from the
                // working list, including profiles added or removed in this window.
                ConversionProfileManager.Instance.Profiles  = new VD.Core.Common.SerializableList<VD.Core.VideoConversionProfile>(profiles.List);

                settings.SchedulerEnabled = chkScheduleEnable.IsChecked.HasValue && chkScheduleEnable.IsChecked.Value;
                settings.WeekdaysDownloads = chkScheduleWeekDays.IsChecked.HasValue && chkScheduleWeekDays.IsChecked.Value;
                settings.WeekendsDownloads = chkScheduleWeekEnds.IsChecked.HasValue && chkScheduleWeekEnds.IsChecked.Value;
                settings.ScheduledDownloadsFrom = tpSchedulerFrom.Value;
                settings.ScheduledDownloadsTo = tpSchedulerTo.Value;

                // Non-numeric text makes int.Parse throw, which ends in the general catch and its
                // generic message rather than the range message below.
                settings.MaxConcurentDownloads = string.IsNullOrEmpty(txtConcurentDownloads.Text) ? 0 : int.Parse(txtConcurentDownloads.Text);
                var concurrentConversionsValue = string.IsNullOrEmpty(txtConcurentConversions.Text) ? DEFAULT_CONCURENT_CONVERSIONS : int.Parse(txtConcurentConversions.Text);
                // For example, "7" gives 7, which is above 5, so the formatted
                // InvalidSettingsValue message names the field and the range 1 to 5.
                if (concurrentConversionsValue < MIN_CONCURENT_CONVERSIONS || concurrentConversionsValue > MAX_CONCURENT_CONVERSIONS)
                {
                    throw new TelmeLinException(string.Format(LocExtension.GetString("InvalidSettingsValue"), LocExtension.GetString("ConcurrentConversionsAmount"),
                        MIN_CONCURENT_CONVERSIONS, MAX_CONCURENT_CONVERSIONS));
                }
                settings.MaxConcurentConversions = concurrentConversionsValue;
                settings.ScheduleEnableTimeLimits = chkScheduleEnableTimeLimits.IsChecked.HasValue && chkScheduleEnableTimeLimits.IsChecked.Value;

                settings.DownloadURLImmediately = chkDownloadURLImmediately.IsChecked.HasValue && chkDownloadURLImmediately.IsChecked.Value;
                settings.ShowSaveConfirmation = chkShowSaveConfirmation.IsChecked.HasValue && chkShowSaveConfirmation.IsChecked.Value;

                settings.DefaultCloseAction = (VD.Core.ApplicationSettings.CloseActions)cbCloseButtonSettings.SelectedIndex;
                settings.ProvideUsageInformation = chkMonitorActivity.IsChecked.HasValue && chkMonitorActivity.IsChecked.Value;

                // The old value is kept so the change event fires only on a real change. When the
                // feature is unavailable the value is not written, so no event fires.
                var oldEnableHistoryCatcher = settings.EnableHistoryCatcher;
                if(
                    FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.HistoryCatcher, false)
                )
                {
                    settings.EnableHistoryCatcher =
                        chkHistoryCatcher.IsChecked.HasValue && chkHistoryCatcher.IsChecked.Value;
                }
                if(oldEnableHistoryCatcher != settings.EnableHistoryCatcher)
                {
                    if(HistoryCatcherSettingsChanged != null)
                    {
                        HistoryCatcherSettingsChanged(this, new EventArgs());
                    }
                }

                //Nagging: We have to show the confirmation if there's no default folder picked
                if (!settings.ShowSaveConfirmation && string.IsNullOrEmpty(settings.DefaultDirectory))
                {
                    throw new TelmeLinException(string.Format(LocExtension.GetString("FlashDefaultFolderRequired"), LocExtension.GetString("ShowSaveConfirmation"), LocExtension.GetString("UseDefaultDirectory")));
                }

                // The field holds megabytes: "500" becomes 500 * 1024 * 1024 = 524288000 bytes.
                // Text that does not parse as a long throws.
                long maxCacheFolderSizeMegaBytes;
                if (long.TryParse(txtCacheFolderSize.Text, out maxCacheFolderSizeMegaBytes))
                {
                    settings.MaxCacheFolderSizeBytes = maxCacheFolderSizeMegaBytes * 1024 * 1024;
                }
                else
                {
                    // The key is passed as the message as it is, without a LocExtension lookup.
                    throw new TelmeLinException("InvalidMaxCacheFolderSize");
                }
                
                // Settings are saved before profiles and feeds, and the window closes only after
                // all succeed. Any exception thrown earlier in this method keeps the window open.
                settings.Save();
                // Profiles and feeds are saved only after settings.Save returns without an
                // exception.
                ConversionProfileManager.Instance.SaveProfiles();
                FeedsManager.Instance.Save();
                Close();
            }
            catch (TelmeLinException exc)
            {
                // TelmeLinException messages are already meant for the user, so they are shown as
                // they are. Any other exception gets the generic message below.
                logger.TraceException("Problems with saving settings", exc);
                MessageBox.Show(exc.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (Exception ex)
            {
                logger.DebugException("Problems with saving settings", ex);
                MessageBox.Show(LocExtension.GetString("UnableToSaveSettings"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void btnDefaultDir_Click(object sender, Windows.RoutedEventArgs e)
        {
            logger.Trace("btnDefaultDir_Click");
            GetPath(txtDefaultDir);
        }

        /// <summary>
        /// Enables or disables the four proxy fields to match the checkbox, as FillProxySettings
        /// does on load.
        /// </summary>
        private void chkUseProxy_Click(object sender, Windows.RoutedEventArgs e)
        {
            logger.Trace("chkUseProxy_Click");
            if (chkUseProxy.IsChecked.HasValue && chkUseProxy.IsChecked.Value)
            {
                txtHttpProxy.IsEnabled = txtPort.IsEnabled = txtProxyUser.IsEnabled = txtPassword.IsEnabled = true;
            }
            else
            {
                txtHttpProxy.IsEnabled = txtPort.IsEnabled = txtProxyUser.IsEnabled = txtPassword.IsEnabled = false;
            }
        }

        private void btnAutoDir_Click(object sender, Windows.RoutedEventArgs e)
        {
            logger.Trace("btnAutoDir_Click");
            GetPath(txtAutoDir);
        }

        /// <summary>
        /// The selected ComboBoxItem's Tag holds a culture name, and the new UI culture takes
        /// effect at once, before OK is pressed. No added item, or an empty Tag, falls back to the
        /// installed UI culture.
        /// </summary>
        private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && !string.IsNullOrEmpty((e.AddedItems[0] as ComboBoxItem).Tag as string))
            {
                LocalizationManager.UICulture = new CultureInfo((string)(e.AddedItems[0] as ComboBoxItem).Tag);
            }
            else
            {
                LocalizationManager.UICulture = CultureInfo.InstalledUICulture;
            }
        }

        /// <summary>
        /// Folder browsing for every path box goes through UIHelper.GetFolder with the box to fill.
        /// </summary>
        private void GetPath(TextBox targetBox)
        {
            UIHelper.GetFolder(targetBox);
        }

        /// <summary>
        /// The new profile gets a fresh Guid identity and an Undefined device. Selecting the last
        /// item then raises lbProfiles_SelectionChanged to load it into the editor.
        /// </summary>
        private void btnNewProfile_Click(object sender, Windows.RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.VideoOutputProfiles, true, this))
            {
                profiles.Add(new VD.Core.VideoConversionProfile() { Name = LocExtension.GetString("DefaultProfileName"), Identity = Guid.NewGuid().ToString(), TargetDevice = VD.Core.VideoConversionProfile.TargetDevices.Undefined });
                lbProfiles.SelectedIndex = lbProfiles.Items.Count - 1;
            }
        }

        /// <summary>
        /// Removes by the list box index, which matches the index in profiles because the list box
        /// is bound to that list.
        /// </summary>
        private void btnDeleteProfile_Click(object sender, Windows.RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.VideoOutputProfiles, true, this) && lbProfiles.SelectedIndex >= 0 && profiles.Count > 0)
            {
                profiles.RemoveAt(lbProfiles.SelectedIndex);
            }
        }

        /// <summary>
        /// Editor errors from SaveSelectedProfile are logged to the application log and shown. The
        /// profile change stays in memory until OK saves the profiles.
        /// </summary>
        private void btnSaveProfile_Click(object sender, Windows.RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.VideoOutputProfiles, true, this))
            {
                try
                {
                    SaveSelectedProfile();
                }
                catch (TelmeLinException ex)
                {
                    VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                    {
                        Type = VD.Core.ErrorManagement.LogItemType.Error,
                        Description = ex.Message,
                        Occurred = DateTime.Now,
                        Exception = ex
                    });
                    MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }

        /// <summary>
        /// Returns true only when the editor fields match the profile and the selected device
        /// panel's computed parameters match its stored codec values. With no matching panel it
        /// returns false, which callers treat as unsaved.
        /// </summary>
        private bool CheckProfileSaved(VideoConversionProfile profile)
        {
            VD.Core.VideoConversion.ConverterOptions conv = GetConverter(cbTargetDevices.SelectedValue);
            if (conv == null)
            {
                return false;
            }
            // Built from the panel's current settings under the profile's stored name, so a codec
            // change in the panel makes the comparison below fail.
            var conversionProfile = conv.ConversionProfile(profile.Name);

            if (profile.Name == txtProfileName.Text && profile.TargetDevice == (VD.Core.VideoConversionProfile.TargetDevices)cbTargetDevices.SelectedValue)
            {
                // An empty box and a null FileLocation count as equal. Quality is compared by
                // parsing the combo's SelectedValue text, and a null selection counts as unsaved.
                if ((string.IsNullOrEmpty(profile.FileLocation) && string.IsNullOrEmpty(txtProfileFileLocation.Text) || profile.FileLocation == txtProfileFileLocation.Text) &&
                     (cbPreferedQuality.SelectedValue != null && profile.PreferedQuality == int.Parse(cbPreferedQuality.SelectedValue.ToString())) &&
                    profile.VolumeLevel == (int)volSlider.Value &&
                    profile.AudioBitrate == conversionProfile.AudioBitrate && profile.AudioCodec == conversionProfile.AudioCodec &&
                    profile.FileFormat == conversionProfile.FileFormat && profile.Height == conversionProfile.Height &&
                    profile.VideoBitrate == conversionProfile.VideoBitrate && profile.VideoCodec == conversionProfile.VideoCodec &&
                    profile.Width == conversionProfile.Width)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the editor fields into the selected profile. An invalid or missing converter, a
        /// missing directory, or no quality throws TelmeLinException. With no selected profile,
        /// nothing is written.
        /// </summary>
        private void SaveSelectedProfile()
        {
            // Called here with false, whereas the button handlers pass true and this window.
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.VideoOutputProfiles, false, this))
            {
                VD.Core.VideoConversion.ConverterOptions conv = GetConverter(cbTargetDevices.SelectedValue);
                // The device and converter checks run before the null-profile return, so an
                // invalid panel throws even when no profile is selected.
                if (conv == null)
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidTargetDeviceSpecified"));
                }
                else if (!conv.IsValid)
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidConversionParametersSpecified"));
                }

                VideoConversionProfile profile = lbProfiles.SelectedItem as VideoConversionProfile;
                if (profile == null)
                {
                    return;
                }
                // Name and TargetDevice are written before the directory and quality checks, so a
                // later throw leaves these two already changed on the profile.
                profile.Name = txtProfileName.Text;
                profile.TargetDevice = (VD.Core.VideoConversionProfile.TargetDevices)cbTargetDevices.SelectedValue;

                CheckDirectory(txtProfileFileLocation.Text);
                profile.FileLocation = txtProfileFileLocation.Text;

                if (cbPreferedQuality.SelectedValue == null)
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidQualitySpecified"));
                }
                // SelectedValue is parsed through its text form, so a value whose text is not an
                // integer throws a FormatException here rather than a TelmeLinException.
                profile.PreferedQuality = int.Parse(cbPreferedQuality.SelectedValue.ToString());
                profile.VolumeLevel = (int)volSlider.Value;

                if (conv != null)
                {
                    // The name just typed is passed in, and pp.Name is then assigned back to the
                    // profile. If pp is null, the codec fields and CreationDate keep their old
                    // values.
                    var pp = conv.ConversionProfile(profile.Name);
                    if (profile != null && pp != null)
                    {
                        profile.AudioBitrate = pp.AudioBitrate;
                        profile.AudioCodec = pp.AudioCodec;
                        profile.FileFormat = pp.FileFormat;
                        profile.Height = pp.Height;
                        profile.Name = pp.Name;
                        profile.VideoBitrate = pp.VideoBitrate;
                        profile.VideoCodec = pp.VideoCodec;
                        profile.Width = pp.Width;
                        // CreationDate is reset on every successful save of the codec values.
                        profile.CreationDate = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Empty or null paths pass, so optional folders may stay blank. Only a non-empty path that
        /// does not exist throws, with the path inserted into the message.
        /// </summary>
        private void CheckDirectory(string dir)
        {
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                throw new TelmeLinException(string.Format(LocExtension.GetString("SpecifiedPathNotExists"), dir));
            }
        }

        /// <summary>
        /// Hides the editor when nothing is selected. Setting cbTargetDevices.SelectedValue raises
        /// cbTargetDevices_SelectionChanged, which shows the panel and resets it with SetUI(null).
        /// SetUI(profile) runs afterwards, so the profile's values win.
        /// </summary>
        private void lbProfiles_SelectionChanged(object sender, Windows.Controls.SelectionChangedEventArgs e)
        {
            ProfileParameters.Visibility = lbProfiles.SelectedIndex >= 0 ? Windows.Visibility.Visible : Windows.Visibility.Hidden;

            if (lbProfiles.SelectedIndex >= 0)
            {
                VideoConversionProfile profile = lbProfiles.Items[lbProfiles.SelectedIndex] as VideoConversionProfile;
                txtProfileName.Text = profile.Name;
                txtProfileFileLocation.Text = profile.FileLocation;
                volSlider.Value = profile.VolumeLevel;
                cbTargetDevices.SelectedValue = profile.TargetDevice;
                cbPreferedQuality.SelectedValue = profile.PreferedQuality;
                VD.Core.VideoConversion.ConverterOptions conv = GetConverter(profile.TargetDevice);
                conv.SetUI(profile);
            }
        }

        /// <summary>
        /// Hides every device panel, then shows the one for the chosen item and resets it with
        /// SetUI(null), so a single panel is visible at a time.
        /// </summary>
        private void cbTargetDevices_SelectionChanged(object sender, Windows.Controls.SelectionChangedEventArgs e)
        {
            foreach (UIElement child in stackCodec.Children)
            {
                child.Visibility = Windows.Visibility.Hidden;
            }

            if (cbTargetDevices.SelectedIndex >= 0)
            {
                // The item's Tag holds the device enum value set in AddNewConverter.
                VD.Core.VideoConversion.ConverterOptions conv = GetConverter((cbTargetDevices.Items[cbTargetDevices.SelectedIndex] as ComboBoxItem).Tag);
                conv.Visibility = Windows.Visibility.Visible;
                conv.SetUI(null);
            }
        }

        /// <summary>
        /// Turns the device enum into its name and looks it up in stackCodec's name scope. For null
        /// input, or a name with no registered ConverterOptions, it returns null, so only panels
        /// registered under the enum name are found.
        /// </summary>
        private VD.Core.VideoConversion.ConverterOptions GetConverter(object targetDevice)
        {
            if (targetDevice != null)
            {
                return stackCodec.FindName(Enum.GetName(typeof(VD.Core.VideoConversionProfile.TargetDevices), targetDevice)) as VD.Core.VideoConversion.ConverterOptions;
            }

            return null;
        }

        /// <summary>
        /// A panel without a name takes the name of its device enum value, which is what
        /// GetConverter looks up. A name already registered is skipped, so each name adds one combo
        /// item, one hidden panel and one name-scope entry.
        /// </summary>
        private void AddNewConverter(VD.Core.VideoConversion.ConverterOptions converter)
        {
            if (string.IsNullOrEmpty(converter.Name)) converter.Name = Enum.GetName(typeof(VD.Core.VideoConversionProfile.TargetDevices), converter.TargetDevice);
            if (this.stackCodec.FindName(converter.Name) == null)
            {
                cbTargetDevices.Items.Add(new ComboBoxItem() { Tag = converter.TargetDevice, Content = converter.Name });
                converter.Visibility = Windows.Visibility.Hidden;
                stackCodec.Children.Add(converter);
                stackCodec.RegisterName(converter.Name, converter);
            }
        }

        private void btnProfileFileLocation_Click(object sender, Windows.RoutedEventArgs e)
        {
            GetPath(txtProfileFileLocation);
        }

        /// <summary>
        /// When a gated tab's feature is unavailable, the tab is disabled for the rest of this
        /// window's life and the selection moves back to the previous tab, or to the first when
        /// there was none. Moving the selection raises this handler again for that tab. The
        /// IsEnabled test keeps a tab already disabled here from prompting again.
        /// </summary>
        private void settingsTabs_SelectionChanged(object sender, Windows.Controls.SelectionChangedEventArgs e)
        {
            TabItem selectedTab = settingsTabs.SelectedItem as TabItem;
            if (selectedTab != null)
            {
                string tag = selectedTab.Tag as string;
                if (tag == "Connections" && selectedTab.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.Proxy, true, this))
                    {
                        e.Handled = true;
                        selectedTab.IsEnabled = false;
                        if (e.RemovedItems.Count > 0)
                        {
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0;
                        }
                    }
                }
                else if (tag == "OutputProfiles" && selectedTab.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.OutputProfiles, true, this))
                    {
                        e.Handled = true;
                        selectedTab.IsEnabled = false;
                        if (e.RemovedItems.Count > 0)
                        {
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0;
                        }
                    }
                }
                else if (tag == "Scheduler" && selectedTab.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.Scheduler, true, this))
                    {
                        e.Handled = true;
                        selectedTab.IsEnabled = false;
                        if (e.RemovedItems.Count > 0)
                        {
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0;
                        }
                    }
                }
                else if(tag == "Rss" && selectedTab.IsEnabled)
                {
                    if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssDownload, true, this))
                    {
                        e.Handled = true;
                        selectedTab.IsEnabled = false;
                        if (e.RemovedItems.Count > 0)
                        {
                            settingsTabs.SelectedItem = e.RemovedItems[0];
                        }
                        else
                        {
                            settingsTabs.SelectedIndex = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While tasks are active the user chooses: Yes suspends the task manager, stops active
        /// tasks, clears the cache and resumes. No clears without stopping, and Cancel does
        /// nothing. With no active tasks the cache is cleared at once.
        /// </summary>
        private void btnClearCache_Click(object sender, Windows.RoutedEventArgs e)
        {
            TaskManager taskManager = TaskManager.Instance;
            if (taskManager.IsActive)
            {
                var result = MessageBox.Show(LocExtension.GetString("ClearCacheConfirmation"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Yes)
                {
                    taskManager.Suspend();
                    taskManager.StopAllActiveTasks();
                    VideoCache.Instance.ClearCache();
                    taskManager.Resume();
                }
                else if (result == MessageBoxResult.No)
                {
                    VideoCache.Instance.ClearCache();
                }
            }
            else
            {
                VideoCache.Instance.ClearCache();
            }
        }

        /// <summary>
        /// Adds a default feed to the list. It is not written to FeedsManager until it is saved.
        /// </summary>
        private void btnNewFeed_Click(object sender, Windows.RoutedEventArgs e)
        {
            CreateNewFeed();
        }

        /// <summary>
        /// Removes by the list box index, which matches feeds because lbFeeds is bound to it. The
        /// removal is written when feeds are next saved.
        /// </summary>
        private void btnDeleteFeed_Click(object sender, Windows.RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssDownload, true, this) && lbFeeds.SelectedIndex >= 0 && feeds.Count > 0)
            {
                feeds.RemoveAt(lbFeeds.SelectedIndex);
            }
        }

        /// <summary>
        /// With no feed selected, Save creates a default feed, fills it from the form and adds it
        /// to the list only if SaveFeed does not throw; the list is then written with it.
        /// </summary>
        private void btnSaveFeed_Click(object sender, Windows.RoutedEventArgs e)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssDownload, true, this))
            {
                try
                {
                    if (lbFeeds.Items.Count == 0 || lbFeeds.SelectedItem == null)
                    {
                        // The first profile's identity becomes the default output format, or null
                        // when there are no profiles.
                        string firstFormat = cbFeedOutputFormat.Items.Count > 0 ? (cbFeedOutputFormat.Items[0] as VD.Core.VideoConversionProfile).Identity : null;
                        FeedDescription feedDesc = new FeedDescription()
                            {
                                Name = LocExtension.GetString("DefaultFeedName"),
                                AutoDownload = false,
                                ConversionProfileIdentity = firstFormat
                            };
                        SaveFeed(feedDesc);
                        feeds.Add(feedDesc);
                        // SaveFeed already saved before the feed was in the list, so a second save
                        // is needed to write the added feed.
                        VD.Core.Feeds.FeedsManager.Instance.Save();
                        lbFeeds.SelectedIndex = lbFeeds.Items.Count - 1;
                    }
                    else
                    {
                        SaveFeed(lbFeeds.SelectedItem as FeedDescription);
                    }
                }
                catch (TelmeLinException ex)
                {
                    VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                    {
                        Type = VD.Core.ErrorManagement.LogItemType.Error,
                        Description = ex.Message,
                        Occurred = DateTime.Now,
                        Exception = ex
                    });
                    MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }

        /// <summary>
        /// The new feed has no Location yet, so CheckFeedSaved reports it as unsaved until SaveFeed
        /// sets the URL.
        /// </summary>
        private void CreateNewFeed()
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssDownload, true, this))
            {
                string firstFormat = cbFeedOutputFormat.Items.Count > 0 ? (cbFeedOutputFormat.Items[0] as VD.Core.VideoConversionProfile).Identity : null;
                feeds.Add(new FeedDescription() { Name = LocExtension.GetString("DefaultFeedName"), AutoDownload = false, ConversionProfileIdentity = firstFormat });
                lbFeeds.SelectedIndex = lbFeeds.Items.Count - 1;
            }
        }

        private void btnFeedFileLocation_Click(object sender, Windows.RoutedEventArgs e)
        {
            GetPath(txtFeedFileLocation);
        }

        /// <summary>
        /// Before loading the new selection, the editor still holds the previous feed's values, so
        /// comparing them with the removed feed finds unsaved edits. The Contains check skips a
        /// feed that was just deleted. A failed save only shows the message, and the selection
        /// change goes ahead.
        /// </summary>
        private void lbFeeds_SelectionChanged(object sender, Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.RemovedItems != null && e.RemovedItems.Count > 0)
            {
                var desc = e.RemovedItems[0] as FeedDescription;
                if (desc != null && feeds.Contains(desc))
                {
                    if (!CheckFeedSaved(desc))
                    {
                        if (MessageBox.Show(LocExtension.GetString("NotSavedWarning"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                SaveFeed(e.RemovedItems[0] as FeedDescription);
                            }
                            catch (TelmeLinException ex)
                            {
                                MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                        }
                    }
                }
            }

            if (lbFeeds.SelectedIndex >= 0)
            {
                FeedDescription feed = lbFeeds.Items[lbFeeds.SelectedIndex] as FeedDescription;
                txtFeedName.Text = feed.Name;
                txtFeedFileLocation.Text = feed.DefaultLocation;
                // A feed without a Location shows an empty URL box.
                txtFeedURL.Text = feed.Location == null ? null : feed.Location.URL;
                dpRssDownloadSince.SelectedDate = feed.DownloadSince;

                int formatIndex;
                // Finds the combo index of the profile whose Identity matches the feed's. A
                // missing identity, an unknown identity or any exception during the lookup falls
                // back to index 0, the first profile.
                if (!string.IsNullOrEmpty(feed.ConversionProfileIdentity) && cbFeedOutputFormat.Items.Count > 0)
                {
                    try
                    {
                        var conversionProfile = cbFeedOutputFormat.Items.Cast<VD.Core.VideoConversionProfile>().FirstOrDefault(
                            vcp => vcp.Identity == feed.ConversionProfileIdentity);
                        if (conversionProfile != null)
                        {
                            formatIndex = cbFeedOutputFormat.Items.IndexOf(conversionProfile);
                        }
                        else
                        {
                            formatIndex = 0;
                        }
                    }
                    catch { formatIndex = 0; }
                }
                else
                {
                    formatIndex = 0;
                }
                cbFeedOutputFormat.SelectedIndex = formatIndex;
                chkAutoDownloadFeed.IsChecked = feed.AutoDownload;
            }
        }

        /// <summary>
        /// A feed whose Location is null counts as unsaved. AutoDownload is compared with the
        /// checkbox, and an unset checkbox counts as false.
        /// </summary>
        bool CheckFeedSaved(FeedDescription feed)
        {
            if (feed.Name == txtFeedName.Text && 
                feed.DefaultLocation == txtFeedFileLocation.Text && 
                feed.Location != null && feed.Location.URL == txtFeedURL.Text && 
                feed.DownloadSince == dpRssDownloadSince.SelectedDate &&
                feed.ConversionProfileIdentity == (cbFeedOutputFormat.SelectedItem as VD.Core.VideoConversionProfile).Identity && 
                feed.AutoDownload == (chkAutoDownloadFeed.IsChecked.HasValue && chkAutoDownloadFeed.IsChecked.Value))
            {
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Name and URL are always required. DefaultLocation and ConversionProfileIdentity are also
        /// required, but only when AutoDownload is set.
        /// </summary>
        bool ValidateFeed(FeedDescription feed)
        {
            return !string.IsNullOrEmpty(feed.Name) &&
                    feed.Location != null && !string.IsNullOrEmpty(feed.Location.URL) &&
                    (!feed.AutoDownload || (feed.AutoDownload && !string.IsNullOrEmpty(feed.DefaultLocation) && !string.IsNullOrEmpty(feed.ConversionProfileIdentity)));
        }

        /// <summary>
        /// Checks every feed in the list box and shows one message for each invalid feed instead of
        /// stopping at the first.
        /// </summary>
        bool ValidateAllFeeds()
        {
            bool result = true;
            foreach (FeedDescription item in lbFeeds.Items)
            {
                if (!ValidateFeed(item))
                {
                    MessageBox.Show(string.Format(LocExtension.GetString("FeedInvalid"), item.Name), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Fields are copied onto the feed before the URL checks, so a throw or a failed validation
        /// leaves the name, folder, location and date already changed on the object without a
        /// FeedsManager save.
        /// </summary>
        private void SaveFeed(FeedDescription feed)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssDownload, false, this))
            {
                if (feed == null) return;

                feed.Name = txtFeedName.Text;
                CheckDirectory(txtFeedFileLocation.Text);
                feed.DefaultLocation = txtFeedFileLocation.Text;
                feed.Location = new VD.Core.ResourceLocation(txtFeedURL.Text);
                feed.DownloadSince = dpRssDownloadSince.SelectedDate;
                if (string.IsNullOrEmpty(txtFeedURL.Text))
                {
                    throw new TelmeLinException(LocExtension.GetString("UrlParamRequired"));
                }
                else if (!Regex.IsMatch(txtFeedURL.Text, URL_EXP))
                {
                    throw new TelmeLinException(LocExtension.GetString("InvalidRssURL"));
                }
                // The format comes from the combo's selected profile, so a selection is required
                // at this point.
                feed.ConversionProfileIdentity = (cbFeedOutputFormat.SelectedItem as VD.Core.VideoConversionProfile).Identity;
                feed.AutoDownload = chkAutoDownloadFeed.IsChecked.HasValue && chkAutoDownloadFeed.IsChecked.Value;
                if (feed.AutoDownload && string.IsNullOrEmpty(txtFeedFileLocation.Text))
                {
                    throw new TelmeLinException(LocExtension.GetString("DownloadFeedAutomaticallyError"));
                }
                // A failed validation shows its message and returns without throwing, so callers
                // carry on as if the save had worked, and FeedsManager.Save is skipped.
                if (!ValidateFeed(feed))
                {
                    MessageBox.Show(string.Format(LocExtension.GetString("FeedInvalid"), feed.Name), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                VD.Core.Feeds.FeedsManager.Instance.Save();
            }
        }

        /// <summary>
        /// Offers to save the selected feed and profile when they differ from the editor. A
        /// TelmeLinException from that save cancels closing. Other exceptions are logged and
        /// closing goes on. Closing is cancelled whenever any feed in the list fails validation.
        /// The profile check is gated by OutputProfiles, while SaveSelectedProfile checks
        /// VideoOutputProfiles.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!e.Cancel)
            {
                bool feedCheck = lbFeeds.SelectedIndex >= 0 && FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RssDownload, false, this) && !CheckFeedSaved(lbFeeds.SelectedItem as FeedDescription);
                bool profileCheck = lbProfiles.SelectedIndex >= 0 && FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.OutputProfiles, false, this) && !CheckProfileSaved(lbProfiles.SelectedItem as VideoConversionProfile);
                if(feedCheck || profileCheck)
                {
                    if(MessageBox.Show(LocExtension.GetString("NotSavedWarning"), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation)
                        == MessageBoxResult.Yes
                    )
                    {
                        try
                        {
                            if(feedCheck)
                            {
                                SaveFeed(lbFeeds.SelectedItem as FeedDescription);
                            }
                            if(profileCheck)
                            {
                                SaveSelectedProfile();
                            }
                        }
                        catch (TelmeLinException ex)
                        {
                            e.Cancel = true;
                            MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                        catch (Exception ex)
                        {
                            VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                            {
                                Type = VD.Core.ErrorManagement.LogItemType.Error,
                                Description = ex.Message,
                                Occurred = DateTime.Now,
                                Exception = ex
                            });
                        }
                    }
                }
            }
            // This runs even when closing was already cancelled, so invalid feeds are reported on
            // every attempt to close.
            e.Cancel = e.Cancel || !ValidateAllFeeds();
        }

        /// <summary>
        /// Tests the values now in the fields, not the stored settings. A port that does not parse
        /// leaves ProxyPort at its default. An exception counts as a failed test.
        /// </summary>
        private void btnTestProxy_Click(object sender, Windows.RoutedEventArgs e)
        {
            HttpFtpProtocolParametersSettingsProxy proxySettings = new HttpFtpProtocolParametersSettingsProxy();
            proxySettings.UseProxy = (chkUseProxy.IsChecked.HasValue && chkUseProxy.IsChecked.Value);
            proxySettings.ProxyAddress = txtHttpProxy.Text;
            int port;
            if (int.TryParse(txtPort.Text, out port))
                proxySettings.ProxyPort = port;
            proxySettings.ProxyUserName = txtProxyUser.Text;
            proxySettings.ProxyPassword = txtPassword.Text;
            try
            {
                var test = new HttpTestProtocolProvider(proxySettings);
                if (test.TestProxy())
                {
                    MessageBox.Show(LocExtension.GetString("ProxyTestSuccess"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show(LocExtension.GetString("ProxyTestFailed"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch(Exception ex)
            {
                logger.TraceException("Proxy check error", ex);
                MessageBox.Show(LocExtension.GetString("ProxyTestFailed"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Signs the integration option of the template in with the login and password shown.
        /// </summary>
        private void IntegrationSignIn_Click(object sender, Windows.RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // The password comes from the first PasswordBox among the button's siblings in its
            // parent panel. This lookup sits outside the try, so it is not covered by the catch
            // below.
            string password = ((Panel)button.Parent).Children.OfType<PasswordBox>().First().Password;
            try
            {
                // Any DataContext other than the YouTube option is cast to the Facebook option.
                // Only a TelmeLinException from sign-in is caught and shown.
                if (button.DataContext is YouTubeIntegrationOption)
                    ((YouTubeIntegrationOption)button.DataContext).SignIn(password);
                else
                    ((FacebookIntegrationOption)button.DataContext).SignIn(password);
                MessageBox.Show(LocExtension.GetString("SignedIn"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (TelmeLinException ex)
            {
                MessageBox.Show(ex.Message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void FillIntegrationOptions()
        {
            InitYouTubeIntegrationOption();
            InitFacebookIntegrationOption();
        }

        /// <summary>
        /// Replaces any stored YouTube option with a new instance built from its
        /// IntegrationSettings, or with a fresh one when none is stored. The same instance is kept
        /// in the settings dictionary and shown as the tab content, so edits made in the tab are
        /// saved with the settings on OK. Removing before adding keeps the Add from meeting an
        /// existing key.
        /// </summary>
        private void InitYouTubeIntegrationOption()
        {
            //YouTube
            VD.Core.ApplicationSettings settings = VD.Core.ApplicationSettings.Instance;
            string optName = typeof(YouTubeIntegrationOption).Name;
            YouTubeIntegrationOption yt;
            if (!settings.IntegrationOptions.ContainsKey(optName))
            {
                yt = new YouTubeIntegrationOption();
            }
            else
            {
                yt = new YouTubeIntegrationOption(settings.IntegrationOptions[optName].IntegrationSettings);
                settings.IntegrationOptions.Remove(optName);
            }
            settings.IntegrationOptions.Add(optName, yt);
            tabIntegrationYoutube.Content = yt;
        }

        /// <summary>
        /// Follows the same steps as the YouTube option, under the Facebook option's type name,
        /// with the instance shared between the settings dictionary and the Facebook tab.
        /// </summary>
        private void InitFacebookIntegrationOption()
        {
            //Facebook
            VD.Core.ApplicationSettings settings = VD.Core.ApplicationSettings.Instance;
            string optName = typeof(FacebookIntegrationOption).Name;
            FacebookIntegrationOption fb;
            if (!settings.IntegrationOptions.ContainsKey(optName))
            {
                fb = new FacebookIntegrationOption();
            }
            else
            {
                fb = new FacebookIntegrationOption(settings.IntegrationOptions[optName].IntegrationSettings);
                settings.IntegrationOptions.Remove(optName);
            }
            settings.IntegrationOptions.Add(optName, fb);
            tabIntegrationFacebook.Content = fb;
        }
    }
}
