using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using NLog;

namespace VD.Core.Tasks
{
    /// <summary>
    /// The task list. Waiting tasks start in PriorityIndex order, with at most MaxConcurentDownloads
    /// downloads (0: no limit) and MaxConcurentConversions conversions at once; the scheduler keeps
    /// downloads Suspended outside its hours. The list is bound to the program's views: tasks are
    /// added and removed only on the callers' threads.
    /// </summary>
    public class TaskManager
    {
        public enum TaskPriorityChange
        {
            MoveToTop,
            MoveUp,
            MoveDown,
            MoveToBottom
        }

        private const int SCHEDULE_PERIOD_MILLISECONDS = 30000;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly TaskManager instance = new TaskManager();
        private readonly object sync = new object();
        private readonly ObservableCollection<Task> tasks = new ObservableCollection<Task>();
        private readonly Dictionary<Task, CancellationTokenSource> running = new Dictionary<Task, CancellationTokenSource>();
        /// <summary>
        /// Held in a field of the singleton, so the timer stays reachable and keeps firing.
        /// </summary>
        private readonly Timer timer;
        private int suspendCount;
        private int conversions;
        private bool isActive;

        public event EventHandler ActiveStateChanged;
        public event NotifyCollectionChangedEventHandler TaskListChanged;

        private TaskManager()
        {
            tasks.CollectionChanged += (sender, e) => { if (TaskListChanged != null) TaskListChanged(this, e); };
            // Fires every 30 s on a thread-pool thread, so the scheduler's hours take effect
            // without any user action.
            timer = new Timer(state => Schedule(), null, SCHEDULE_PERIOD_MILLISECONDS, SCHEDULE_PERIOD_MILLISECONDS);
        }

        public static TaskManager Instance
        {
            get { return instance; }
        }

        public ObservableCollection<Task> Tasks
        {
            get { return tasks; }
        }

        /// <summary>
        /// True while any task works.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
        }

        /// <summary>
        /// Holds the starting of tasks until the matching Resume.
        /// </summary>
        public void Suspend()
        {
            logger.Trace("Suspend");
            lock (sync)
                suspendCount++;
        }

        public void Resume()
        {
            logger.Trace("Resume");
            // Clamped at zero: an unmatched Resume would otherwise leave a negative count, and the
            // next Suspend would hold nothing.
            lock (sync)
                suspendCount = Math.Max(0, suspendCount - 1);
            // Tasks held during the suspension start here, without waiting for the timer.
            Schedule();
        }

        /// <summary>
        /// Adds a download of the page's video into the file; a failed download is tried again
        /// that many times.
        /// </summary>
        public DownloadTask AddDownloadTask(string url, string file, int retries, VideoConversionProfile profile)
        {
            logger.Trace(string.Format("AddDownloadTask url={0} file={1}", url, file));
            return (DownloadTask)Add(new DownloadTask(url, file, retries, profile));
        }

        /// <summary>
        /// Adds the joining of the sources' results into the file.
        /// </summary>
        public ConversionTask AddConversionTask(IList<Task> sources, string file, VideoConversionProfile profile)
        {
            logger.Trace(string.Format("AddConversionTask file={0}", file));
            return (ConversionTask)Add(new ConversionTask(sources, file, profile));
        }

        /// <summary>
        /// Adds the writing of the file to the disc drive.
        /// </summary>
        public BurningTask AddBurningTask(string file)
        {
            logger.Trace(string.Format("AddBurningTask file={0}", file));
            return (BurningTask)Add(new BurningTask(file));
        }

        private Task Add(Task task)
        {
            lock (sync)
            {
                // New tasks go to the bottom. The first gets 1 and later ones get the highest
                // index plus one: indexes 1, 2, 5 give 6.
                task.PriorityIndex = tasks.Count == 0 ? 1 : tasks.Max(t => t.PriorityIndex) + 1;
                task.PropertyChanged += Task_PropertyChanged;
                tasks.Add(task);
            }
            Schedule();
            return task;
        }

