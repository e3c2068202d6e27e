using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SiteStandIn;
using VD.Core;
using VD.Core.Common;
using VD.Core.Tasks;
using VD.Core.Video;
using VD.Core.VideoCaching;
using VD.Core.VideoConversion;
using Xunit;
using Task = VD.Core.Tasks.Task;

namespace TelmeLin.Tests.Core
{
    public class DownloadTests
    {
        /// <summary>
        /// One manager serves every test, so tasks from earlier tests stay in Tasks unless a test
        /// deletes them.
        /// </summary>
        static readonly TaskManager Manager = TaskManager.Instance;
        /// <summary>
        /// The profile at index 1 needs no conversion, as the last test asserts, so files made with
        /// it hold the served bytes unchanged.
        /// </summary>
        static VideoConversionProfile AsDownloaded => ConversionProfileManager.Instance.Profiles[1];

        public DownloadTests() => TestSetup.UseStandIn();

        /// <summary>
        /// Polls every 50 ms and fails with "timed out" once the limit has passed while the
        /// condition is still false; the default of 60 s allows about 1200 polls.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>The download panel's path: handler, title, file name, task.</summary>
        public static DownloadTask Download(string url, string folder, VideoConversionProfile profile)
        {
            // The handler type comes from the address and is created by reflection, so an address
            // with no handler makes GetHandlerByURL give null (see the assert further down) and
            // Download fails there; it only suits known sites.
            var downloader = (BaseVideoDownloader)Activator.CreateInstance(url.GetHandlerByURL().Type);
            // The file name is the site's title made file-safe plus the profile's extension; for
            // cats01 the title is "Cats playing piano".
            string file = Path.Combine(folder, Utils.FormatFileName(downloader.GetVideoTitle(url)) + "." + profile.FileFormat);
            return Manager.AddDownloadTask(url, file, 2, profile);
        }

