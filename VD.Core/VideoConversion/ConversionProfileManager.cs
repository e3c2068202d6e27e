/*
 * Holds the one shared list of conversion profiles. The first access to Instance loads it from
 * profiles.xml in the data folder with DataContractSerializer, or builds the two basic profiles
 * when that file is absent or unreadable. Callers change Profiles in place and call SaveProfiles
 * to write them back. ActivateExtraProfiles adds the licensed device profiles from DevicePresets
 * and then saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using NLog;
using VD.Core.Common;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// The conversion profiles, kept in a file of the user's application data. A new install has
    /// two basic profiles; the second keeps the video as it was downloaded and is the default.
    /// </summary>
    public class ConversionProfileManager
    {
        private const string PROFILES_FILE = "profiles.xml";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly object instanceLock = new object();
        private static ConversionProfileManager instance;

        private ConversionProfileManager()
        {
            Profiles = Load();
        }

        public static ConversionProfileManager Instance
        {
            get
            {
                // The lock makes threads that arrive together at the first access build and load a
                // single instance.
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new ConversionProfileManager();
                    return instance;
                }
            }
        }

        public SerializableList<VideoConversionProfile> Profiles { get; set; }

        private static string ProfilesFile
        {
            get { return Path.Combine(ApplicationSettings.DataFolder, PROFILES_FILE); }
        }

        private static SerializableList<VideoConversionProfile> Load()
        {
            logger.Trace("Load");
            if (File.Exists(ProfilesFile))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(ProfilesFile))
                        return (SerializableList<VideoConversionProfile>)new DataContractSerializer(typeof(SerializableList<VideoConversionProfile>)).ReadObject(stream);
                }
                catch (Exception ex)
                {
                    // Any read or format error is only logged and the defaults are used, so a
                    // damaged file is overwritten on the next save.
                    logger.DebugException("Unable to read the profiles", ex);
                }
            }
            // The mp4 profile names codecs and so converts. The flv one names none, so
            // NeedsConversion is false and VideoConverter copies the download.
            return new SerializableList<VideoConversionProfile>()
            {
                new VideoConversionProfile() { Name = "MP4 video", Identity = "mp4", TargetDevice = VideoConversionProfile.TargetDevices.Undefined, FileFormat = "mp4", VideoCodec = "libx264", AudioCodec = "aac" },
                new VideoConversionProfile() { Name = "FLV video (as downloaded)", Identity = "flv", TargetDevice = VideoConversionProfile.TargetDevices.Undefined, FileFormat = "flv" }
            };
        }

        public void SaveProfiles()
        {
            logger.Trace("SaveProfiles");
            Directory.CreateDirectory(ApplicationSettings.DataFolder);
            // File.Create replaces the whole file with the current list.
            using (FileStream stream = File.Create(ProfilesFile))
                new DataContractSerializer(typeof(SerializableList<VideoConversionProfile>)).WriteObject(stream, Profiles);
        }

        /// <summary>
        /// Adds a profile for each device that has none yet; the device profiles come with the
        /// licence.
        /// </summary>
        public void ActivateExtraProfiles()
        {
            logger.Trace("ActivateExtraProfiles");
            if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.VideoOutputProfiles, false))
                return;
            foreach (VideoConversionProfile.TargetDevices device in DevicePresets.Devices)
            {
                // Any profile with the device's TargetDevice covers that device, so calling this
                // again adds no duplicates. Get gives no null here, because Devices are the
                // template keys.
                if (!Profiles.Any(profile => profile.TargetDevice == device))
                    Profiles.Add(DevicePresets.Get(device));
            }
            // Saves even when nothing was added.
            SaveProfiles();
        }
    }
}
