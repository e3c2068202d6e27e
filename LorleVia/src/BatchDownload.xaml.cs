/*
 * Collects a list of video links, an output directory, a conversion profile and, when merging, a
 * target file, then hands the batch to a BatchAddProcess window. The constructor loads the
 * profiles into the format box and fills the directory from the selected profile's location.
 * Playlist links can be appended to the links box, and the merge file is chosen with a save dialog
 * whose extension follows the selected profile. OK checks the inputs and starts either a plain
 * download or a merge. This window is disabled while the process window starts, and closes once
 * the batch call returns.
 */
namespace LorleVia
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Shapes;
    using VD.Core;
    using VD.Core.ErrorManagement;
    using VD.Core.VideoConversion;
    using System.Windows.Forms;
    using NLog;

    // --------------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// Interaction logic for BatchDownload.xaml
    /// </summary>
    public partial class BatchDownload : Window
    {
        /// <summary>
        /// Callback signature for a single download: the link, whether a file dialog is shown, and
        /// the target path.
        /// </summary>
        public delegate void Download(string url, bool showFileDialog, string path);
        public Download DownloadProcedure { get; private set; }

        /// <summary>
        /// Class-level NLog logger for trace and debug output from this window.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Initializes a new instance of the Download window.
        /// </summary>
        public BatchDownload(Download downloadProcedure)
        {
            logger.Trace("Init BatchDownload");
            this.InitializeComponent();
            this.DownloadProcedure = downloadProcedure;
            // A null procedure throws ArgumentNullException once the components are initialized,
            // so the window is never created.
            if (downloadProcedure == null)
            {
                throw new ArgumentNullException("downloadProcedure");
            }

            this.cbOutputFormat.ItemsSource = ConversionProfileManager.Instance.Profiles;
            // Reads SelectedConversionProfile, which falls back to the second profile when none is
            // selected yet, so the profile list must already hold at least two items here.
            this.txtDirectory.Text = this.GetDefaultTargetPath(this.SelectedConversionProfile.FileLocation);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnOk_Click");                       
            // IsChecked is a nullable bool, so only an explicit false takes the plain download
            // branch; true or null go to the merge branch.
            if (chkMergeFiles.IsChecked == false)
            {
                // The output directory is tested first, as in the merge branch; the message shown
                // below asks for it.
                if (!string.IsNullOrEmpty(txtDirectory.Text))
                {
                    if (System.IO.Directory.Exists(txtDirectory.Text))
                    {
                        try
                        {
                            BatchAddProcess batchProcess = new BatchAddProcess();
                            batchProcess.Owner = this;
                            // This window is disabled before the process window is shown, so no
                            // second OK can start while the batch is being queued.
                            this.IsEnabled = false;
                            batchProcess.Show();

                            // The raw links text, the directory and the profile go to the process
                            // window, which does the parsing and downloading; this window closes
                            // only if the call returns without throwing.
                            batchProcess.DownloadBatchList(txtLinks.Text, txtDirectory.Text, this.SelectedConversionProfile);
                            this.Close();
                        }
                        catch (Exception exc)
                        {
                            logger.DebugException("btnOk_Click", exc);
                            // Errors also go to the application's own error log, so they show up
                            // in its log view as well as in NLog.
                            VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem() { Type = LogItemType.Error, Description = exc.Message, Occurred = DateTime.Now, Exception = exc });
                        }
                        finally
                        {
                            this.IsEnabled = true;
                        }
                    }
                    else
                    {
                        logger.Trace("Output directory does not exists");
                        System.Windows.MessageBox.Show(WPFLocalization.LocExtension.GetString("InvalidOutputDirectory"), WPFLocalization.LocExtension.GetString("ApplicationName"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    }
                }
                else
                {
                    logger.Trace("Please, select output directory");
                    System.Windows.MessageBox.Show(WPFLocalization.LocExtension.GetString("SelectOutputDirectory"), WPFLocalization.LocExtension.GetString("ApplicationName"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                } 
            }
            else
            {
                // The merge branch checks, in order, a non-empty directory, that the directory
                // exists and a merge file name; each failure shows one message and stops.
                if (string.IsNullOrEmpty(txtDirectory.Text))
                {
                    System.Windows.MessageBox.Show(WPFLocalization.LocExtension.GetString("SelectOutputDirectory"), WPFLocalization.LocExtension.GetString("ApplicationName"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
                else
                {
                    if (!System.IO.Directory.Exists(txtDirectory.Text))
                    {
                        System.Windows.MessageBox.Show(WPFLocalization.LocExtension.GetString("InvalidOutputDirectory"), WPFLocalization.LocExtension.GetString("ApplicationName"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                        return;
                    }

                    if (string.IsNullOrEmpty(txtMergeFile.Text))
                    {
                        System.Windows.MessageBox.Show(WPFLocalization.LocExtension.GetString("SpecifyMergeFile"), WPFLocalization.LocExtension.GetString("ApplicationName"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                        return;
                    }

                    // As in the non-merge path, an exception from MergeBatchList is logged and the
                    // finally block re-enables this window.
                    try
                    {
                        BatchAddProcess batchProcess = new BatchAddProcess();
                        batchProcess.Owner = this;
                        this.IsEnabled = false;
                        batchProcess.Show();

                        // Same sequence as the plain download, but the links are merged into the
                        // single file named in txtMergeFile.
                        batchProcess.MergeBatchList(txtLinks.Text, txtDirectory.Text, txtMergeFile.Text, SelectedConversionProfile);
                        this.Close();
                    }
                    catch (Exception exc)
                    {
                        logger.DebugException("btnOk_Click", exc);
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem() { Type = LogItemType.Error, Description = exc.Message, Occurred = DateTime.Now, Exception = exc });
                    }
                    finally
                    {
                        this.IsEnabled = true;
                    }
                }
            }
            
        }

        /// <summary>
        /// Returns selected conversion profile.
        /// </summary>
        private VideoConversionProfile SelectedConversionProfile
        {
            get
            {
                VideoConversionProfile res = this.cbOutputFormat.SelectedItem as VideoConversionProfile;
                if (res == null)
                {
                    // Without a selection the second item of the combo box is used; with fewer
                    // than two items the indexer throws.
                    res = (VideoConversionProfile)this.cbOutputFormat.Items[1];
                }

                return res;
            }
        }

        private void btnFolder_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnFolder_Click");
            // UIHelper.GetFolder is given the text box so that it can write the chosen folder into
            // it.
            UIHelper.GetFolder(this.txtDirectory);
        }

        // --------------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Gets the default target path for saving file. The given path is created when it does not exist; without a path the default directory from the settings is returned.
        /// </summary>
        /// <returns>the path that we can use for saving file</returns>
        private string GetDefaultTargetPath(string converterPath)
        {
            // The result comes from the first source that is set: the given path, which is created
            // if missing; otherwise the settings' default directory, returned unchecked. If
            // neither is set, the result is null.
            string targetPath = null;
            if (!string.IsNullOrEmpty(converterPath))
            {
                targetPath = converterPath;
            }
            else if (!string.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
            {
                return ApplicationSettings.Instance.DefaultDirectory;
            }

            if (!string.IsNullOrEmpty(targetPath) && !Directory.Exists(targetPath))
            {
                try
                {
                    // A failure to create the directory is only traced; the path is returned
                    // anyway, and the existence checks in btnOk_Click catch it later.
                    Directory.CreateDirectory(targetPath);
                }
                catch (Exception exc)
                {
                    logger.TraceException("DefaultTargetPath", exc);
                }
            }

            return targetPath;
        }

        /// <summary>
        /// Processes the cancel button
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">routed event arguments</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnCancel_Click");
            this.Close();
        }

        /// <summary>
        /// Adds the video links of the playlist to the links box.
        /// </summary>
        private void AddPlaylist_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("AddPlaylist_Click");
            try
            {
                // Any exception from fetching the playlist links is caught below and shown to the
                // user as a message box.
                foreach (string link in VD.Core.Video.Search.VideoSearchManager.GetPlaylistLinks(Playlist.Text))
                {
                    // A line break is added only when the box has text that does not already end
                    // in "\n": for "a" plus link "b" the box becomes "a" + newline + "b", but a
                    // trailing newline left by the user gets no second one.
                    txtLinks.Text += (txtLinks.Text.Length == 0 || txtLinks.Text.EndsWith("\n") ? string.Empty : Environment.NewLine) + link;
                }
            }
            catch (Exception exc)
            {
                logger.DebugException("AddPlaylist_Click", exc);
                System.Windows.MessageBox.Show(exc.Message, WPFLocalization.LocExtension.GetString("ApplicationName"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
        }

        private void btnMergeFile_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnMergeFile_Click");
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Title = WPFLocalization.LocExtension.GetString("SaveFileDialogTitle");
            if (!string.IsNullOrEmpty(txtMergeFile.Text))
            {
                // Each path step has its own try, so a malformed name in the box only skips that
                // step and the dialog still opens.
                try
                {
                    sfd.FileName = System.IO.Path.GetFileName(txtMergeFile.Text);
                }
                catch { }
                try
                {
                    // Passing the directory through GetDefaultTargetPath creates it if missing; a
                    // bare file name gives an empty directory, so the settings' default directory
                    // is used instead.
                    sfd.InitialDirectory = this.GetDefaultTargetPath(System.IO.Path.GetDirectoryName(txtMergeFile.Text));
                }
                catch { }
            }
            // With a profile FileFormat of "mp4", ext is ".mp4"; it is used as the default
            // extension and fills the {0} slot of the localized filter.
            string ext = "." + SelectedConversionProfile.FileFormat;
            sfd.DefaultExt = ext;
            sfd.AddExtension = true;
            sfd.Filter = string.Format(WPFLocalization.LocExtension.GetString("VideoFilesFilter"), ext);
            System.Windows.Forms.DialogResult dr = sfd.ShowDialog();
            // The text box changes only when the dialog ends with OK; a cancelled dialog leaves
            // the previous merge file as it was.
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                txtMergeFile.Text = sfd.FileName;
            }
        }
    }
}
