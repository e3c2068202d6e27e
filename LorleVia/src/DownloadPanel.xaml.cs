/*
 * Drives the download list panel: it binds a list view to the shared TaskManager task collection,
 * sorts it by priority, and turns menu, key and mouse actions into TaskManager calls or outgoing
 * events. New downloads either leave the control as the Download event (typed URL, Enter or
 * button) or go through AddDownloadTask. AddDownloadTask starts a background thread that finds a
 * handler for the URL, fetches the title with retries, chooses a file name, and adds the task on
 * the UI thread. Cursor changes, the save dialog and task additions are sent to the Dispatcher
 * because that thread does not own the UI. TaskManager events keep the empty-list warning and the
 * IsActive flag, with its ActivityChange event, in step. The context menu resets its items each
 * time its visibility changes, and the pause item's Tag records whether a click pauses or resumes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

using NLog;

using VD.Core;
using VD.Core.Tasks;
using VD.Core.Common;
using VD.Core.Video;
using VD.Core.Video.Impl;
using VD.Core.ErrorManagement;
using VD.Core.Integration;

using WPFLocalization;
using System.Windows.Data;
using System.Collections.Specialized;

namespace LorleVia
{
    /// <summary>
    /// Interaction logic for DownloadPanel.xaml
    /// </summary>
    public partial class DownloadPanel : UserControl
    {
        //Tag to store the pause icon and state of the MenuItem
        private const string PAUSE_TAG = "pause";
        //Tag to store the resume icon and state of the MenuItem
        private const string RESUME_TAG = "resume";

        /// <summary>
        /// Shared by all instances; most handlers write a Trace entry on entry, so a trace log
        /// shows the order of UI actions.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #region Events
        //Event notification for a new download
        public event EventHandler<UrlEventArgs> Download;
        //Event notification for download deletion
        public event EventHandler<UrlEventArgs> Delete;
        //Event notification for a new DVD
        public event EventHandler<FileEventArgs> AddToDVD;
        #endregion
        #region Private fields

        /// <summary>
        /// Header whose column the list is currently sorted by. It stays null until the first
        /// header click, so the default PriorityIndex sort set in the constructor has no adorner to
        /// remove.
        /// </summary>
        private GridViewColumnHeader _CurSortCol;
        /// <summary>
        /// Arrow adorner drawn on _CurSortCol. SortClick reads its Direction back to decide whether
        /// the next click on the same header flips the order.
        /// </summary>
        private SortAdorner _CurAdorner;

        //Image for "Pause" menu item
        BitmapImage imgActionPause = new BitmapImage(new Uri("pack://application:,,,/TelmeLin;component/img/gui/icons/16x16/action-pause.png"));
        //Image for "Resume" menu item
        BitmapImage imgActionResume = new BitmapImage(new Uri("pack://application:,,,/TelmeLin;component/img/gui/icons/16x16/action-resume.png"));
        #endregion
        #region Constructors

        /// <summary>
        /// Binds the list directly to TaskManager.Tasks, so additions and deletions made anywhere
        /// through the manager appear here without extra code.
        /// </summary>
        public DownloadPanel()
        {
            logger.Trace("Init DownloadPanel");
            InitializeComponent();

            UrlTooltip.Visibility = Visibility.Visible;

            logger.Trace("Bind downloadList");
            //Databind to the Tasks
            downloadList.ItemsSource = VD.Core.Tasks.TaskManager.Instance.Tasks;
            //activate the warning label if needed
            UpdateNotificationLabelState();

            // Events are wired after the initial label update, so the warning is correct from the
            // start even if no change event ever arrives.
            TaskManager manager = TaskManager.Instance;
            manager.ActiveStateChanged += new EventHandler(Instance_ActiveStateChanged);
            manager.TaskListChanged += new NotifyCollectionChangedEventHandler(Instance_TaskListChanged);


            //Enable priority sorting by default
            downloadList.Items.SortDescriptions.Add(new SortDescription("PriorityIndex", ListSortDirection.Ascending));


            //update the activity status
            IsActive = manager.IsActive;
        }
        #endregion

        #region TaskManager
        /// <summary>
        /// Keeps IsActive in step with the manager. The setter only raises ActivityChange when the
        /// value differs, so repeated notifications with the same state are absorbed.
        /// </summary>
        void Instance_ActiveStateChanged(object sender, EventArgs e)
        {
            IsActive = ((VD.Core.Tasks.TaskManager)sender).IsActive;
        }
        #endregion

        #region Download Task Management
        private void MenuContextItem_Open(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_Open");
            PlaySelectedTask();
        }


        /// <summary>
        /// Opens the result file with the shell's default program for its type via Process.Start.
        /// It acts only on SelectedItem, the first selected row, even when several rows are
        /// selected. A start failure is logged and shown as a localized message rather than thrown.
        /// </summary>
        private void PlaySelectedTask()
        {
            logger.Trace("PlaySelectedTask");
            if (downloadList.SelectedItem != null)
            {
                Task selectedTask = downloadList.SelectedItem as Task;
                if (selectedTask != null)
                {
                    // The file is opened when the task is Completed or already has a ResultFile
                    // path; otherwise the user is told the file is not ready.
                    if (selectedTask.Status == Task.TaskStatus.Completed || !string.IsNullOrEmpty(selectedTask.ResultFile))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(selectedTask.ResultFile);
                        }catch(Exception ex)
                        {
                            logger.DebugException("Unable to play specified file", ex);
                            MessageBox.Show(LocExtension.GetString("UnableToPlayFile"), LocExtension.GetString("ApplicationName"));
                        }
                    }
                    else
                    {
                        MessageBox.Show(LocExtension.GetString("FileNotReady"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
        }

        /// <summary>
        /// Handles every selected task in turn, so a mixed selection can cancel some tasks and show
        /// one warning box for each task that can't be canceled.
        /// </summary>
        private void MenuContextItem_Cancel(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_Cancel");
            foreach (Task selectedTask in downloadList.SelectedItems)
            {
                // A task counts as cancelable when it is a burning or conversion task still
                // working, or when its status is anything other than NoDownload, Completed or
                // Error.
                if (((selectedTask is BurningTask || selectedTask is ConversionTask) && selectedTask.IsWorking) || ((selectedTask.Status != Task.TaskStatus.NoDownload) && (selectedTask.Status != Task.TaskStatus.Completed) && (selectedTask.Status != Task.TaskStatus.Error)))
                {
                    // Invoke waits for Cancel to finish before the loop moves on to the next
                    // selected task.
                    this.Dispatcher.Invoke((ThreadStart)delegate 
                    {
                        selectedTask.Cancel();
                    });
                }
                else
                {
                    MessageBox.Show(LocExtension.GetString("OperationCantBeCanceled"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }

        }

        /// <summary>
        /// Raises Download again with the page URL of each selected task that reports CanDownload;
        /// the event's subscriber, not this panel, decides how to restart it.
        /// </summary>
        private void MenuContextItem_DownloadAgain(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_DownloadAgain");
            foreach (Task selectedTask in downloadList.SelectedItems)
            {
                if (selectedTask != null && selectedTask.CanDownload)
                {
                    // The cast assumes that any task with CanDownload set is a DownloadTask;
                    // another task type reaching this line raises InvalidCastException.
                    OnDownload(((DownloadTask)selectedTask).VideoPageURL);
                }
            }
        }

        private void txtUrl_KeyDown(object sender, KeyEventArgs e)
        {
            logger.Trace("txtUrl_KeyDown");
            // Only Return starts a download; other keys fall through to normal text editing.
            if (e.Key == Key.Return)
            {
                OnDownload(txtUrl.Text);
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnDownload_Click");
            OnDownload(txtUrl.Text);
        }

        private void downloadList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            logger.Trace("downloadList_MouseDoubleClick");
            // Double-clicking a failed task shows why it failed instead of trying to play it. Any
            // other status goes through PlaySelectedTask, which decides between playing and the
            // "not ready" message.
            Task SelectedTask = downloadList.SelectedItem as Task;
            if (SelectedTask != null)
            {
                if (SelectedTask.Status != Task.TaskStatus.Error)
                {
                    PlaySelectedTask();
                }
                else
                {
                    string message;
                    // Prefers the task's own error message. A generic localized message covers
                    // tasks in Error with no recorded exception.
                    if (SelectedTask.LastError != null)
                    {
                        message = SelectedTask.LastError.Message;
                    }
                    else
                    {
                        message = LocExtension.GetString("VideoInfoException");
                    }
                    MessageBox.Show(message, LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Raises Download synchronously on the calling thread. With no subscriber the request is
        /// dropped. The URL is passed as typed, including an empty string.
        /// </summary>
        void OnDownload(string url)
        {
            logger.Trace("OnDownload");
            if (Download != null)
                Download(this, new UrlEventArgs() { Url = url });
        }

        /// <summary>
        /// Reads and writes the text box directly, so callers must be on the UI thread.
        /// </summary>
        public string Url
        {
            get
            {
                logger.Trace("Url=" + txtUrl.Text);
                return txtUrl.Text;
            }
            set
            {
                logger.Trace("set Url=" + value);
                // Focus moves to the download button only when the text actually changes, and this
                // happens before the new text is set.
                if (txtUrl.Text != value)
                {
                    btnDownload.Focus();
                }

                txtUrl.Text = value;
            }
        }

        /// <summary>
        /// For some reasons it is possible to make download not via TelmeLin GUI
        /// (i.e. through clicking the hyperlink in Facebook)
        /// This should simulate downloading from browser.
        /// </summary>
        /// <param name="url">Video URL</param>
        /// <param name="showFileDialog">If set to true - shows "Save As.." dialog.
        /// If set to false - downloading will be started without any prompt,
        /// using last video save directory from settings</param>
        /// <param name="conversionProfile">Conversion profile for result file.</param>
        /// <param name="startResultNotification">If not null - this procedure will be executed
        /// after downloading is started or failed regardless of sucessful/unsucessful result</param>
        public void AddDownloadTask(string url, bool showFileDialog, string path,  VideoConversionProfile conversionProfile, DownloadStartNotification startResultNotification)
        {
            logger.Trace("AddDownloadTask");
            // A null or empty URL is ignored without calling startResultNotification, so a caller
            // waiting for that callback gets none in this case.
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // The handler lookup, title fetch and retries in DownloadURL can take tens of
                    // seconds, so they run on their own thread. IsBackground lets the process exit
                    // without waiting for that thread.
                    Thread thr = new Thread(DownloadURL);
                    thr.IsBackground = true;
                    // All inputs travel as one boxed DownloadParameters value because a
                    // parameterized thread start accepts a single object argument.
                    thr.Start(new DownloadParameters()
                        {   
                            downloadUrl = url,
                            showDialog = showFileDialog,
                            targetPath = path,
                            conversionProfile = conversionProfile,
                            notificationProcedure = startResultNotification
                        });
                }catch(Exception exc)
                {
                    // Only failures to create or start the thread are caught here. Exceptions
                    // raised later inside DownloadURL occur on the new thread and never reach this
                    // catch.
                    logger.TraceException("AddDownloadTask", exc);
                }
            }
        }



        /// <summary>
        /// Can be called from any thread. The cursor change is queued onto the UI thread, so the
        /// calling thread never blocks on the Dispatcher, and changes apply in the order made.
        /// </summary>
        private void SetCursorSafe(Cursor cursor)
        {
            logger.Trace("SetCursorSafe");
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, 
                (ThreadStart)delegate(){ this.Cursor = cursor; });
        }
        
        /// <summary>
        /// Value type that is boxed into the thread argument, so the running download works on its
        /// own copy of the caller's inputs.
        /// </summary>
        private struct DownloadParameters
        {
            public string downloadUrl;
            public bool showDialog;
            public string targetPath;
            public VideoConversionProfile conversionProfile;
            public DownloadStartNotification notificationProcedure;

            /// <summary>
            /// Used only for the trace log; notificationProcedure is left out of the text.
            /// </summary>
            public override string ToString()
            {
                StringBuilder res = new StringBuilder();
                res.Append("DownloadParameters: ");
                res.AppendFormat("downloadUrl={0} ", downloadUrl);
                res.AppendFormat("showDialog={0} ", showDialog);
                res.AppendFormat("targetPath={0} ", targetPath);
                res.AppendFormat("conversionProfile={0} ", conversionProfile);
                return res.ToString();
            }
        }

        /// <summary>
        /// Thread body started by AddDownloadTask. It picks a handler from the URL, creates a
        /// downloader, fetches the title with retries, and picks a file name, possibly through a
        /// dialog on the UI thread. It then adds the task on the UI thread and reports the outcome
        /// through notificationProcedure.
        /// </summary>
        private void DownloadURL(object parameters)
        {
            // Wait is queued first and Arrow at the end, both with BeginInvoke at the same
            // priority, so Arrow is applied after Wait on every path that reaches the end.
            SetCursorSafe(Cursors.Wait);

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            DownloadParameters downloadParameters = (DownloadParameters)parameters;
            logger.Trace("DownloadURL parameters=" + downloadParameters.ToString());

            BaseVideoDownloader downloader;
            ResourceLocation downloadUrl = new ResourceLocation(downloadParameters.downloadUrl);

            // A null handler means no registered handler matches this URL; that case is reported
            // in the else branch as an invalid URL.
            VideoDownloadHandler handler = VideoDownloadExtension.GetHandlerByURL(downloadParameters.downloadUrl);
            if (handler != null)
            {
                downloadUrl.ProtocolProviderType = handler.Type.AssemblyQualifiedName;

                // A new downloader is created for each request from the handler's type. That type
                // needs a parameterless constructor and must derive from BaseVideoDownloader.
                downloader = (BaseVideoDownloader)Activator.CreateInstance(handler.Type);
                
                try
                {
                    bool retry;
                    int retryCounter = 0;
                    string videoTitle = string.Empty;
                    // Any exception from the title fetch triggers a retry, up to 15 times,
                    // sleeping retryCounter*500 ms first: 0, 500, 1000 … 7000 ms. That adds up to
                    // 52.5 s of waiting over 16 attempts. After the 16th failure the exception
                    // goes to the outer catch blocks.
                    do
                    {
                        retry = false;
                        try
                        {
                            videoTitle = downloader.GetVideoTitle(downloadParameters.downloadUrl);
                        }catch(Exception e)
                        {
                            if (retryCounter < 15)
                            {
                                retry = true;
                                Thread.Sleep(retryCounter * 500);
                                retryCounter++;
                            }
                            else
                            {
                                throw e;
                            }
                        }
                    } while (retry);

                    // The save dialog is used only when both the global ShowSaveConfirmation
                    // setting and the caller's showDialog are true. The conversion profile
                    // supplies the extension and the fallback folder, so conversionProfile must
                    // not be null here.
                    string filename = GetNewFileName(ApplicationSettings.Instance.ShowSaveConfirmation && downloadParameters.showDialog, Utils.FormatFileName(videoTitle),
                        downloader.DefaultVideoExtension, downloadParameters.targetPath, downloadParameters.conversionProfile.FileFormat, downloadParameters.conversionProfile.FileLocation);
                    // GetNewFileName returns an empty name only when the dialog was not confirmed.
                    // In that case no task is added, yet the callback below still reports success.
                    if (!string.IsNullOrEmpty(filename))
                    {
                        // The task collection is bound to the list, so the addition is made on the
                        // Dispatcher thread. Invoke blocks this thread until it is done, so the
                        // success callback runs after the task exists.
                        this.Dispatcher.Invoke((ThreadStart)delegate()
                        {
                            TaskManager manager = TaskManager.Instance;
                            // Suspend before adding and Resume in finally bracket the change, so
                            // the manager is resumed even if adding the task or writing the log
                            // entry throws.
                            manager.Suspend();

                            try
                            {
                                manager.AddDownloadTask(downloadParameters.downloadUrl, filename, 2, downloadParameters.conversionProfile);
                                VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                                {
                                    Type = VD.Core.ErrorManagement.LogItemType.Information,
                                    Description = string.Format(LocExtension.GetString("DownloadAddedEvent"), videoTitle, filename),
                                    Occurred = DateTime.Now
                                });
                            }
                            finally
                            {
                                manager.Resume();
                            }
                        }
                        );
                    }
                    
                    if (downloadParameters.notificationProcedure != null)
                    {
                        downloadParameters.notificationProcedure(true, null);
                    }
                }
                catch (VideoServerException servException)
                {
                    // Server errors reach the visible log only for requests that asked for a
                    // dialog. Silent requests learn of them only through the callback.
                    if (downloadParameters.showDialog)
                    {
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                        {
                            Type = VD.Core.ErrorManagement.LogItemType.Error,
                            Description = servException.Message,
                            Occurred = DateTime.Now,
                            Exception = servException
                        });
                    }

                    if (downloadParameters.notificationProcedure != null)
                    {
                        downloadParameters.notificationProcedure(false, servException);
                    }
                }
                catch (Exception exc)
                {
                    // Timeouts get their own connection-timeout text in the log. Both branches
                    // keep the exception on the log entry and pass it to the callback.
                    if (exc is System.Net.WebException && ((System.Net.WebException)exc).Status == System.Net.WebExceptionStatus.Timeout)
                    {
                        logger.TraceException("DownloadURL", exc);
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                        {
                            Type = VD.Core.ErrorManagement.LogItemType.Error,
                            Description = LocExtension.GetString("ConnectionTimeout"),
                            Occurred = DateTime.Now,
                            Exception = exc
                        });
                    }
                    else
                    {
                        logger.DebugException("Error during downloading or converting video. If you use proxy - please, check settings", exc);
                        VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                        {
                            Type = VD.Core.ErrorManagement.LogItemType.Error,
                            Description = LocExtension.GetString("ErrorDuringDownload"),
                            Occurred = DateTime.Now,
                            Exception = exc
                        });
                    }
                    if (downloadParameters.notificationProcedure != null)
                    {
                        downloadParameters.notificationProcedure(false, exc);
                    }
                }
            }
            else
            {
                // An unmatched URL is logged as Information rather than Error, and the callback
                // receives false with no exception.
                logger.Trace("Invalid URL");
                VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                {
                    Type = VD.Core.ErrorManagement.LogItemType.Information,
                    Description = LocExtension.GetString("InvalidURL"),
                    Occurred = DateTime.Now
                });

                if (downloadParameters.notificationProcedure != null)
                {
                    downloadParameters.notificationProcedure(false, null);
                }
            }
            // Paths that throw before this line, such as a null parameters argument, leave the
            // wait cursor in place.
            SetCursorSafe(Cursors.Arrow);
        }


        /// <summary>
        /// Returns the full target path, or an empty string when the save dialog is not confirmed.
        /// The added extension always comes from convertTo, never from the title.
        /// </summary>
        private string GetNewFileName(bool showFileDialog, string title, string extension, string defaultPath, string convertTo, string converterPath)
        {
            logger.Trace("GetNewFileName");
            string res = string.Empty;
            string ext = "." + convertTo;
            // Path.GetExtension treats text after the last dot of a title as an extension. Endings
            // of up to four characters including the dot are dropped, longer ones are put back.
            // For example, "Song.mp3" becomes "Song", while "My.Video.Title" keeps ".Title" (six
            // characters) and stays whole.
            string fileNameWOExt = Path.GetFileNameWithoutExtension(title);
            string titleExt = Path.GetExtension(title);
            if (!string.IsNullOrEmpty(titleExt) && titleExt.Length > 4)
            {
                fileNameWOExt += titleExt;
            }

            if (showFileDialog)
            {
                // The dialog object is built on this worker thread but is shown only on the UI
                // thread below.
                System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog();
                saveDialog.Title = LocExtension.GetString("SaveFileDialogTitle");
                saveDialog.FileName = fileNameWOExt;
                saveDialog.DefaultExt = ext;
                saveDialog.AddExtension = true;                

                // The localized filter text is formatted with the target extension, then every
                // ".flv" in it is replaced with the downloader's default extension.
                saveDialog.Filter = string.Format(LocExtension.GetString("VideoFilesFilter"), ext).Replace(".flv", extension);
                try
                {
                    // Starting-folder preference is the caller's path, then the profile's
                    // location, each only if the folder exists, then the settings default
                    // directory without an existence check. Exceptions from these checks are
                    // swallowed, leaving the dialog's own default folder.
                    if (!string.IsNullOrEmpty(defaultPath) && Directory.Exists(defaultPath))
                    {
                        saveDialog.InitialDirectory = defaultPath;
                    }
                    else if (!string.IsNullOrEmpty(converterPath) && Directory.Exists(converterPath))
                    {
                        saveDialog.InitialDirectory = converterPath;
                    }
                    else if (!string.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
                    {
                        saveDialog.InitialDirectory = ApplicationSettings.Instance.DefaultDirectory;
                    }
                }
                catch { }

                // The dialog is shown on the UI thread with the parent WPF window as owner through
                // Wpf32Window. Invoke waits, so res holds the chosen name, or stays empty on
                // cancel, when this call returns.
                this.Dispatcher.Invoke((ThreadStart)delegate()
                {
                    System.Windows.Forms.DialogResult dialogResult = saveDialog.ShowDialog(new Wpf32Window(UIHelper.GetParentWindow(this)));
                    if (dialogResult == System.Windows.Forms.DialogResult.OK)
                    {
                        res = saveDialog.FileName;
                    }
                }
                );
            }
            else
            {
                // Without a dialog, an empty defaultPath falls back to an existing profile folder,
                // then to the settings default directory. A non-empty defaultPath is used as
                // given, without checking that it exists.
                if (string.IsNullOrEmpty(defaultPath))
                {
                    bool try2get = false;
                    try
                    {
                        try2get = !string.IsNullOrEmpty(converterPath) && Directory.Exists(converterPath);
                    }catch{}
                    if(try2get)
                    {
                        defaultPath = converterPath;
                    }
                    else if (!string.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
                    {
                        defaultPath = ApplicationSettings.Instance.DefaultDirectory;
                    }
                }
                
                // Never picks an existing file. For example, if "C:\Videos\Clip.mp4" exists it
                // tries "Clip(0).mp4", then "Clip(1).mp4", and so on until a free name is found.
                res = Path.Combine(defaultPath, fileNameWOExt) + ext;

                int counter = 0;
                while (File.Exists(res))
                {
                    res = Path.Combine(defaultPath, string.Format("{0}({1}){2}", fileNameWOExt, counter, ext));
                    counter++;
                }
            }
            logger.Trace("NewFileName=" + res);
            return res;
        }

        /// <summary>
        /// Deletes the file if present. A failed delete is only logged, so the caller can't tell
        /// whether the file is gone.
        /// </summary>
        private void RemoveOldFile(string filename)
        {
            logger.Trace("RemoveOldFile");
            if (File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception exc)
                { 
                    logger.DebugException("Unable to RemoveOldFile",exc);
                }
            }
        }
        #endregion

        #region Activity status
        //Event notification for activty status change
        public event EventHandler ActivityChange;

        //Current activity status
        private bool isActive;

        //Get or set the activity status
        public bool IsActive {
            get
            {
                logger.Trace("IsActive=" + isActive);
                return isActive;
            }
            set
            {
                // Only real changes raise ActivityChange, so handlers see true and false
                // notifications strictly alternating.
                if (isActive != value)
                {
                    logger.Trace("set IsActive=" + value);
                    isActive = value;
                    OnActivityChanged();
                }
            }
        }

        /// <summary>
        /// Raised on whichever thread sets IsActive, which includes the threads that raise the two
        /// TaskManager event handlers.
        /// </summary>
        void OnActivityChanged()
        {
            logger.Trace("OnActivityChanged");
            if (ActivityChange != null)
                ActivityChange(this, new EventArgs());
        }

        #endregion
        #region Context Menu

        /// <summary>
        /// Runs both when the menu opens and when it closes, and sets each item from the first
        /// selected task. With nothing selected, items keep the state from the last opening.
        /// </summary>
        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            logger.Trace("ContextMenu_IsVisibleChanged");
            Task selectedTask = downloadList.SelectedItem as Task;
            ContextMenu menu = (ContextMenu)sender;

            if (selectedTask != null)
            {
                foreach (object item in menu.Items)
                {
                    if (item is MenuItem)
                    {
                        MenuItem menuItem = (MenuItem)item;

                        // Items are matched by their markup names, so a renamed MenuItem no longer
                        // gets its state updated here.
                        switch (menuItem.Name)
                        {
                            case "MenuContextItemPause":
                                // One item serves as both Pause and Resume. Its Tag, icon and
                                // localized header are set together, and MenuContextItem_Pause
                                // reads the Tag back. If the task can do neither, the item is
                                // disabled and its Tag is left from the previous opening.
                                if (selectedTask.CanBePaused)
                                {
                                    menuItem.Tag = PAUSE_TAG;
                                    menuItem.Icon = new Image() { Source = imgActionPause };
                                    menuItem.IsEnabled = true;

                                    menuItem.Header = LocExtension.GetString("Pause");
                                }
                                else
                                {
                                    if (selectedTask.CanBeResumed)
                                    {
                                        menuItem.Tag = RESUME_TAG;
                                        menuItem.Icon = new Image() { Source = imgActionResume };
                                        menuItem.IsEnabled = true;

                                        menuItem.Header = LocExtension.GetString("Resume");
                                    }
                                    else
                                        menuItem.IsEnabled = false;
                                }
                                break;
                            case "MenuContextItemCancel":
                                // Same test as MenuContextItem_Cancel, with ManualSuspended tasks
                                // also excluded here.
                                menuItem.IsEnabled = ((selectedTask is BurningTask || selectedTask is ConversionTask) && selectedTask.IsWorking) || ((selectedTask.Status != Task.TaskStatus.NoDownload) && (selectedTask.Status != Task.TaskStatus.Completed) && (selectedTask.Status != Task.TaskStatus.Error) && (selectedTask.Status != Task.TaskStatus.ManualSuspended));
                                break;
                            case "MenuContextItemDownloadAgain":
                                // Download Again needs a task that can download and is not in the
                                // Suspended state.
                                menuItem.IsEnabled = selectedTask.CanDownload && selectedTask.Status != Task.TaskStatus.Suspended;
                                break;
                            case "MenuContextItemIgnoreSchedule":
                                Task.TaskStatus taskStatus = selectedTask.Status;
                                // Enabled only while the scheduler is on and the task can still
                                // download, so Completed, Error, ManualSuspended and NoDownload
                                // are excluded. The check mark mirrors the task's current
                                // IgnoreSchedule flag.
                                menuItem.IsEnabled = (selectedTask.CanDownload && ApplicationSettings.Instance.SchedulerEnabled && taskStatus != Task.TaskStatus.Completed && taskStatus != Task.TaskStatus.Error && taskStatus != Task.TaskStatus.ManualSuspended && taskStatus != Task.TaskStatus.NoDownload);

                                menuItem.IsChecked = selectedTask.IgnoreSchedule;
                                break;
                            case "MenuContextItemPlay":
                                // Play and Add to DVD both need a Completed task with a result
                                // file, the same test MenuContextItem_AddToDVD applies to each
                                // task.
                                menuItem.IsEnabled = ((downloadList.SelectedItem != null) && (selectedTask.Status == Task.TaskStatus.Completed)) && !string.IsNullOrEmpty(selectedTask.ResultFile);
                                break;
                            case "MenuContextItemAddToDVD":
                                menuItem.IsEnabled = ((downloadList.SelectedItem != null) && (selectedTask.Status == Task.TaskStatus.Completed)) && !(string.IsNullOrEmpty(selectedTask.ResultFile));
                                break;
                            case "MenuContextItemPublishToFaceBook":
                                menuItem.IsEnabled = (downloadList.SelectedItem != null) && (selectedTask is DownloadTask);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the item's IsChecked state at click time to every selected task, so the whole
        /// selection ends up with one value even if their flags differed.
        /// </summary>
        private void MenuContextItemIgnoreSchedule_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemIgnoreSchedule_Click");
            foreach (Task task in downloadList.SelectedItems)
            {
                task.IgnoreSchedule = ((MenuItem)sender).IsChecked;
            }
        }

        /// <summary>
        /// With a result file, explorer opens its folder with the file highlighted through /select.
        /// Otherwise it opens the directory of the target file the user specified. Only the /select
        /// form quotes the path.
        /// </summary>
        private void MenuContextItemOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemOpenFolder_Click");
            Task selectedTask = downloadList.SelectedItem as Task;
            if (selectedTask != null)
            {
                Process process = new Process();

                process.StartInfo.FileName = "explorer.exe";
                if (!string.IsNullOrEmpty(selectedTask.ResultFile))
                {
                    process.StartInfo.Arguments = "/select,\"" + selectedTask.ResultFile + "\"";
                }
                else
                {
                    process.StartInfo.Arguments = Path.GetDirectoryName(selectedTask.SpecifiedTargetFile);
                }

                process.Start();
            }
        }

        private void MenuContextItemDelete_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemDelete_Click");
            DeleteSelectedItems();
        }

        /// <summary>
        /// The index advances only past tasks the user declines to delete, because a deleted task
        /// leaves the selection and the same index then points at the next one. For example, with
        /// [A (working), B] selected, declining A moves the index to 1, B is deleted, Count drops
        /// to 1 and the loop ends. Only working tasks ask for confirmation.
        /// </summary>
        private void DeleteSelectedItems()
        {
            logger.Trace("DeleteSelectedItems");
            int index = 0;
            while (downloadList.SelectedItems != null && downloadList.SelectedItems.Count > index)
            { 
                bool confirmed;
                Task task = (Task)downloadList.SelectedItems[index];
                if (task.IsWorking)
                {
                    confirmed = MessageBox.Show(string.Format(LocExtension.GetString("DeleteTaskConfirmation"), task.Caption), LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
                else
                {
                    confirmed = true;
                }
                //We don't need to delete it, since we deleted it from the list = so the binding will handle it.
                if (confirmed)
                {
                    TaskManager.Instance.DeleteTask(task);
                }
                else
                {
                    index++;
                }
            }
        }

        /// <summary>
        /// Raises Delete with the given URL; with no subscriber nothing happens.
        /// </summary>
        void OnDelete(string url)
        {
            logger.Trace("OnDelete");
            if (Delete != null)
                Delete(this, new UrlEventArgs() { Url = url });
        }

        #region Column Sorting

        /// <summary>
        /// Sorts by the property named in the clicked header's Tag. The first click on a header
        /// sorts ascending, a second click on the same header sorts descending, and a third sorts
        /// ascending again, because only an ascending adorner on the same header causes the flip.
        /// PriorityIndex is added as a secondary key so ties keep priority order.
        /// </summary>
        private void SortClick(object sender, RoutedEventArgs e)
        {
            logger.Trace("SortClick");
            GridViewColumnHeader headerClicked = sender as GridViewColumnHeader;
            string tagName = headerClicked.Tag as string;

            // The previous arrow is removed before the new one is added, so at most one header
            // shows an adorner.
            if (_CurSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                downloadList.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            // _CurAdorner is read before _CurSortCol is replaced. It is never null here because
            // both fields are set together.
            if (_CurSortCol == headerClicked && _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            _CurSortCol = headerClicked;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            downloadList.Items.SortDescriptions.Clear();
            downloadList.Items.SortDescriptions.Add(new SortDescription(tagName, newDir));

            if (tagName != "PriorityIndex")
                downloadList.Items.SortDescriptions.Add(new SortDescription("PriorityIndex", ListSortDirection.Ascending));
        }
        #endregion

        private void MenuContextItem_Pause(object sender, RoutedEventArgs e)
        {
            // The Tag set when the menu opened decides the action for every selected task, so a
            // mixed selection gets the action that fits the first selected task.
            foreach (Task task in downloadList.SelectedItems)
            {
                string tag = (string)((MenuItem)sender).Tag;
                if (tag == PAUSE_TAG)
                    TaskManager.Instance.PauseTask(task);
                else if (tag == RESUME_TAG)
                    TaskManager.Instance.ResumeTask(task);
            }
        }
        /// <summary>
        /// Each priority command locks SelectedItems while walking it, then refreshes the default
        /// view so the PriorityIndex sort is applied again. Top and Down walk the selection from
        /// last to first, while Up and Bottom walk from first to last. The direction of the walk
        /// sets the order in which the tasks are moved.
        /// </summary>
        private void MenuContextItemPriorityTop_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityTop_Click");
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    // Walking backwards means the first selected task is the last one moved to the
                    // top.
                    for (var i = count - 1; i >= 0; i--)
                    {
                        Task task = (Task)downloadList.SelectedItems[i];
                        if (task != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(task, TaskManager.TaskPriorityChange.MoveToTop);
                        }
                    }
                }
            }
            // Refresh re-sorts the view, because a changed PriorityIndex does not by itself move
            // rows in a sorted view.
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        private void MenuContextItemPriorityUp_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityUp_Click");
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    // Forward walk: the first selected task is moved up first.
                    for (var i = 0; i < count; i++)
                    {
                        Task task = (Task)downloadList.SelectedItems[i];
                        if (task != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(task, TaskManager.TaskPriorityChange.MoveUp);
                        }
                    }
                }
            }
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        private void MenuContextItemPriorityDown_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityDown_Click");
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    // Backward walk: the last selected task is moved down first.
                    for (var i = count - 1; i >= 0; i--)
                    {
                        Task task = (Task)downloadList.SelectedItems[i];
                        if (task != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(task, TaskManager.TaskPriorityChange.MoveDown);
                        }
                    }
                }
            }
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        private void MenuContextItemPriorityLow_Click(object sender, RoutedEventArgs e)
        {
            lock (downloadList.SelectedItems)
            {
                int count = downloadList.SelectedItems.Count;
                if (count > 0)
                {
                    // Forward walk: the first selected task is sent to the bottom first.
                    for (var i = 0; i < count; i++)
                    {
                        Task task = (Task)downloadList.SelectedItems[i];
                        if (task != null)
                        {
                            TaskManager.Instance.ChangeTaskPriority(task, TaskManager.TaskPriorityChange.MoveToBottom);
                        }
                    }
                }
            }
            CollectionViewSource.GetDefaultView(downloadList.ItemsSource).Refresh();
        }

        #endregion

        #region Notification label

        /// <summary>
        /// Any add, remove or reset in the manager's list updates the empty-list warning and
        /// re-reads the active state.
        /// </summary>
        void Instance_TaskListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateNotificationLabelState();
            IsActive = ((VD.Core.Tasks.TaskManager)sender).IsActive;
        }

        private void UpdateNotificationLabelState()
        {
            // Hidden rather than Collapsed keeps the label's layout space, so the panel doesn't
            // shift when the first task arrives. Nothing changes if the source is not an
            // ICollection.
            if (downloadList.ItemsSource != null && downloadList.ItemsSource is ICollection)
                txtWarning.Visibility = ((ICollection)downloadList.ItemsSource).Count > 0 ? Visibility.Hidden : Visibility.Visible;
        }

        #endregion


        /// <summary>
        /// Plays the "downloadAnimation" storyboard from this control's resources on the download
        /// button. The cast throws if the resource is missing or is not a Storyboard.
        /// </summary>
        private void GlowDownloadButton()
        {
            logger.Trace("GlowDownloadButton");
            
            ((System.Windows.Media.Animation.Storyboard)Resources["downloadAnimation"]).Begin(btnDownload);
        }

        /// <summary>
        /// Raises AddToDVD once for each selected Completed task that has a result file. An
        /// exception from a handler is logged and the loop goes on to the next task; with no
        /// subscriber the loop does not run.
        /// </summary>
        private void MenuContextItem_AddToDVD(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_AddToDVD");
            lock (downloadList.SelectedItems)
            {
                if (AddToDVD != null)
                {
                    foreach (Task task in downloadList.SelectedItems)
                    {
                        try
                        {
                            if (task.Status == Task.TaskStatus.Completed && !string.IsNullOrEmpty(task.ResultFile))
                            {
                                AddToDVD(this, new FileEventArgs { FileName = task.ResultFile });
                            }
                        }
                        catch (Exception exc)
                        { 
                            logger.TraceException("Task to DVD error",exc);
                        }
                    }
                }
            }
        }

        private void downloadList_KeyDown(object sender, KeyEventArgs e)
        {
            logger.Trace("downloadList_KeyDown");
            // The Delete key uses the same confirmation flow as the context menu's delete item.
            if (e.Key == Key.Delete)
            {
                DeleteSelectedItems();
            }
        }

        /// <summary>
        /// Opens a modal message window for each selected DownloadTask in turn, prefilled with the
        /// task caption and a localized text. The message is published with the task's page URL
        /// only if both caption and text are non-empty after the window closes. Other task types
        /// are skipped.
        /// </summary>
        private void MenuContextItem_PublishToFaceBook(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_PublishToFaceBook");
            lock (downloadList.SelectedItems)
            {
                foreach (Task task in downloadList.SelectedItems)
                {
                    if (task is DownloadTask)
                    {
                        DownloadTask selectedTask = (DownloadTask)task;

                        PostMessageWindow postMessageWindow = new PostMessageWindow();
                        postMessageWindow.Owner = UIHelper.GetParentWindow(this);
                        postMessageWindow.MessageCaption = selectedTask.Caption;
                        postMessageWindow.MessageText = LocExtension.GetString("FacebookEventMessage_Downloaded");


                        postMessageWindow.ShowDialog();

                        if (!string.IsNullOrEmpty(postMessageWindow.MessageCaption) && !string.IsNullOrEmpty(postMessageWindow.MessageText))
                        {
                            FacebookIntegrationOption.PublishMessage(selectedTask.VideoPageURL, postMessageWindow.MessageCaption, postMessageWindow.MessageText);
                        }
                    }
                }
            }
        }

    }
}
