using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VD.Core.Video.Search;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows;
using System.Collections;
using VD.Core.ErrorManagement;
using System.Threading;
using VD.Core;
using VD.Core.Integration;
using System.ComponentModel;
using System.Windows.Input;
using NLog;
using WPFLocalization;

namespace LorleVia
{        
    /// <summary>
    /// Liste des vidéos retournées par les critères saisis
    /// </summary>
    public partial class SearchPanel : UserControl
    {
        #region  Constantes

        //La nombre d'éléments affichés par page
        private const int DEFAULT_PAGESIZE = 20;

        #endregion

        #region Membres
        /// <summary>
        /// Static, so every SearchPanel instance shares one logger.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced by each new search; no search starts while one is still running.
        /// </summary>
        private Thread videoSearchThread;

        private bool isActive;
        #endregion

        #region Evènements
        public event EventHandler<UrlEventArgs> Play;

        public event EventHandler<DownloadEventArgs> Download;

        public event EventHandler<UrlEventArgs> Browse;

        #endregion
        public SearchPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A chaque appui sur une touche dans le champ critère.
        /// Permet de lancer la recherche quand la touche Entré est enfoncée.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtSearchTop_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in the keyword box does the same as clicking the button, so it also cancels a
            // search that is still running.
            if (e.Key == Key.Return)
            {
                this.btnSearchTop_Click(sender, new RoutedEventArgs());
            }
        }

        #region  Gestion de la recherche

