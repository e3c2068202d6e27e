/*
 * Starts the program: sets the UI culture, hooks a message box to the event raised for an
 * unavailable function, unlocks the extra conversion profiles in the Plus version, and then shows
 * the main window.
 */
namespace LorleVia
{
    using System.Globalization;
    using System.Windows;
    using NLog;
    using VD.Core;
    using VD.Core.VideoConversion;
    using WPFLocalization;

    /// <summary>
    /// The program: applies the language, answers the messages of the limited functions, and opens
    /// the main window.
    /// </summary>
    public partial class App : Application
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected override void OnStartup(StartupEventArgs e)
        {
            logger.Trace("OnStartup");
            base.OnStartup(e);
            string language = ApplicationSettings.Instance.Language;
            // An empty setting falls back to the installed UI culture; a name that is no culture
            // makes the CultureInfo constructor throw.
            LocalizationManager.UICulture = string.IsNullOrEmpty(language) ? CultureInfo.InstalledUICulture : new CultureInfo(language);

            // Dispatcher.Invoke shows the box on the UI thread whichever thread raises the event;
            // an Owner that is no Window falls back to MainWindow.
            FunctionalityManagementCore.Instance.FunctionUnavailable += (sender, args) =>
                Dispatcher.Invoke(() => MessageBox.Show(args.Owner as Window ?? MainWindow, LocExtension.GetString("FunctionUnavailable"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information));
            if (FunctionalityManagementCore.Instance.Version == FunctionalityManagementCore.ApplicationVersion.Plus)
                ConversionProfileManager.Instance.ActivateExtraProfiles();

            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
