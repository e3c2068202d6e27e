/*
 * A user control that shows MovieInfo and feed items either as a thumbnail list box or as a grid
 * view. Both controls are bound to one ListCollectionView over a single BindingListView. Callers
 * load items with Fill or Append, can filter and sort them, and receive user actions through the
 * Play, Download, Browse, AskMore and ExpandGroup events. Items flagged DownloadImmediately go to
 * a background worker, which queues InitDownload calls onto the UI thread. InitDownload finds the
 * item's download button by its Tag, disables it and raises Download. The button is re-enabled and
 * animated when the download start notification is invoked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using VD.Core;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using VD.Core.ErrorManagement;
using VD.Core.VideoConversion;
using System.Windows.Documents;
using NLog;
using VD.Core.Tasks;
using VD.Core.Common;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using VD.Core.Supporting;
using System.Windows.Threading;

namespace LorleVia
{
    public partial class VideoItemsExplorer : UserControl
    {

        /// <summary>
        /// Raised with the embed URL when P is pressed on a selected MovieInfo, or with the Tag URL
        /// of a browse button.
        /// </summary>
        public event EventHandler<UrlEventArgs> Play;
        /// <summary>
        /// Raised by InitDownload. The DownloadStartNotification in the args re-enables and
        /// animates the item's button when it is invoked.
        /// </summary>
        public event EventHandler<DownloadEventArgs> Download;
        public event EventHandler<UrlEventArgs> Browse;
        /// <summary>
        /// Raised with null event args when the more-results label is clicked with the left button.
        /// </summary>
        public event EventHandler<EventArgs> AskMore;
        /// <summary>
        /// Raised with the group ID taken from the Tag of a clicked item grid.
        /// </summary>
        public event EventHandler<VideoItemGroupEventArgs> ExpandGroup;

        public enum ExplorerMode { Thumbnail, Grid }

        /// <summary>
        /// Pack URI placed into the ThumbnailUrl of items that arrive without a thumbnail.
        /// </summary>
        private const string NO_VIDEO_IMAGE = "/TelmeLin;component/img/gui/noVideoImage.png";
        /// <summary>
        /// Backing store for both views. Items are added here, and the view is refreshed explicitly
        /// afterwards.
        /// </summary>
        private BindingListView<object> dataObjects = new BindingListView<object>();

        /// <summary>
        /// Groups items by their runtime type name, so MovieInfo and FeedItemInfo items fall into
        /// separate groups. A null item goes into the group "THIS".
        /// </summary>
        private class MyGroupDescription : GroupDescription
        {
            public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture)
            {
                if (item == null) { return "THIS"; }
                return item.GetType().ToString();
            }
        }

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public VideoItemsExplorer()
        {
            logger.Trace("VideoItemsExplorer");
            InitializeComponent();


            // One shared view means the filter and grouping set here apply to the list box and the
            // grid alike.
            videoItemSource = new ListCollectionView(dataObjects);
            videoItemSource.Filter = null;
            videoItemSource.GroupDescriptions.Add(new MyGroupDescription());
            boxVideoItems.ItemsSource = videoItemSource;
            gridVideoItems.ItemsSource = videoItemSource;
            backgroundDownloadStarter = new BackgroundWorker();
            backgroundDownloadStarter.DoWork += new DoWorkEventHandler(backgroundDownloadStarter_DoWork);
        }


        /// <summary>
        /// Replaces any existing sort with a single key. Unlike SortClick, it adds no PriorityIndex
        /// secondary key and no header adorner.
        /// </summary>
        public void SetSortOrder(string fieldName, ListSortDirection sortDirection)
        {
            gridVideoItems.Items.SortDescriptions.Clear();
            gridVideoItems.Items.SortDescriptions.Add(new SortDescription(fieldName, sortDirection));
        }

        public Predicate<object> Filter
        {
            get { return videoItemSource.Filter; }
            // Setting the predicate and refreshing re-evaluates every item, and a null predicate
            // shows all items. Any exception raised here is swallowed, leaving the view in
            // whatever state it reached.
            set
            {
                try
                {
                    videoItemSource.Filter = value;
                    videoItemSource.Refresh();
                }
                catch { }
            }
        }

        public void Refresh()
        {
            videoItemSource.Refresh();
        }

        /// <summary>
        /// Handled only in thumbnail mode when something is selected. D starts a non-silent
        /// download for every selected MovieInfo. P plays the embed URL of the primary selected
        /// item only, and only if that item is a MovieInfo.
        /// </summary>
        private void panelVideoItems_KeyDown(object sender, KeyEventArgs e)
        {
            logger.Trace("panelVideoItems_KeyDown");
            if (DisplayMode == ExplorerMode.Thumbnail)
            {
                if (boxVideoItems.SelectedItem != null)
                {
                    if (e.Key == Key.D) foreach (var item in boxVideoItems.SelectedItems)
                        {
                            if (item is MovieInfo) { InitDownload(((MovieInfo)item).LinkUrl, false); }                         
                        }
                    else if (e.Key == Key.P)
                    {
                        if (boxVideoItems.SelectedItem is MovieInfo)
                        {
                            MovieInfo mi = (MovieInfo)boxVideoItems.SelectedItem;
                            OnPlay(mi.EmbedUrl);
                        }
                    }
                }
            }
        }

        private void OnPlay(string url)
        {
            logger.Trace("OnPlay");
            if (Play != null) { Play(this, new UrlEventArgs { Url = url }); }
        }

        private void OnBrowse(string url)
        {
            logger.Trace("OnBrowse");
            if (Browse != null) { Browse(this, new UrlEventArgs { Url = url }); }
        }

        private void OnDownload(object sender, DownloadEventArgs e)
        {
            logger.Trace("OnDownload");
            if (Download != null) { Download(this, e); }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the inactive control's layout space. Both controls
        /// keep the same items whichever one is shown.
        /// </summary>
        public ExplorerMode DisplayMode
        {
            get { return displayMode; }
            set
            {
                boxVideoItems.Visibility = (value == ExplorerMode.Thumbnail ? Visibility.Visible : Visibility.Hidden);
                gridVideoItems.Visibility = (value == ExplorerMode.Grid ? Visibility.Visible : Visibility.Hidden);
                displayMode = value;
            }
        }

        /// <summary>
        /// Reads from whichever control the current mode shows. A selected item that is not a
        /// MovieInfo yields null.
        /// </summary>
        public MovieInfo SelectedItem
        {
            get
            {
                logger.Trace("SelectedItem GET");
                if (DisplayMode == ExplorerMode.Thumbnail)
                {
                    return boxVideoItems.SelectedItem as MovieInfo;
                }
                else { return gridVideoItems.SelectedItem as MovieInfo; }
            }
        }

        /// <summary>
        /// Cast is deferred, so items are converted only when the result is enumerated, and the
        /// result reflects the selection at that moment.
        /// </summary>
        public IEnumerable<MovieInfo> SelectedItems
        {
            get
            {
                logger.Trace("SelectedItems GET");
                if (DisplayMode == ExplorerMode.Thumbnail)
                {
                    return boxVideoItems.SelectedItems.Cast<MovieInfo>();
                }
                else { return gridVideoItems.SelectedItems.Cast<MovieInfo>(); }
            }
        }

        public void Clear()
        {
            logger.Trace("Clear");
            dataObjects.Clear();
            videoItemSource.Refresh();
        }

        /// <summary>
        /// Replaces the contents by clearing first and then appending, so the more-results label
        /// state comes from this call.
        /// </summary>
        public void Fill(IList<MovieInfo> infos, bool showMoreButton)
        {
            logger.Trace("Fill");
            Clear();
            Append(infos, showMoreButton);
        }

        /// <summary>
        /// Adds the items, records the URLs of those marked for immediate download, and hands that
        /// list to the background worker. An empty list still goes to the worker.
        /// </summary>
        public void Append(IList<MovieInfo> infos, bool showMoreButton)
        {
            logger.Trace("Append");
            try
            {
                ShowMoreButton = showMoreButton;
                IList<string> urlForDownload = new List<string>();
                foreach (var vi in infos)
                {
                    // This writes the placeholder into the caller's MovieInfo object itself, not
                    // into a copy.
                    if (string.IsNullOrEmpty(vi.ThumbnailUrl)) { vi.ThumbnailUrl = NO_VIDEO_IMAGE; }
                    dataObjects.Add(vi);
                    // The view is refreshed after each add. For n items, filtering, grouping and
                    // sorting therefore run n times, plus once more at the end.
                    videoItemSource.Refresh();
                    if (vi.DownloadImmediately) { urlForDownload.Add(vi.LinkUrl); }
                }
                // If the worker is still busy from an earlier Append, RunWorkerAsync would throw, so
                // these downloads are queued here instead.
                if (backgroundDownloadStarter.IsBusy)
                    backgroundDownloadStarter_DoWork(this, new DoWorkEventArgs(urlForDownload));
                else
                    backgroundDownloadStarter.RunWorkerAsync(urlForDownload);
            }
            catch (Exception e)
            {
                // Failures are logged and recorded as a warning with a localized message, and are
                // not rethrown. Items added before the failure stay in the list.
                logger.DebugException("Problems with PopulateVideo", e);
                VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem
                {
                    Type = LogItemType.Warrning,
                    Description = WPFLocalization.LocExtension.GetString("ErrorPopulateSearchRes"),
                    Occurred = DateTime.Now,
                    Exception = e
                });
            }
            // Runs whether or not the loop failed, so the view matches whatever was added.
            videoItemSource.Refresh();
        }
        
        /// <summary>
        /// Runs on a worker thread, or on the UI thread while the worker is busy. Each download is
        /// queued to the UI thread because InitDownload touches controls.
        /// </summary>
        private void backgroundDownloadStarter_DoWork(object sender, DoWorkEventArgs e)
        {
            // A single string argument starts one silent download directly. Append passes a list
            // instead.
            if (e.Argument is string) { InitDownload((string)e.Argument, true); }
            else if (e.Argument is IList<string>)
            {
                var urls = (IList<string>)e.Argument;
                // Suspend and Resume bracket only the queuing. BeginInvoke returns without
                // waiting, so the queued InitDownload calls can run after Resume.
                TaskManager.Instance.Suspend();
                foreach (var url in urls)
                {
                    try
                    {
                        // Background priority lets pending layout and rendering of the newly added
                        // items run first, so the download button that InitDownload searches for
                        // can already exist.
                        Dispatcher.BeginInvoke(
                            new InitDownloadDelegate(InitDownload),
                            DispatcherPriority.Background,
                            url,
                            true);
                    }
                    catch (Exception ex) { logger.DebugException("Unable to init download",ex); }
                }
                TaskManager.Instance.Resume();
            }
        }


        /// <summary>
        /// The label may not exist yet when this is set. Label_Loaded applies the stored value once
        /// the label loads.
        /// </summary>
        protected bool ShowMoreButton
        {
            get { return showMoreButton; }
            set
            {
                showMoreButton = value;
                if (showMoreLabel != null) { showMoreLabel.Visibility = (showMoreButton ? Visibility.Visible : Visibility.Hidden); }
            }
        }

        private void lblMoreResults_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                logger.Trace("lblMoreResults_MouseDown");
                OnAskMore();
            }
        }

        

        private void OnAskMore()
        {
            logger.Trace("OnAskMore");
            // Handlers receive null rather than EventArgs.Empty.
            if (AskMore != null) { AskMore(this, null); }
        }

        private void OnExpandGroup(string groupID)
        {
            logger.Trace("OnExpandGroup");
            if (ExpandGroup != null) { ExpandGroup(this, new VideoItemGroupEventArgs { GroupID = groupID}); }
        }

        /// <summary>
        /// The button's Tag holds the item's link URL, which is the same key InitDownload uses to
        /// find the button again.
        /// </summary>
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            InitDownload(button.Tag as string, false);            
        }

        private void StartDownloadAnimation(Color color,Button animationTarget)
        {
            // Zero blur and zero depth make the shadow an unshifted glow in the given color, which
            // the storyboard then grows.
            animationTarget.Effect = new DropShadowEffect() { BlurRadius = 0, ShadowDepth = 0, Color = color };
            Storyboard storyboard = new Storyboard();
            
            if (storyboard.Children.Count == 0)
            {
                // TimeSpan(5000) is 5000 ticks, or 0.5 ms. With SpeedRatio 0.001, each pass takes
                // 0.5 s and grows BlurRadius from 0 to 15. Two repeats take about 1 s, after which
                // 15 is held.
                DoubleAnimation blurRadiusAnimation = new DoubleAnimation(0.0, 15.0, new Duration(new TimeSpan(5000)));

                blurRadiusAnimation.SpeedRatio = 0.001;

                blurRadiusAnimation.FillBehavior = FillBehavior.HoldEnd;
                blurRadiusAnimation.RepeatBehavior = new RepeatBehavior(2.0);

                blurRadiusAnimation.BeginTime = new TimeSpan(0, 0, 0);

                storyboard.Children.Add(blurRadiusAnimation);

                Storyboard.SetTarget(blurRadiusAnimation, animationTarget);
                // The property path goes through Effect, so the effect assigned above must be in
                // place before Begin.
                Storyboard.SetTargetProperty(blurRadiusAnimation, new PropertyPath("Effect.BlurRadius"));
            }
            storyboard.Begin();
        }

        /// <summary>
        /// Does nothing if the URL is empty or no matching button is found. isSilent decides
        /// whether the item's preferred conversion profile is passed on, and it is forwarded as
        /// SilentDownload.
        /// </summary>
        public void InitDownload(string linkURL, bool isSilent)
        {
            if (string.IsNullOrEmpty(linkURL)) { return; }
            // Forcing layout on the list box makes its item containers, and the buttons inside
            // them, exist before the visual tree is searched.
            boxVideoItems.UpdateLayout();
            // Matches only an exact Button type whose Tag equals the URL, and takes whichever
            // match FindChild returns.
            var btnDownload = (Button)UIHelper.FindChild<DependencyObject>(this, (obj) => { return (obj != null && obj.GetType() == typeof(Button) && (string)((Button)obj).Tag == linkURL); });
            if (btnDownload != null)
            {
                // The button stays disabled until the start notification runs, so it cannot be
                // clicked again for the same item in the meantime.
                btnDownload.IsEnabled = false;
                var movieToDownload = (dataObjects.InnerList.FirstOrDefault(mi => mi is MovieInfo && ((MovieInfo)mi).LinkUrl == linkURL)) as MovieInfo;
                // A profile is chosen only for silent downloads of items that name a preferred
                // profile identity. With isSilent false, the result is null for any item, and an
                // identity with no matching profile also gives null.
                var convProfileForMovie = string.IsNullOrEmpty(movieToDownload.PreferedConversionProfileIdentity) || !isSilent ? null :
                        ConversionProfileManager.Instance.Profiles.FirstOrDefault(vcp => vcp.Identity == movieToDownload.PreferedConversionProfileIdentity);

                // Feed items supply their own default download folder. Plain MovieInfo items pass
                // null.
                string defaultFolder = movieToDownload is FeedItemInfo ? ((FeedItemInfo)movieToDownload).DefaultDownloadLocation : null;
                OnDownload(this, new DownloadEventArgs
                {
                    Url = linkURL,
                    DownloadStartNotification = new DownloadStartNotification((successful,e) => Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                    {
                        btnDownload.IsEnabled = true;
                        // Green (106, 207, 54) signals a successful start and red a failed one.
                        StartDownloadAnimation(successful ? Color.FromRgb(106, 207, 54) : Colors.Red, btnDownload);
                    }), new object[] { })),
                    DefaultFolder = defaultFolder,
                    ConversionProfile = convProfileForMovie,
                    SilentDownload = isSilent
                });

            }
        }

        private void btnBrowserGo_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var url = button.Tag as string;
            // Only a string Tag raises Play.
            if (url != null) { OnPlay(url); }
        }

        private void VideoItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The item grid's Tag carries the group ID. A null or empty ID raises nothing.
                var groupId = ((Grid)sender).Tag as string;
                if (!string.IsNullOrEmpty(groupId)) { OnExpandGroup(groupId); }
            }
        }

        private Label showMoreLabel;
        private BackgroundWorker backgroundDownloadStarter;
        /// <summary>
        /// Header of the current sort column and its arrow adorner. Both are null until the first
        /// SortClick.
        /// </summary>
        private GridViewColumnHeader _CurSortCol = null;
        private SortAdorner _CurAdorner = null;

        /// <summary>
        /// Lets InitDownload with both of its arguments be queued through Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void InitDownloadDelegate(string linkURL, bool isSilent);

        /// <summary>
        /// Keeps the label once it loads so later ShowMoreButton changes can reach it, and applies
        /// any value that was set before it loaded.
        /// </summary>
        private void Label_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            showMoreLabel = (Label)sender;
            showMoreLabel.Visibility = (showMoreButton ? Visibility.Visible : Visibility.Hidden);
        }

        private void SortClick(object sender, RoutedEventArgs e)
        {
            logger.Trace("SortClick");
            GridViewColumnHeader column = (sender as GridViewColumnHeader);
            string sortBy = column.Tag as string;
            // The old adorner is removed before a new one is added, so only one header shows a
            // sort arrow.
            if (_CurSortCol != null) {
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                gridVideoItems.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            // A second click on the same header switches to Descending, and a third returns to
            // Ascending because newDir starts as Ascending. A different header starts Ascending.
            if (_CurSortCol == column && _CurAdorner.Direction == newDir) newDir = ListSortDirection.Descending;

            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            gridVideoItems.Items.SortDescriptions.Clear();
            gridVideoItems.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
            // PriorityIndex is added as a secondary ascending key, so rows that tie on the chosen
            // column stay in priority order.
            if (sortBy != "PriorityIndex") { gridVideoItems.Items.SortDescriptions.Add(new SortDescription("PriorityIndex", ListSortDirection.Ascending)); }
        }

        private bool showMoreButton;
        /// <summary>
        /// Starts as Thumbnail, the enum's zero value. The controls' visibility changes only when
        /// DisplayMode is assigned.
        /// </summary>
        private ExplorerMode displayMode;
        private ICollectionView videoItemSource;
    }
}