        /// <summary>
        /// ffprobe must be on the PATH; -of csv=p=0 prints only the values, comma separated, as in
        /// "h263,176,144", and ReadToEnd waits until the process has written all of its output.
        /// </summary>
        static string Probe(string file, string entries) => Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries {entries} -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true })
            .StandardOutput.ReadToEnd().Trim();

        [Theory]
        [InlineData("http://www.youtube.com/watch?v=cats01", "Cats playing piano")]
        [InlineData("http://www.dailymotion.com/video/x2cats", "Cats on a sofa")]
        public void SiteVideoLandsInTheFileAsServed(string url, string title)
        {
            DownloadTask task = Download(url, TestSetup.NewFolder(), AsDownloaded);
            WaitFor(() => task.Status == Task.TaskStatus.Completed);

            Assert.Equal(title, task.Caption);
            Assert.Equal(task.SpecifiedTargetFile, task.ResultFile);
            // The file equals the served body byte for byte, which shows the task copied the
            // stream and did not convert it.
            Assert.Equal(Catalogue.VideoBytes, File.ReadAllBytes(task.ResultFile));
        }

        [Fact]
        public void OneLinkTwiceInABatchGivesTwoVideosBesideTheUsersOwnFile()
        {
            const string url = "http://www.youtube.com/watch?v=dogs01";
            string folder = TestSetup.NewFolder();
            // The user's own file takes the plain name and must come through untouched.
            File.WriteAllText(Path.Combine(folder, "Dogs at the beach.flv"), "mine");
            // An empty cache means no copy cached by an earlier test takes part in this download.
            VideoCache.Instance.ClearCache();
            var tasks = new List<Task>();
            // Both target names are computed while the manager is held and before any download
            // writes, yet the test expects the files "(0)" and "(1)".
            Manager.Suspend();
            try
            {
                for (int i = 0; i < 2; i++)
                    tasks.Add(Manager.AddDownloadTask(url, Utils.GetFreeFileName(folder, "Dogs at the beach", ".flv"), 0, AsDownloaded));
            }
            finally
            {
                Manager.Resume();
            }
            // Error also ends the wait, so a failing task makes the next assert report its status
            // instead of running into the timeout.
            WaitFor(() => tasks.All(t => t.Status == Task.TaskStatus.Completed || t.Status == Task.TaskStatus.Error));

            Assert.All(tasks, t => Assert.Equal(Task.TaskStatus.Completed, t.Status));
            Assert.Equal(new[] { "Dogs at the beach(0).flv", "Dogs at the beach(1).flv" }, tasks.Select(t => Path.GetFileName(t.ResultFile)));
            Assert.All(tasks, t => Assert.Equal(Catalogue.VideoBytes, File.ReadAllBytes(t.ResultFile)));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "Dogs at the beach.flv")));
        }

        [Fact]
        public void DeviceProfileGivesAVideoOfItsFormat()
        {
            VideoConversionProfile phone = DevicePresets.Get(VideoConversionProfile.TargetDevices.Phone3GP);
            phone.VolumeLevel = 150;
            DownloadTask task = Download("http://www.youtube.com/watch?v=cats02", TestSetup.NewFolder(), phone);
            // Any end state ends the wait, including Error, once the task has stopped working and
            // has left Waiting.
            WaitFor(() => !task.IsWorking && task.Status != Task.TaskStatus.Waiting);

            Assert.Equal(Task.TaskStatus.Completed, task.Status);
            Assert.EndsWith(".3gp", task.ResultFile);
            Assert.Contains("3gp", Probe(task.ResultFile, "format=format_name"));
            // "-select_streams v" limits the output to the video stream.
            Assert.Equal("h263,176,144", Probe(task.ResultFile, "stream=codec_name,width,height -select_streams v"));
        }

        [Fact]
        public void StreamIsPickedByQualityAndRefusalsAndUnknownSitesFail()
        {
            var downloader = new VD.Core.Video.Impl.YouTubeVideoDownloader();

            Assert.EndsWith("itag=5", downloader.GetVideoStream("http://www.youtube.com/watch?v=cats01", 0).URL);
            Assert.EndsWith("itag=35", downloader.GetVideoStream("http://www.youtube.com/watch?v=cats01", 2).URL);
            Assert.Throws<VideoServerException>(() => downloader.GetVideoTitle("http://www.youtube.com/watch?v=nosuch"));
            Assert.Null("http://www.example.com/watch?v=cats01".GetHandlerByURL());

            // A task for an unknown video can still be queued; it ends in Error holding the server
            // exception and gets no result file.
            DownloadTask refused = Manager.AddDownloadTask("http://www.youtube.com/watch?v=nosuch", Path.Combine(TestSetup.NewFolder(), "x.flv"), 2, AsDownloaded);
            WaitFor(() => refused.Status == Task.TaskStatus.Error);
            Assert.IsType<VideoServerException>(refused.LastError);
            Assert.Null(refused.ResultFile);
        }

        [Fact]
        public void HeldTasksPauseResumeCancelReorderAndDelete()
        {
            string folder = TestSetup.NewFolder();
            // Deleting the tasks that earlier tests left behind means the priority asserts see
            // only a, b and c.
            foreach (Task old in Manager.Tasks.ToList())
                Manager.DeleteTask(old);
            // Holding the manager keeps all three tasks Waiting, so no download races the state
            // changes below.
            Manager.Suspend();
            DownloadTask a, b, c;
            try
            {
                a = Manager.AddDownloadTask("http://www.youtube.com/watch?v=cats01", Path.Combine(folder, "a.flv"), 0, AsDownloaded);
                b = Manager.AddDownloadTask("http://www.youtube.com/watch?v=cats02", Path.Combine(folder, "b.flv"), 0, AsDownloaded);
                c = Manager.AddDownloadTask("http://www.youtube.com/watch?v=cats03", Path.Combine(folder, "c.flv"), 0, AsDownloaded);
                Assert.All(new[] { a, b, c }, t => Assert.Equal(Task.TaskStatus.Waiting, t.Status));

                Manager.PauseTask(a);
                Assert.Equal(Task.TaskStatus.ManualSuspended, a.Status);
                Assert.True(a.CanBeResumed);
                Manager.ResumeTask(a);
                Assert.Equal(Task.TaskStatus.Waiting, a.Status);

                // Cancelling a waiting task gives NoDownload, and the task can still be downloaded
                // later.
                b.Cancel();
                Assert.Equal(Task.TaskStatus.NoDownload, b.Status);
                Assert.True(b.CanDownload);

                // Order trace: a,b,c → MoveToTop c gives c,a,b → MoveDown c gives a,c,b → MoveUp b
                // gives a,b,c → MoveToBottom a gives b,c,a.
                Manager.ChangeTaskPriority(c, TaskManager.TaskPriorityChange.MoveToTop);
                Assert.Equal(new[] { c, a, b }, Manager.Tasks.OrderBy(t => t.PriorityIndex));
                Manager.ChangeTaskPriority(c, TaskManager.TaskPriorityChange.MoveDown);
                Manager.ChangeTaskPriority(b, TaskManager.TaskPriorityChange.MoveUp);
                Assert.Equal(new[] { a, b, c }, Manager.Tasks.OrderBy(t => t.PriorityIndex));
                Manager.ChangeTaskPriority(a, TaskManager.TaskPriorityChange.MoveToBottom);
                Assert.Equal(new[] { b, c, a }, Manager.Tasks.OrderBy(t => t.PriorityIndex));

                Manager.DeleteTask(c);
                Assert.DoesNotContain(c, Manager.Tasks);
                // After a delete, no two remaining tasks share a PriorityIndex.
                Assert.Equal(Manager.Tasks.Count, Manager.Tasks.Select(t => t.PriorityIndex).Distinct().Count());
            }
            finally
            {
                Manager.Resume();
            }
            // Only a runs after Resume: b was cancelled and c deleted, so b stays NoDownload and
            // c, outside the manager, keeps NoDownload too.
            WaitFor(() => a.Status == Task.TaskStatus.Completed);
            Assert.Equal(Task.TaskStatus.NoDownload, b.Status);
            Assert.Equal(Task.TaskStatus.NoDownload, c.Status);
        }

        [Fact]
        public void OneDownloadAtATimeWhenTheLimitIsOne()
        {
            // With a limit of one, the peak count of tasks in Downloading must never exceed one.
            ApplicationSettings.Instance.MaxConcurentDownloads = 1;
            string folder = TestSetup.NewFolder();
            var tasks = new List<DownloadTask>();
            int downloading = 0, most = 0;
            Manager.Suspend();
            try
            {
                foreach (string id in new[] { "cats01", "dogs01" })
                {
                    DownloadTask task = Manager.AddDownloadTask("http://www.youtube.com/watch?v=" + id, Path.Combine(folder, id + ".flv"), 0, AsDownloaded);
                    // The handler is attached before Resume, so no Status change is missed. On
                    // each change it recounts the Downloading tasks under a lock, and most keeps
                    // the highest count seen.
                    task.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName != "Status") return;
                        lock (tasks)
                        {
                            downloading = tasks.Count(t => t.Status == Task.TaskStatus.Downloading);
                            most = Math.Max(most, downloading);
                        }
                    };
                    tasks.Add(task);
                }
            }
            finally
            {
                Manager.Resume();
            }
            WaitFor(() => tasks.All(t => t.Status == Task.TaskStatus.Completed));
            // The limit goes back to 2 before the assert, so a failing assert does not leave it at
            // one for later tests.
            ApplicationSettings.Instance.MaxConcurentDownloads = 2;

            Assert.Equal(1, most);
        }

        [Fact]
        public void InFreeAStoredScheduleHoldsNothing()
        {
            ApplicationSettings settings = ApplicationSettings.Instance;
            settings.SchedulerEnabled = settings.ScheduleEnableTimeLimits = true;
            // The window opens two hours from now, so an enabled schedule would hold the task; the
            // test expects it neither Suspended nor held, finishing at once.
            settings.ScheduledDownloadsFrom = DateTime.Now.AddHours(2);
            settings.ScheduledDownloadsTo = DateTime.Now.AddHours(3);
            try
            {
                DownloadTask task = Manager.AddDownloadTask("http://www.youtube.com/watch?v=cook01", Path.Combine(TestSetup.NewFolder(), "cook.flv"), 0, AsDownloaded);
                Assert.NotEqual(Task.TaskStatus.Suspended, task.Status);
                WaitFor(() => task.Status == Task.TaskStatus.Completed);
            }
            finally
            {
                // Both flags are switched off even when an assert above fails.
                settings.SchedulerEnabled = settings.ScheduleEnableTimeLimits = false;
            }
        }

        [Fact]
        public void DownloadsAreMergedBurnedAndTheCacheIsCleared()
        {
            string folder = TestSetup.NewFolder();
            Task first = Download("http://www.youtube.com/watch?v=cats01", folder, AsDownloaded);
            // The second video comes from another site, so the merge joins inputs from two
            // handlers.
            Task second = Download("http://video.google.com/video/g7cats", folder, AsDownloaded);
            // The conversion task takes the two download tasks as its inputs, and the wait ends on
            // Error too, so LastError can report a failure.
            Task merge = Manager.AddConversionTask(new List<Task> { first, second }, Path.Combine(folder, "merged.flv"), AsDownloaded);
            WaitFor(() => merge.Status == Task.TaskStatus.Completed || merge.Status == Task.TaskStatus.Error);

            Assert.Null(merge.LastError);
            // Invariant culture parses ffprobe's dot decimals. Both inputs are the same served
            // video, so the merge lasts about twice one input: a single video of 5.0 s allows 9.0
            // to 11.0 s.
            double single = double.Parse(Probe(first.ResultFile, "format=duration"), System.Globalization.CultureInfo.InvariantCulture);
            double merged = double.Parse(Probe(merge.ResultFile, "format=duration"), System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(merged, 1.8 * single, 2.2 * single);

            string drive = TestSetup.NewFolder();
            // A plain folder serves as the burner drive; the burn is checked by the file appearing
            // there under its own name.
            ApplicationSettings.Instance.BurnerDrive = drive;
            Task burn = Manager.AddBurningTask(merge.ResultFile);
            WaitFor(() => burn.Status == Task.TaskStatus.Completed);
            Assert.True(File.Exists(Path.Combine(drive, "merged.flv")));

            // The downloads above left files in the cache, and ClearCache must empty the folder.
            Assert.NotEmpty(Directory.GetFiles(VideoCache.Instance.CacheFolder));
            VideoCache.Instance.ClearCache();
            Assert.Empty(Directory.GetFiles(VideoCache.Instance.CacheFolder));
        }

        [Fact]
        public void CachedVideoIsNotFetchedAgainAndTheCacheKeepsItsSize()
        {
            VideoCache.Instance.ClearCache();
            Task task = Download("http://www.youtube.com/watch?v=cats03", TestSetup.NewFolder(), AsDownloaded);
            WaitFor(() => task.Status == Task.TaskStatus.Completed);
            int fetched = TestSetup.Server.Requests.Count(r => r.Contains("videoplayback?id=cats03"));

            task = Download("http://www.youtube.com/watch?v=cats03", TestSetup.NewFolder(), AsDownloaded);
            WaitFor(() => task.Status == Task.TaskStatus.Completed);
            Assert.Equal(fetched, TestSetup.Server.Requests.Count(r => r.Contains("videoplayback?id=cats03")));

            // A limit of one video plus 100 bytes leaves room for a single video, so after the
            // Yahoo download only one cached file may remain.
            ApplicationSettings.Instance.MaxCacheFolderSizeBytes = Catalogue.VideoBytes.Length + 100;
            try
            {
                task = Download("http://video.yahoo.com/video/y3cats", TestSetup.NewFolder(), AsDownloaded);
                WaitFor(() => task.Status == Task.TaskStatus.Completed);
                Assert.Single(Directory.GetFiles(VideoCache.Instance.CacheFolder));
            }
            finally
            {
                // The restored limit is 1 GiB, 1073741824 bytes; the L makes the product a long.
                ApplicationSettings.Instance.MaxCacheFolderSizeBytes = 1024L * 1024 * 1024;
            }
        }

        [Fact]
        public void ProfilesHaveADefaultAndExtraProfilesNeedTheLicence()
        {
            var profiles = ConversionProfileManager.Instance.Profiles;
            Assert.False(profiles[1].NeedsConversion);
            int count = profiles.Count;

            ConversionProfileManager.Instance.ActivateExtraProfiles();

            Assert.Equal(count, ConversionProfileManager.Instance.Profiles.Count);
        }
    }
}