        /// <summary>
        /// Click sur le bouton rechercher
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSearchTop_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles: SetState relabels it Cancel while a search runs, and a click
            // then stops the search instead of starting one.
            if (!IsActive)
            {
                // A keyword is required, except when the list combo is shown, where the selected
                // list stands in for the keyword.
                if (txtSearchTop.Text != string.Empty || cbMyLists.Visibility == Visibility.Visible)
                    this.InitSearch();
                else
                    System.Windows.MessageBox.Show(LocExtension.GetString("EnterKeyword"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                this.StopSearch();
            }
        }

        /// <summary>
        /// Arrête la recherche en cours
        /// </summary>
        private void StopSearch()
        {
            // IsAlive, as a search that waits for the site's answer is not in the Running state.
            if (videoSearchThread != null &&
                videoSearchThread.IsAlive)
            {
                // The abort surfaces in Search as a ThreadAbortException, which is swallowed
                // there; its finally block still runs and stores the parameters.
                videoSearchThread.Abort();
            }

            // Reset here as well, so the button is back to Search even if no running thread was
            // aborted.
            SetState(false);
        }

        /// <summary>
        /// Modifie l'état de la fenêtre (State)
        /// </summary>
        /// <param name="isActive"></param>
        private void SetState(bool isActive)
        {
            if (isActive)
            {
                IsActive = true;

                this.Cursor = Cursors.Wait;
                // The site menu cannot be opened from the arrow while a search runs.
                DropDownButton.IsEnabled = false;
                ((TextBlock)btnSearchTop.Content).Text = LocExtension.GetString("Cancel");
                btnSearchTop.Cursor = Cursors.Arrow;
            }
            else
            {
                IsActive = false;

                this.Cursor = Cursors.Arrow;
                btnSearchTop.Cursor = Cursors.Arrow;
                DropDownButton.IsEnabled = true;

                ((TextBlock)btnSearchTop.Content).Text = LocExtension.GetString("Search");
            }
        }

        /// <summary>
        /// Initialisation de la recherche
        /// </summary>
        private void InitSearch()
        {
            var selSearchType = FindCurrentSearchMode();
            SearchParameters searchParams = new SearchParameters { Keywords = this.txtSearchTop.Text, Type = selSearchType};
            searchParams.Sites = this.SelectedSites;
            // A start index of 0 makes Search replace the listed items instead of appending to
            // them.
            searchParams.SearchStartIndex = 0;

            videoSearchThread = new Thread(Search);
            videoSearchThread.Start(searchParams);
        }

        private SearchType FindCurrentSearchMode()
        {
            // SelectedValue is the item's Tag (SelectedValuePath="Tag"), and it must name a
            // SearchType member or Enum.Parse throws.
            SearchType selSearchType = (SearchType)Enum.Parse(typeof(SearchType), (string)cbSearchType.SelectedValue);

            if (selSearchType == SearchType.MyVideos)
            {
                // For My videos, the actual type comes from the list combo, and a list must be
                // selected; a null value makes Enum.Parse throw.
                selSearchType = (SearchType)Enum.Parse(typeof(SearchType), (string)cbMyLists.SelectedValue);
            }
            return selSearchType;
        }

        /// <summary>
        /// Poursuit la recherche dans le mode actif précedent
        /// </summary>
        private void ContinueSearch()
        {
            // While a search runs, its results come first and nothing more is asked.
            if (IsActive)
                return;
            // With no earlier search, continuing starts a fresh search from the current controls.
            if (LastSearchParameters == null)
                InitSearch();
            else
            {
                videoSearchThread = new Thread(Search);
                // The stored parameters are changed in place, so each request moves on by a page:
                // 0, then 20, then 40.
                LastSearchParameters.SearchStartIndex +=  DEFAULT_PAGESIZE;
                videoSearchThread.Start(LastSearchParameters);
            }
        }

        /// <summary>
        /// Lance la recherche en se basant sur un thread
        /// </summary>
        /// <param name="criterion"></param>
        private void Search(object criterion)
        {
            // Invoke waits, so the busy state is set before the query starts.
            this.Dispatcher.Invoke((ThreadStart)delegate
            {
                SetState(true);
            });

            SearchParameters searchParams = criterion as SearchParameters;

            try
            {
                // Runs on the worker thread, so the UI stays responsive while results are fetched.
                IList<VD.Core.MovieInfo> infos = VideoSearchManager.SearchVideos(searchParams.Type, searchParams.Keywords, searchParams.SearchStartIndex, DEFAULT_PAGESIZE, searchParams.Sites);
                this.Dispatcher.BeginInvoke((ThreadStart)delegate()
                {
                    int resultCount = infos.Count;
                    if (searchParams.SearchStartIndex == 0)
                    {
                        // The second argument is true only when a full page of 20 came back,
                        // meaning more results may exist.
                        this.itemsExplorer.Fill(infos, resultCount >= DEFAULT_PAGESIZE);
                    }
                    else
                    {
                        this.itemsExplorer.Append(infos, resultCount >= DEFAULT_PAGESIZE);
                    }

                    // Set for each page, so an empty continuation page also shows the warning.
                    txtWarning.Visibility = resultCount > 0 ? Visibility.Hidden : Visibility.Visible;
                }
                );
            }
            catch (ThreadAbortException)
            { }
            catch (TelmeLinException ex)
            {
                //Enregistre l'erreur dans le gestionnaire de log
                VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = ex.Message, Occurred = DateTime.Now, Exception = ex });
            }
            catch (Exception e)
            {
                // Any other failure, such as a network error, reaches the application log too.
                logger.DebugException("Search failed", e);
                VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = e.Message, Occurred = DateTime.Now, Exception = e });
            }
            finally
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    // Stored even after a failure or an abort, so a later AskMore continues from
                    // these parameters.
                    LastSearchParameters = searchParams;
                    SetState(false);
                });
            }
        }

        /// <summary>
        /// Critère de recherche saisi
        /// </summary>
        public string SearchCriterion
        {
            get
            {
                // The keyword text is written to the Trace log on every read.
                logger.Trace(string.Format("SearchCriterion={0}", txtSearchTop.Text));
                return this.txtSearchTop.Text;
            }
            set
            {
                logger.Trace(string.Format("set SearchCriterion={0}", value));
                this.txtSearchTop.Text = value;
            }
        }

        /// <summary>
        /// Evènement signalant un changement d'état Actif/inactif
        /// </summary>
        public event EventHandler ActivityChange;

        /// <summary>
        /// Actif quand la recherche est en cours
        /// </summary>
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                // ActivityChange is raised on every set, even when the value does not change.
                isActive = value;

                OnActivityChanged();
            }
        }

        private void OnActivityChanged()
        {
            if (this.ActivityChange != null)
            {
                this.ActivityChange(this, new EventArgs());
            }
        }
        #endregion

        #region  Menu
        /// <summary>
        /// Affiche le menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSearchTop_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (this.btnSearchTop.ContextMenu != null)
            {
                // Opens the site menu below the button instead of at the mouse position.
                this.btnSearchTop.ContextMenu.PlacementTarget = this.btnSearchTop;
                this.btnSearchTop.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

                System.Windows.Controls.ContextMenuService.SetPlacement(this.btnSearchTop, System.Windows.Controls.Primitives.PlacementMode.Bottom);

                this.btnSearchTop.ContextMenu.IsOpen = true;
            }

            // Marks the event handled so WPF does not also open the menu at its default place.
            e.Handled = true;
        }

        /// <summary>
        /// Affiche le menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void DropDownButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The arrow button opens the same site menu with a left click.
            if (this.btnSearchTop.ContextMenu != null)
            {
                this.btnSearchTop.ContextMenu.PlacementTarget = this.btnSearchTop;
                this.btnSearchTop.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

                System.Windows.Controls.ContextMenuService.SetPlacement(this.btnSearchTop, System.Windows.Controls.Primitives.PlacementMode.Bottom);

                this.btnSearchTop.ContextMenu.IsOpen = true;
            }
        } 
        #endregion

        #region  Menu contextuel

        /// <summary>
        /// Copie l'url du média sélectionné
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuContextItemCopyURL_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses SelectedItem only; Download is the only action that handles several selected
            // items.
            if (itemsExplorer.SelectedItem != null)
                System.Windows.Clipboard.SetText(itemsExplorer.SelectedItem.LinkUrl);
        }

        /// <summary>
        /// Ouvre la page du média dans un navigateur internet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuContextItemOpenVideo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (itemsExplorer.SelectedItem != null)
                OnBrowse(itemsExplorer.SelectedItem.LinkUrl);
        }

        /// <summary>
        /// Télécharge le média
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuContextItemDownloadVideo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Queues every selected item, not only SelectedItem.
            foreach (VD.Core.MovieInfo item in itemsExplorer.SelectedItems)
                itemsExplorer.InitDownload(item.LinkUrl, false);
        }

        private void OnPlay(string url)
        {
            if (this.Play != null)
            {
                this.Play(this, new UrlEventArgs { Url = url });
            }
        }

        private void OnBrowse(string url)
        {
            if (this.Browse != null)
            {
                this.Browse(this, new UrlEventArgs { Url = url });
            }
        }

        private void OnDownload(object sender, DownloadEventArgs e)
        {
            if (this.Download != null)
            {
                // Passes the same arguments on, with this panel as the sender.
                this.Download(this, e);
            }
        }

        #region  VideoItemsExplorer events

        /// <summary>
        /// Demande de play sur le ItemsExplorer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void itemsExplorer_Play(object sender, UrlEventArgs e)
        {
            OnPlay(e.Url);
        }

        /// <summary>
        /// Demande de navigation sur le ItemsExplorer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void itemsExplorer_Browse(object sender, UrlEventArgs e)
        {
            OnBrowse(e.Url);
        }

        /// <summary>
        /// Le ItemExplorer réclame de nouvelles infos
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void itemsExplorer_AskMore(object sender, EventArgs e)
        {
            ContinueSearch();
        }

        #endregion

        #endregion

        #region Search types menu management

        private void cbSearchType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This can run during InitializeComponent, before txtSearchTop exists, which is why
            // the else branch checks it for null.
            var tag = (string)((ComboBoxItem)e.AddedItems[0]).Tag;
            if (tag == Enum.GetName(typeof(SearchType), SearchType.MyVideos))
            {
                // My videos requires a YouTube integration option that is authorizable.
                var youtubeInteg = ApplicationSettings.Instance.IntegrationOptions.Values.FirstOrDefault(io => io is YouTubeIntegrationOption);

                if (youtubeInteg == null || !((YouTubeIntegrationOption)youtubeInteg).IsAuthorizable)
                {
                    System.Windows.MessageBox.Show(LocExtension.GetString("IntegrationLogInRequired"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
                    // Goes back to the previous selection, which raises this handler again for
                    // that item.
                    cbSearchType.SelectedItem = e.RemovedItems[0];
                    return;
                }

                // The text box and the list combo share column 3; only one is visible at a time.
                this.txtSearchTop.Visibility = System.Windows.Visibility.Hidden;
                this.cbMyLists.Visibility = System.Windows.Visibility.Visible;
            }
            else if (this.txtSearchTop != null && this.txtSearchTop.Visibility != System.Windows.Visibility.Visible)
            {
                this.txtSearchTop.Visibility = System.Windows.Visibility.Visible;
                this.cbMyLists.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private IList<string> SelectedSites
        {
            get
            {
                // A new list on each read, in a fixed site order, and empty when no site is
                // checked.
                IList<string> sites = new List<string>();
                if (mnuYouTube.IsChecked)
                    sites.Add("youtube.com");
                if (mnuGoogle.IsChecked)
                    sites.Add("video.google.com");
                if (mnuYahoo.IsChecked)
                    sites.Add("video.yahoo.com");
                if (mnuDailyMotion.IsChecked)
                    sites.Add("www.dailymotion.com");

                return sites;
            }
        }

        #endregion

        #region VideoItemsExplorer Group managemenet
        /// <summary>
        /// Expansion d'un groupe
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void itemsExplorer_ExpandGroup(object sender, VideoItemGroupEventArgs e)
        {
            // While a search runs, its results come first and the group is not expanded.
            if (IsActive)
                return;
            // The group's ID is used as the keyword for a plain video search, and results replace
            // the list because the start index is 0.
            SearchParameters searchParams = new SearchParameters { Keywords = e.GroupID, Type = SearchType.Videos };
            searchParams.Sites = this.SelectedSites;
            searchParams.SearchStartIndex = 0;

            videoSearchThread = new Thread(Search);
            videoSearchThread.Start(searchParams);
        }

        #endregion

        #region ContextMenu Management

        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            VD.Core.MovieInfo vd = itemsExplorer.SelectedItem;

            ContextMenu cm = (ContextMenu)sender;
            if (vd != null)
            {
                foreach (MenuItem mnu in cm.Items)
                {
                    // Items are disabled for a group entry; with nothing selected, they keep
                    // whatever state they had before.
                    mnu.IsEnabled = !vd.IsGroup;
                }
            }
        }

        #endregion

        #region View Mode Management

        private void ViewMode_Changed(object sender, RoutedEventArgs e)
        {
            // Checked fires during InitializeComponent, before itemsExplorer is created, hence the
            // null check.
            if (this.itemsExplorer != null)
                this.itemsExplorer.DisplayMode = rbThumbnailsMode.IsChecked == true ? LorleVia.VideoItemsExplorer.ExplorerMode.Thumbnail : VideoItemsExplorer.ExplorerMode.Grid;
        }

        #endregion
        /// <summary>
        /// Set only in Search's finally block, on the UI thread; it stays null until the first
        /// search ends.
        /// </summary>
        private SearchParameters LastSearchParameters { get; set; }
    }
}
