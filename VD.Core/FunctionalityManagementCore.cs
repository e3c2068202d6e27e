using System;
using System.IO;
using NLog;
using VD.Core.LicensingManagement;

namespace VD.Core
{
    /// <summary>
    /// Which edition runs, and so which functions are available. The edition is Plus only while
    /// the licence server accepts the stored licence; else it is Free, where no limited function is
    /// available.
    /// </summary>
    public class FunctionalityManagementCore
    {
        public enum ApplicationVersion
        {
            Free,
            Beta,
            Plus
        }

        public enum LimitedFunctions
        {
            HistoryCatcher,
            VideoOutputProfiles,
            OutputProfiles,
            Proxy,
            Scheduler,
            RssDownload
        }

        /// <summary>
        /// A limited function was asked for with its message: the program tells the user, over
        /// the owner window.
        /// </summary>
        public class FunctionUnavailableEventArgs : EventArgs
        {
            public LimitedFunctions Function { get; set; }

            public object Owner { get; set; }
        }

        private const string LICENSE_FILE = "license.key";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly FunctionalityManagementCore instance = new FunctionalityManagementCore();
        private bool? licensed;

        public event EventHandler<FunctionUnavailableEventArgs> FunctionUnavailable;

        private FunctionalityManagementCore()
        {
        }

        public static FunctionalityManagementCore Instance
        {
            get { return instance; }
        }

        public ApplicationVersion Version
        {
            get
            {
                if (licensed == null)
                    licensed = ValidateStoredLicense();
                return licensed.Value ? ApplicationVersion.Plus : ApplicationVersion.Free;
            }
        }

        /// <summary>
        /// True when the licence can be stored for this user only, the machine's folder being
        /// closed to the user.
        /// </summary>
        public bool CurrentUserOnly
        {
            get
            {
                try
                {
                    Directory.CreateDirectory(MachineFolder);
                    string probe = Path.Combine(MachineFolder, Guid.NewGuid().ToString());
                    File.WriteAllText(probe, string.Empty);
                    File.Delete(probe);
                    return false;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        private static string MachineFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create), "TelmeLin"); }
        }

        private string LicenseFile
        {
            get { return Path.Combine(CurrentUserOnly ? ApplicationSettings.DataFolder : MachineFolder, LICENSE_FILE); }
        }

        /// <summary>
        /// Asks the licence server; the key is stored only when the server accepts it.
        /// </summary>
        public bool ValidateLicense(string key)
        {
            logger.Trace("ValidateLicense");
            bool accepted = new LicenseServerClient().Validate(key);
            if (accepted)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
                File.WriteAllText(LicenseFile, key);
                licensed = true;
            }
            return accepted;
        }

        public bool CheckAvailability(LimitedFunctions function, bool showMessage)
        {
            return CheckAvailability(function, showMessage, null);
        }

        public bool CheckAvailability(LimitedFunctions function, bool showMessage, object owner)
        {
            logger.Trace(string.Format("CheckAvailability function={0}", function));
            bool available = Version != ApplicationVersion.Free;
            if (!available && showMessage && FunctionUnavailable != null)
                FunctionUnavailable(this, new FunctionUnavailableEventArgs() { Function = function, Owner = owner });
            return available;
        }

        /// <summary>
        /// A stored licence counts only when the server accepts it again.
        /// </summary>
        private bool ValidateStoredLicense()
        {
            logger.Trace("ValidateStoredLicense");
            try
            {
                string file = File.Exists(Path.Combine(ApplicationSettings.DataFolder, LICENSE_FILE)) ? Path.Combine(ApplicationSettings.DataFolder, LICENSE_FILE) : Path.Combine(MachineFolder, LICENSE_FILE);
                return File.Exists(file) && new LicenseServerClient().Validate(File.ReadAllText(file));
            }
            catch (Exception ex)
            {
                logger.DebugException("ValidateStoredLicense", ex);
                return false;
            }
        }
    }
}
