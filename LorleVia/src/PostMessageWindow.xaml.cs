namespace LorleVia
{
    using System.Windows;
    using NLog;

    /// <summary>
    /// Asks the caption and the text of a message to publish; closed other than by OK, it leaves
    /// both empty, so nothing is published.
    /// </summary>
    public partial class PostMessageWindow : Window
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public PostMessageWindow()
        {
            logger.Trace("Init PostMessageWindow");
            InitializeComponent();
        }

        public string MessageCaption
        {
            get { return txtCaption.Text; }
            set { txtCaption.Text = value; }
        }

        public string MessageText
        {
            get { return txtMessage.Text; }
            set { txtMessage.Text = value; }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnOk_Click");
            DialogResult = true;
        }

        protected override void OnClosed(System.EventArgs e)
        {
            logger.Trace("OnClosed");
            if (DialogResult != true)
                MessageCaption = MessageText = string.Empty;
            base.OnClosed(e);
        }
    }
}
