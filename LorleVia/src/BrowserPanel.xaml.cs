using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media;

using VD.Core.Video;
using WPFLocalization;
using NLog;

using UserControl = System.Windows.Controls.UserControl;
using WebBrowser = System.Windows.Forms.WebBrowser;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace LorleVia
{
    /// <summary>
    /// Интерфейс посмотра видео и скачивания
    /// </summary>
    public partial class BrowserPanel : UserControl
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
  
        /// <summary>
        /// Шаблон старницы документатции
        /// </summary>
        private const String DEFAULT_BROWSER_PAGE_TEMPLATE = "http://docs.example/{0}/vd3-start";

        private EventHandler<DownloadEventArgs> _Download;
        /// <summary>
        /// Собятие добавения видио в приложения
        /// </summary>
        public event EventHandler<DownloadEventArgs> Download
        {
            add { _Download += value; }
            remove { _Download -= value; }
        }

        // Браузер 
        private WebBrowser Browser;
        // Анимация вокруг кнопки Скачать
        private Storyboard downloadStoryBoard = new Storyboard();

        // Признак - была ли страница загружена при начальном отображении
        private bool activated;

        // Признак активности браузера - используется для определения будет ли использоваться браузер или другой плейер
        private bool isActive;

        private EventHandler _ActivityChange;
        /// <summary>
        /// Событие изменения связи с видио-ссылкой.
        /// 
        /// При начальной загрузке обычно связи нет. Если пользователь указал видео-ссылку на странице браузера или 
        /// указал видио в списке покупки, то связь есть
        /// </summary>
        public event EventHandler ActivityChange
        {
            add { _ActivityChange += value; }
            remove { _ActivityChange -= value; }
        }
 
        public BrowserPanel()
        {
            logger.Trace("Init BrowserPanel");

            InitializeComponent();

            Browser = browserHost;
            // This suppresses script error dialogs raised by the pages being browsed.
            Browser.ScriptErrorsSuppressed = true;

            Browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(Browser_DocumentCompleted);
            Browser.Navigating += new WebBrowserNavigatingEventHandler(Browser_Navigating);
            Browser.Navigated += new WebBrowserNavigatedEventHandler(Browser_Navigated);

            activated = false;
        }

        /// <summary>
        /// Активация браузера освует разового перехода на страницу документации
        /// </summary>
        public void Activate()
        {
            logger.Trace("Activate");

            // The documentation page opens only once, on the first activation.
            if (!activated)
            {
                // The documentation page follows the UI language: {0} receives the two-letter
                // code, such as "en".
                String url =
                    String.Format(DEFAULT_BROWSER_PAGE_TEMPLATE, LocalizationManager.UICulture.TwoLetterISOLanguageName);
                txtUrlBrowser.Text = url;

                NavigateBrowser(url);
                activated = true;
            }
        }

        private void txtUrlBrowser_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                logger.Trace("txtUrlBrowser_PreviewKeyUp");

                NavigateBrowser(txtUrlBrowser.Text);
            }
        }

        private void btnBrowserGo_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBrowserGo_Click");

            NavigateBrowser(txtUrlBrowser.Text);
        }

        private void btnBrowserSelectedSiteGo_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBrowserSelectedSiteGo_Click");

            try
            {
                // The cast throws if nothing is selected or the item is not a ComboBoxItem, and
                // Tag.ToString throws if Tag is null. Both cases end in the catch and show an
                // error message.
                txtUrlBrowser.Text = ((ComboBoxItem)cbVideo.SelectedItem).Tag.ToString();
                NavigateBrowser(txtUrlBrowser.Text);
            }
            catch (Exception ee)
            {
                logger.DebugException("Problems with open selected web-site", ee);

                MessageBox.Show(
                    LocExtension.GetString("ProblemToOpenWebSite"),
                    LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
        }

        private void btnBrowserBack_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBrowserBack_Click");

            Browser.GoBack();
        }

        private void btnBrowserForward_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBrowserForward_Click");

            Browser.GoForward();
        }

        private void btnBrowserStop_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBrowserStop_Click");

            Browser.Stop();
        }

        private void btnBrowserDownload_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBrowserDownload_Click");

            // An empty address box is ignored.
            if (!String.IsNullOrEmpty(txtUrlBrowser.Text))
                OnDownload(sender, txtUrlBrowser.Text);
        }

        /// <summary>
        /// Указать какой URL нужно открыть в браузере
        /// </summary>
        /// <param name="url">URL?</param>
        public void NavigateBrowser(String url)
        {
            logger.Trace(string.Format("NavigateBrowser url={0}", url));

            // Set here as well as in Activate, so a later Activate call does not replace a page
            // the user already opened with the documentation page.
            activated = true;
            if (url.IndexOf("://") == -1)
                url = "http://" + url;

            try
            {
                Browser.Navigate(new Uri(url));
            }
            catch (UriFormatException ee)
            {
                logger.DebugException("Problems with open web-site", ee);

                MessageBox.Show(
                    LocExtension.GetString("ProblemToOpenWebSite"),
                    LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Обработчик завершения навигации: обновим адрес и видимость кнопки Download
        /// </summary>
        /// <param name="sender">пославший</param>
        private void Browser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            logger.Trace("Browser_Navigated");

            txtUrlBrowser.Text = e.Uri.ToString();
            IsActive = false;
            BrowserDownloadVisible();
        }


        /// <summary>
        /// В нужно месте обработаем события навигации браузера
        /// </summary>
        /// <param name="sender">пославший</param>
        /// <param name="e"> событие</param>
        private void Browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            logger.Trace("Browser_Navigating");

            // активность при переходе с одного URL на другой
            // связь с видок-ссылкой определится позже 
            IsActive = true;
        }
        
        /// <summary>
        /// Обработчик завершения навигации: обновим адрес и видимость кнопки Download
        /// </summary>
        /// <param name="sender">пославший</param>
        private void Browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            logger.Trace("Browser_Navigated");

            txtUrlBrowser.Text = Browser.Url.ToString();
            // The address box follows the browser, so links clicked inside the page, Back and
            // Forward all update the address and the Download button.
            IsActive = false;
            BrowserDownloadVisible();
        }

        private void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
        }
        
        /// <summary>
        /// Определить видимость кнопки Download
        /// </summary>
        private void BrowserDownloadVisible()
        {
            logger.Trace(string.Format("BrowserDownloadVisible url={0}", Url));

            // The Download button is shown only when GetHandlerByURL returns a handler for the
            // current address text. The glow is cleared first so a success or failure colour from
            // an earlier link does not show on the new page; the animation that holds the radius
            // is removed, or it would keep overriding the value set here.
            var handler = Url.GetHandlerByURL();

            btnBrowserDownload.Effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
            ((DropShadowEffect)btnBrowserDownload.Effect).BlurRadius = 0;
            ((DropShadowEffect)btnBrowserDownload.Effect).Color = Colors.Transparent;
            // Hidden, unlike Collapsed, keeps the button's column width, so the Go buttons and
            // list do not shift when it appears.
            btnBrowserDownload.Visibility = (handler != null) ? Visibility.Visible : Visibility.Hidden;
        }
        
        /// <summary>
        /// Обработчик сбытия Download
        /// </summary>
        /// <param name="url">Ссылка на видио</param>
        private void OnDownload(object sender, String url)
        {
            logger.Trace("OnDownload");

            if (_Download != null)
            {
                // The button stays disabled until the handler calls DownloadStartNotification. If
                // there are no subscribers, nothing happens and the button stays enabled.
                btnBrowserDownload.IsEnabled = false;
                _Download(this, new DownloadEventArgs {
                    Url = url,
                    DownloadStartNotification =  
                         (successful,e)=>
                            {
                                // The notification may come from another thread, and WPF controls
                                // can only be touched on their own thread. Invoke is synchronous,
                                // so the notifying thread waits until the button and glow are
                                // updated.
                                Dispatcher.Invoke(
                                    new System.Threading.ThreadStart(() =>
                                    {
                                        btnBrowserDownload.IsEnabled = true;
                                        // Green means the download started and red means it
                                        // failed.
                                        StartDownloadAnimation(successful ? Color.FromRgb(106, 207, 54) : Colors.Red);
                                    
                                    }));
                            }
                });
            }
        }

        public String Url
        {
            get
            {
                logger.Trace(String.Format("Url={0}", txtUrlBrowser.Text));

                return txtUrlBrowser.Text;
            }

            set
            {
                logger.Trace(String.Format("set Url={0}", value));

                txtUrlBrowser.Text = value;
            }
        }


        /// <summary>
        /// Можно ли использовать плеер для сайта текущего URL 
        /// </summary>
        public bool IsActive
        {
            get
            {
                logger.Trace(String.Format("IsActive={0}", isActive));

                return isActive;
            }

            set
            {
                logger.Trace(String.Format("set IsActive={0}", value));

                isActive = value;
                OnActivityChanged();
            }
        }

        private void OnActivityChanged()
        {
            logger.Trace("OnActivityChanged");

            if (_ActivityChange != null)
                _ActivityChange(this,new EventArgs() );
        }

        private void cbVideo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            logger.Trace("cbVideo_SelectionChanged");

            try
            {
                // Selections made before the control is loaded are ignored, so nothing is
                // navigated while the list is being filled.
                if (this.IsLoaded)
                {
                    txtUrlBrowser.Text = ((ComboBoxItem)cbVideo.SelectedItem).Tag.ToString();
                    Browser.Navigate(new Uri(((ComboBoxItem)cbVideo.SelectedItem).Tag.ToString()));
                }
            }
            catch (Exception ee)
            {
                logger.DebugException("Problems with open selected web-site", ee);

                MessageBox.Show(
                    LocExtension.GetString("ProblemToOpenWebSite"),
                    LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information
                );
            }
        }

        private void StartDownloadAnimation(Color color)
        {
            ((DropShadowEffect)btnBrowserDownload.Effect).Color = color;

            // The storyboard is built only on the first call. Later calls reuse the same animation
            // and only change the shadow colour before starting it again.
            if (downloadStoryBoard.Children.Count == 0)
            {
                // Добавим анимацию вокруг кнопки
                Duration duration = new Duration(new TimeSpan(5000));
                // Duration is 5000 ticks, which is 0.5 ms. SpeedRatio 0.001 stretches it a
                // thousandfold to 0.5 s per pass, so with two repeats the glow grows from 0 to 15
                // over about 1 s. HoldEnd then keeps the radius at 15 until BrowserDownloadVisible
                // resets it on the next navigation.
                DoubleAnimation doubleAnimation = new DoubleAnimation(0, 15, duration);
                doubleAnimation.SpeedRatio = 0.001;
                doubleAnimation.FillBehavior = FillBehavior.HoldEnd;
                doubleAnimation.RepeatBehavior = new RepeatBehavior(2);
                doubleAnimation.BeginTime = new TimeSpan(0, 0, 0);


                downloadStoryBoard.Children.Add(doubleAnimation);
                Storyboard.SetTarget(doubleAnimation, btnBrowserDownload);
                Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("Effect.BlurRadius"));
            }

            downloadStoryBoard.Begin();
        }
    }
}
