using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using NLog;
using VD.Core.Feeds;
using VD.Core.Integration;

namespace VD.Core
{
    /// <summary>
    /// The user's settings, kept in a file of the user's application data folder.
    /// </summary>
    [DataContract(Name = "Settings", Namespace = "")]
    public class ApplicationSettings
    {
        /// <summary>
        /// How often updates are looked for, in days.
        /// </summary>
        public enum CheckForUpdatesIntervals
        {
            DAILY = 1,
            WEEKLY = 7,
            WEEKLY2 = 14,
            MONTHLY = 30
        }

        /// <summary>
        /// What the window's close button does, in the order the settings window offers them.
        /// </summary>
        public enum CloseActions
        {
            Ask,
            MinimizeToTray,
            Exit
        }

        private const string SETTINGS_FILE = "settings.xml";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly object instanceLock = new object();
        private static ApplicationSettings instance;

        private ApplicationSettings()
        {
            SetDefaults();
        }

        public static ApplicationSettings Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = Load();
                    return instance;
                }
            }
        }

        /// <summary>
        /// The folder of the program's files in the user's application data.
        /// </summary>
        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TelmeLin"); }
        }

        #region Settings
        [DataMember] public bool MonitorClipboard { get; set; }
        [DataMember] public bool DownloadURLImmediately { get; set; }
        [DataMember] public bool ShowSaveConfirmation { get; set; }
        [DataMember] public string DefaultDirectory { get; set; }
        [DataMember] public string AutomaticDirectory { get; set; }
        [DataMember] public string Language { get; set; }
        [DataMember] public int MaxConcurentDownloads { get; set; }
        [DataMember] public int MaxConcurentConversions { get; set; }
        [DataMember] public long MaxCacheFolderSizeBytes { get; set; }
        [DataMember] public CloseActions DefaultCloseAction { get; set; }
        [DataMember] public bool ProvideUsageInformation { get; set; }
        [DataMember] public bool EnableHistoryCatcher { get; set; }
        [DataMember] public bool RunOnLoad { get; set; }
        [DataMember] public int FeedsUpdateRegularity { get; set; }
        [DataMember] public int CheckForUpdates { get; set; }
        [DataMember] public bool HttpProxyUse { get; set; }
        [DataMember] public string HttpProxy { get; set; }
        [DataMember] public string HttpPort { get; set; }
        [DataMember] public string ProxyUser { get; set; }
        [DataMember] public string ProxyPassword { get; set; }
        [DataMember] public bool SchedulerEnabled { get; set; }
        [DataMember] public bool WeekdaysDownloads { get; set; }
        [DataMember] public bool WeekendsDownloads { get; set; }
        [DataMember] public bool ScheduleEnableTimeLimits { get; set; }
        /// <summary>The time of day from which scheduled downloads run.</summary>
        [DataMember] public DateTime ScheduledDownloadsFrom { get; set; }
        /// <summary>The time of day until which scheduled downloads run.</summary>
        [DataMember] public DateTime ScheduledDownloadsTo { get; set; }
        /// <summary>The root of the disc drive that burning tasks write to.</summary>
        [DataMember] public string BurnerDrive { get; set; }
        /// <summary>When updates were last looked for.</summary>
        [DataMember] public DateTime LastUpdateCheck { get; set; }

        /// <summary>
        /// The integration options by their type's short name; only their settings are kept.
        /// </summary>
        public Dictionary<string, CommonIntegrationOption> IntegrationOptions { get; private set; }

        [DataMember(Name = "IntegrationOptions")]
        private Dictionary<string, Dictionary<string, string>> IntegrationSettings
        {
            get { return IntegrationOptions.ToDictionary(option => option.Key, option => option.Value.IntegrationSettings); }
            set { IntegrationOptions = value.ToDictionary(option => option.Key, option => CreateOption(option.Key, option.Value)); }
        }

        /// <summary>
        /// The option of the type that the key names, in VD.Core.Integration.
        /// </summary>
        private static CommonIntegrationOption CreateOption(string name, Dictionary<string, string> settings)
        {
            Type type = typeof(CommonIntegrationOption).Assembly.GetType(typeof(CommonIntegrationOption).Namespace + "." + name);
            if (type == null || !typeof(CommonIntegrationOption).IsAssignableFrom(type))
                type = typeof(CommonIntegrationOption);
            return (CommonIntegrationOption)Activator.CreateInstance(type, settings);
        }
        #endregion

        /// <summary>
        /// A new install's settings; they pass every check of the settings window.
        /// </summary>
        private void SetDefaults()
        {
            MonitorClipboard = true;
            ShowSaveConfirmation = true;
            DefaultDirectory = string.Empty;
            AutomaticDirectory = string.Empty;
            Language = string.Empty;
            MaxConcurentDownloads = 2;
            MaxConcurentConversions = 1;
            MaxCacheFolderSizeBytes = 1024L * 1024 * 1024;
            FeedsUpdateRegularity = (int)FeedsUpdater.IntervalTypes.Daily;
            CheckForUpdates = (int)CheckForUpdatesIntervals.WEEKLY;
            HttpProxy = HttpPort = ProxyUser = ProxyPassword = string.Empty;
            WeekdaysDownloads = WeekendsDownloads = true;
            ScheduledDownloadsFrom = new DateTime(2000, 1, 1, 1, 0, 0);
            ScheduledDownloadsTo = new DateTime(2000, 1, 1, 7, 0, 0);
            IntegrationOptions = new Dictionary<string, CommonIntegrationOption>();
            BurnerDrive = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.CDRom).Select(drive => drive.RootDirectory.FullName).FirstOrDefault() ?? string.Empty;
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        /// <summary>
        /// Reads the settings file; a new install, or a file that can't be read, gives the
        /// defaults.
        /// </summary>
        internal static ApplicationSettings Load()
        {
            logger.Trace("Load");
            string file = Path.Combine(DataFolder, SETTINGS_FILE);
            if (File.Exists(file))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(file))
                        return (ApplicationSettings)new DataContractSerializer(typeof(ApplicationSettings)).ReadObject(stream);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to read the settings", ex);
                }
            }
            return new ApplicationSettings();
        }

        public void Save()
        {
            logger.Trace("Save");
            Directory.CreateDirectory(DataFolder);
            using (FileStream stream = File.Create(Path.Combine(DataFolder, SETTINGS_FILE)))
                new DataContractSerializer(typeof(ApplicationSettings)).WriteObject(stream, this);
        }
    }
}
