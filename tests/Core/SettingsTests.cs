/*
 * Checks ApplicationSettings persistence. Values changed on a loaded instance and saved are read
 * back by a second Load, including an integration option's settings dictionary. A Load with no
 * settings file gives defaults that pass each range and existence check below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VD.Core;
using VD.Core.Integration;
using Xunit;

namespace TelmeLin.Tests.Core
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsAreReadBackByAFreshLoad()
        {
            ApplicationSettings settings = ApplicationSettings.Load();
            settings.DefaultDirectory = "/videos";
            // 5 GiB is 5368709120 bytes, above the int range, so this checks that the full long
            // survives the round trip.
            settings.MaxCacheFolderSizeBytes = 5L * 1024 * 1024 * 1024;
            settings.DefaultCloseAction = ApplicationSettings.CloseActions.MinimizeToTray;
            // Only the time of day is asserted after reading.
            settings.ScheduledDownloadsFrom = new DateTime(2000, 1, 1, 22, 30, 0);
            // -1 is not one of the named intervals, so the value must be kept as a plain number.
            settings.CheckForUpdates = -1;
            settings.IntegrationOptions.Add("YouTubeIntegrationOption", new CommonIntegrationOption(new Dictionary<string, string> { { "Token", "abc" } }));
            settings.Save();

            ApplicationSettings read = ApplicationSettings.Load();

            Assert.Equal("/videos", read.DefaultDirectory);
            Assert.Equal(5L * 1024 * 1024 * 1024, read.MaxCacheFolderSizeBytes);
            Assert.Equal(ApplicationSettings.CloseActions.MinimizeToTray, read.DefaultCloseAction);
            Assert.Equal(new TimeSpan(22, 30, 0), read.ScheduledDownloadsFrom.TimeOfDay);
            Assert.Equal(-1, read.CheckForUpdates);
            Assert.Equal("abc", read.IntegrationOptions["YouTubeIntegrationOption"].IntegrationSettings["Token"]);
            // Not set above, so this reads back the value the settings start with.
            Assert.True(read.MonitorClipboard);
            // The saved file is deleted so later Loads start from defaults again.
            File.Delete(Path.Combine(ApplicationSettings.DataFolder, "settings.xml"));
        }

        /// <summary>Walks the checks of the settings window's OK over a new install's values.</summary>
        [Fact]
        public void NewInstallDefaultsPassTheSettingsWindowChecks()
        {
            // Created first because File.Delete throws when the folder is missing, though not when
            // only the file is.
            Directory.CreateDirectory(ApplicationSettings.DataFolder);
            File.Delete(Path.Combine(ApplicationSettings.DataFolder, "settings.xml"));
            ApplicationSettings settings = ApplicationSettings.Load();

            Assert.True(string.IsNullOrEmpty(settings.DefaultDirectory) || Directory.Exists(settings.DefaultDirectory));
            Assert.True(string.IsNullOrEmpty(settings.AutomaticDirectory) || Directory.Exists(settings.AutomaticDirectory));
            Assert.Contains(settings.FeedsUpdateRegularity, new[] { 1, 2, 3 });
            Assert.InRange(settings.MaxConcurentConversions, 1, 5);
            Assert.True(settings.ShowSaveConfirmation || !string.IsNullOrEmpty(settings.DefaultDirectory));
            // The byte limit is converted to whole megabytes, which must be positive; a limit of
            // 500000 bytes would give 0 and fail.
            Assert.True(long.TryParse((settings.MaxCacheFolderSizeBytes / 1024 / 1024).ToString(), out long megabytes) && megabytes > 0);
            // Values of zero or below pass; any positive value must be a CheckForUpdatesIntervals
            // member.
            Assert.True(settings.CheckForUpdates <= 0 || Enum.IsDefined(typeof(ApplicationSettings.CheckForUpdatesIntervals), settings.CheckForUpdates));
            Assert.True(Enum.IsDefined(settings.DefaultCloseAction));
        }
    }
}