        private void Task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Switching IgnoreSchedule reschedules at once, so a download held outside the hours
            // starts without waiting up to 30 s.
            if (e.PropertyName == "IgnoreSchedule")
                Schedule();
        }

        public void DeleteTask(Task task)
        {
            logger.Trace(string.Format("DeleteTask {0}", task.Caption));
            // Stopped first, so its thread is cancelled and Work leaves its status alone.
            StopTask(task, Task.TaskStatus.NoDownload);
            lock (sync)
            {
                task.PropertyChanged -= Task_PropertyChanged;
                tasks.Remove(task);
                // Closes the gap left by the removed task, keeping the indexes at 1..n.
                Renumber(tasks.OrderBy(t => t.PriorityIndex).ToList());
            }
            Schedule();
        }

        public void PauseTask(Task task)
        {
            logger.Trace(string.Format("PauseTask {0}", task.Caption));
            if (task.CanBePaused)
                StopTask(task, Task.TaskStatus.ManualSuspended);
        }

        public void ResumeTask(Task task)
        {
            logger.Trace(string.Format("ResumeTask {0}", task.Caption));
            lock (sync)
            {
                if (task.CanBeResumed)
                    task.Status = Task.TaskStatus.Waiting;
            }
            Schedule();
        }

        /// <summary>
        /// Puts every working download back to waiting.
        /// </summary>
        public void StopAllActiveTasks()
        {
            logger.Trace("StopAllActiveTasks");
            List<Task> working;
            lock (sync)
                working = tasks.Where(t => t is DownloadTask && t.IsWorking).ToList();
            foreach (Task task in working)
                StopTask(task, Task.TaskStatus.Waiting);
            Schedule();
        }

        public void ChangeTaskPriority(Task task, TaskPriorityChange change)
        {
            logger.Trace(string.Format("ChangeTaskPriority {0} {1}", task.Caption, change));
            lock (sync)
            {
                List<Task> ordered = tasks.OrderBy(t => t.PriorityIndex).ToList();
                int index = ordered.IndexOf(task);
                // A task not in the list changes nothing and schedules nothing.
                if (index < 0)
                    return;
                // After removal the list has n-1 entries, so Count is the last position. With five
                // tasks, the fourth (index 3) moved down goes to index 4, the end; MoveDown on the
                // last task leaves it last.
                ordered.RemoveAt(index);
                switch (change)
                {
                    case TaskPriorityChange.MoveToTop: index = 0; break;
                    case TaskPriorityChange.MoveUp: index = Math.Max(0, index - 1); break;
                    case TaskPriorityChange.MoveDown: index = Math.Min(ordered.Count, index + 1); break;
                    case TaskPriorityChange.MoveToBottom: index = ordered.Count; break;
                }
                ordered.Insert(index, task);
                Renumber(ordered);
            }
            Schedule();
        }

        private static void Renumber(List<Task> ordered)
        {
            for (int i = 0; i < ordered.Count; i++)
            {
                // Only changed indexes are assigned, so tasks already in place are left untouched.
                if (ordered[i].PriorityIndex != i + 1)
                    ordered[i].PriorityIndex = i + 1;
            }
        }

        /// <summary>
        /// Ends the task's work, if it works, and gives it the status.
        /// </summary>
        internal void StopTask(Task task, Task.TaskStatus status)
        {
            lock (sync)
            {
                CancellationTokenSource cancellation;
                if (running.TryGetValue(task, out cancellation))
                {
                    // Cancelled and removed under the lock. Work checks the token under the same
                    // lock, so it keeps the status set here.
                    cancellation.Cancel();
                    running.Remove(task);
                }
                // Deleting a Completed task keeps it Completed; every other pairing applies the
                // given status.
                if (task.Status != Task.TaskStatus.Completed || status != Task.TaskStatus.NoDownload)
                    task.Status = status;
            }
            UpdateActiveState();
        }

        /// <summary>
        /// True when the scheduler lets downloads run now; it holds nothing while the licence
        /// does not allow it.
        /// </summary>
        private static bool InScheduledHours(DateTime now)
        {
            ApplicationSettings settings = ApplicationSettings.Instance;
            // With the scheduler off, or the licence not allowing it, downloads are never held.
            if (!settings.SchedulerEnabled || !FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.Scheduler, false))
                return true;
            // The day is that of now, so past midnight in a Friday-night window the weekend flag
            // decides.
            bool weekend = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;
            if (weekend ? !settings.WeekendsDownloads : !settings.WeekdaysDownloads)
                return false;
            if (!settings.ScheduleEnableTimeLimits)
                return true;
            TimeSpan from = settings.ScheduledDownloadsFrom.TimeOfDay, to = settings.ScheduledDownloadsTo.TimeOfDay, time = now.TimeOfDay;
            // When from <= to the window lies within one day: 08:00–18:00 includes 08:00 but not
            // 18:00. Otherwise it wraps midnight: 22:00–06:00 includes 23:00 and 05:59 but not
            // 06:00. Equal times give an empty window, so no download runs.
            return from <= to ? time >= from && time < to : time >= from || time < to;
        }

        /// <summary>
        /// Starts the waiting tasks that may start.
        /// </summary>
        private void Schedule()
        {
            lock (sync)
            {
                // While suspended, nothing starts and no status changes.
                if (suspendCount > 0)
                    return;
                bool inHours = InScheduledHours(DateTime.Now);
                int maxDownloads = ApplicationSettings.Instance.MaxConcurentDownloads;
                // Only tasks shown as Downloading count, so a download that has moved on to
                // Converting frees its place.
                int downloads = tasks.Count(t => t.Status == Task.TaskStatus.Downloading);
                // Suspended tasks are offered again, so a held download restarts once the hours
                // allow it.
                foreach (Task task in tasks.Where(t => t.Status == Task.TaskStatus.Waiting || t.Status == Task.TaskStatus.Suspended).OrderBy(t => t.PriorityIndex).ToList())
                {
                    if (task is DownloadTask)
                    {
                        if (!inHours && !task.IgnoreSchedule)
                        {
                            if (task.Status != Task.TaskStatus.Suspended)
                                task.Status = Task.TaskStatus.Suspended;
                            continue;
                        }
                        // A limit of 0 or less means no limit. A download held back by the limit
                        // drops from Suspended to Waiting.
                        if (maxDownloads > 0 && downloads >= maxDownloads)
                        {
                            if (task.Status != Task.TaskStatus.Waiting)
                                task.Status = Task.TaskStatus.Waiting;
                            continue;
                        }
                        downloads++;
                    }
                    else if (!task.IsReady)
                        continue;
                    // Other tasks ignore the hours and the download limit; they start once IsReady
                    // holds.
                    Start(task);
                }
            }
            UpdateActiveState();
        }

        private void Start(Task task)
        {
            logger.Trace(string.Format("Start {0}", task.Caption));
            CancellationTokenSource cancellation = new CancellationTokenSource();
            // Registered before the thread starts, so StopTask can cancel the task at once.
            running[task] = cancellation;
            task.LastError = null;
            task.Status = task.WorkingStatus;
            // Each task gets its own background thread, which does not keep the process alive at
            // exit.
            Thread thread = new Thread(() => Work(task, cancellation));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Work(Task task, CancellationTokenSource cancellation)
        {
            Exception error = null;
            try
            {
                task.Run(cancellation.Token);
            }
            catch (Exception ex)
            {
                logger.DebugException("Task failed", ex);
                error = ex;
            }
            lock (sync)
            {
                // A stopped task was already taken out of running and given its status by
                // StopTask. Its result is dropped, even an error.
                if (!cancellation.IsCancellationRequested)
                {
                    running.Remove(task);
                    task.LastError = error;
                    task.Status = error == null ? Task.TaskStatus.Completed : Task.TaskStatus.Error;
                }
            }
            // Makes way for the next waiting task.
            Schedule();
        }

        /// <summary>
        /// Waits until fewer than MaxConcurentConversions conversions run, then counts the task's
        /// conversion and shows it as Converting.
        /// </summary>
        internal void WaitForConversionSlot(Task task, CancellationToken token)
        {
            lock (sync)
            {
                // A setting of zero or less still allows one conversion. Monitor.Wait releases
                // sync, so other tasks can be scheduled meanwhile. The 200 ms limit lets
                // cancellation be seen even without a pulse.
                while (conversions >= Math.Max(1, ApplicationSettings.Instance.MaxConcurentConversions))
                {
                    Monitor.Wait(sync, 200);
                    token.ThrowIfCancellationRequested();
                }
                // Checked again after the loop, so a cancelled task never takes a slot.
                token.ThrowIfCancellationRequested();
                conversions++;
                // Leaving Downloading lets the Schedule call that follows start another download
                // in its place.
                task.Status = Task.TaskStatus.Converting;
            }
            Schedule();
        }

        internal void ReleaseConversionSlot()
        {
            lock (sync)
            {
                conversions--;
                // Wakes every waiter. Each rechecks the limit, so only as many go on as there are
                // free slots.
                Monitor.PulseAll(sync);
            }
        }

        private void UpdateActiveState()
        {
            bool active;
            lock (sync)
                active = tasks.Any(t => t.IsWorking);
            // The event is raised only on a change, and outside the lock.
            if (active != isActive)
            {
                isActive = active;
                if (ActiveStateChanged != null)
                    ActiveStateChanged(this, EventArgs.Empty);
            }
        }
    }
}
